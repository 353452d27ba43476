/*
 * Fits a smoothing cubic spline through points in dim coordinates over ascending parameters T, and
 * evaluates it, its first two derivatives and its curvature. Callers assign points, which sizes
 * every array, may then set T, segment breaks and weights, and call Calculate before using any
 * indexer. Calculate derives chord-length parameters when T is flat and derives weights from the
 * wavelength threshold. It then builds one banded matrix from T, Weight and segment, decomposes it
 * once and solves it per coordinate for c, from which a, b and d follow. All per-knot arrays are
 * shared state sized by SetLength, and FindIndex caches the last interval in iLast.
 */
using System;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
	public class FitSpline
	{
		/// <summary>
		/// Number of coordinates per point; the TVector3D indexers return NaN when it exceeds 3.
		/// </summary>
		private int dim;

		/// <summary>
		/// Wavelength threshold that SetWTL applies when CalculateAndCheckParameter finds no end
		/// weights.
		/// </summary>
		private double Wtl;

		private SplineMode splinemode;

		/// <summary>
		/// Segment number per point; where consecutive points differ, the matrix rows are decoupled
		/// so the spline is not tied across the break.
		/// </summary>
		private int[] segment;

		/// <summary>
		/// Point coordinates stored as F[coordinate][point].
		/// </summary>
		internal double[][] F { get; private set; }

		/// <summary>
		/// a, b, c and d hold, per coordinate and knot, the cubic a + t*b + t²*c + t³*d with t
		/// measured from T[i], so b is the slope and 2c the second derivative at the knot.
		/// </summary>
		private double[][] a;

		private double[][] b;

		private double[][] c;

		private double[][] d;

		/// <summary>
		/// Scratch arrays filled by the matrix builders: h0 holds interval lengths, h1 their
		/// inverses and h4 the inverse squares. h2 and h3 swap roles between modes: in standard
		/// mode h2 holds sums of neighbouring inverses and h3 holds 6/Weight, and in periodic mode
		/// the reverse.
		/// </summary>
		private double[] h0;

		private double[] h1;

		private double[] h2;

		private double[] h3;

		private double[] h4;

		/// <summary>
		/// Interval returned by the previous FindIndex; it is checked first so that ascending
		/// evaluations skip the binary search.
		/// </summary>
		private int iLast;

		/// <summary>
		/// Index of the last knot, one less than the point count.
		/// </summary>
		internal int N { get; private set; }

		/// <summary>
		/// Knot parameters, which must be ascending for the binary search in FindIndex. If all
		/// values are equal (zeros after a resize), CalculateAndCheckParameter replaces them with
		/// chord lengths.
		/// </summary>
		internal double[] T { get; private set; }

		/// <summary>
		/// Smoothing weight per knot; larger weights pull the curve closer to the points.
		/// </summary>
		public double[] Weight { get; set; }

		public int SegmentNumber(int AIndex)
		{
			return segment[AIndex];
		}

		/// <summary>
		/// Sizes the arrays for _n points; later AssignPoints calls resize them to the actual
		/// count.
		/// </summary>
		public FitSpline(int _dim = 3, int _n = 3, double _wtl = 1E-06, SplineMode _mode = SplineMode.Standard)
		{
			dim = _dim;
			SetLength(_n);
			splinemode = _mode;
			Wtl = _wtl;
		}

		/// <summary>
		/// Rows are points and columns are coordinates. With fewer columns than dim, the remaining
		/// coordinates keep what F already held, which is zeros after a resize.
		/// </summary>
		public TErrorInfo AssignPoints(double[,] _points)
		{
			if (_points.GetLength(1) > dim)
			{
				return new TErrorInfo("Dimension of Point vector greater than Spline dimension", "{A16754DC-47AC-4698-A478-DC7272E76B2C}", WorkpieceResult.EvaluationError);
			}
			int num = _points.GetLength(0);
			SetLength(num);
			for (int i = 0; i < _points.GetLength(1); i++)
			{
				for (int j = 0; j < num; j++)
				{
					F[i][j] = _points[j, i];
				}
			}
			return null;
		}

		/// <summary>
		/// A Gap-flagged status starts a new segment at that point. For example, statuses none,
		/// none, Gap, none give segments 1, 1, 2, 2. _status needs at least as many entries as
		/// _points.
		/// </summary>
		public TErrorInfo AssignPoints(double[] _points, StatusMask[] _status)
		{
			if (dim != 1)
			{
				return new TErrorInfo("Dimension of Point vector greater than Spline dimension", "{A16754DC-47AC-4698-A478-DC7272E76B2C}", WorkpieceResult.EvaluationError);
			}
			int num = _points.Count();
			SetLength(num);
			int num2 = 1;
			for (int i = 0; i < num; i++)
			{
				F[0][i] = _points[i];
				if (_status[i].TestOneFlag(StatusMask.Gap))
				{
					num2++;
				}
				segment[i] = num2;
			}
			return null;
		}

		/// <summary>
		/// Reallocation happens only when the point count changes. With the same count, T, Weight,
		/// segment and the coefficients from the previous fit are kept, so earlier weights are
		/// reused by Calculate.
		/// </summary>
		private TErrorInfo SetLength(int _n)
		{
			if (_n - 1 == N)
			{
				return null;
			}
			N = _n - 1;
			T = new double[_n];
			Weight = new double[_n];
			segment = new int[_n];
			F = new double[dim][];
			for (int i = 0; i < dim; i++)
			{
				F[i] = new double[_n];
			}
			a = new double[dim][];
			for (int j = 0; j < dim; j++)
			{
				a[j] = new double[_n];
			}
			b = new double[dim][];
			for (int k = 0; k < dim; k++)
			{
				b[k] = new double[_n];
			}
			c = new double[dim][];
			for (int l = 0; l < dim; l++)
			{
				c[l] = new double[_n];
			}
			d = new double[dim][];
			for (int m = 0; m < dim; m++)
			{
				d[m] = new double[_n];
			}
			h0 = new double[_n];
			h1 = new double[_n];
			h2 = new double[_n];
			h3 = new double[_n];
			h4 = new double[_n];
			iLast = 0;
			return null;
		}

		public TErrorInfo AssignPoints(TVector3D[] _points)
		{
			if (3 != dim)
			{
				return new TErrorInfo("3D point dim greater than Spline dimension", "{A16754DC-47AC-4698-A478-DC7272E76B2C}", WorkpieceResult.EvaluationError);
			}
			int num = _points.Length;
			SetLength(num);
			for (int i = 0; i < dim; i++)
			{
				for (int j = 0; j < num; j++)
				{
					F[i][j] = _points[j][i];
				}
			}
			return null;
		}

		/// <summary>
		/// Makes edge_index the first point of a new segment; valid indices are 0..N-1. Segments
		/// that are still all zero are first raised to 1. Example with N=5 and edge 2: 1,1,2,2,2,2;
		/// a further edge at 4 then gives 1,1,2,2,3,3.
		/// </summary>
		public TErrorInfo AssignEdge(int edge_index)
		{
			if (edge_index < 0 || edge_index > N - 1)
			{
				return new TErrorInfo("No Edge on this point index possible", "{2A72B378-2DD9-4060-9F70-A77A1B3840DC}", WorkpieceResult.EvaluationError);
			}
			if (segment[0] == 0)
			{
				for (int i = 0; i <= N; i++)
				{
					segment[i]++;
				}
			}
			for (int j = edge_index; j <= N; j++)
			{
				segment[j]++;
			}
			return null;
		}

		/// <summary>
		/// Returns the interval holding ts, the knot index itself on an exact hit, or -1 when ts
		/// lies outside [T[0], T[N]].
		/// </summary>
		public int FindIndex(double ts)
		{
			// In periodic mode, ts first passes through CommonMath.Normalize2FirstValue with
			// period T[N]-T[0].
			if (splinemode == SplineMode.Periodic)
			{
				ts = CommonMath.Normalize2FirstValue(ts, T[N] - T[0], 0.5 * (T[N] - T[0]));
			}
			if (ts < T[0] || ts > T[N])
			{
				return -1;
			}
			if (ts > T[iLast] && ts < T[iLast + 1])
			{
				return iLast;
			}
			// On a miss, BinarySearch returns the complement of the next larger index, and
			// subtracting one gives the left knot. Example: T = 0,1,2,3 and ts=1.5 give ~2, then
			// 2, then 1. ts = T[N] yields N, and evaluation then reads a[N] at t=0.
			int num = Array.BinarySearch(T, ts);
			if (num < 0)
			{
				num = ~num;
				num--;
			}
			iLast = num;
			return num;
		}

		/// <summary>
		/// Each weight is (2π/_wtl)^4 times the parameter length its knot represents: half the span
		/// of its two neighbouring intervals, or at the ends a full interval scaled by
		/// AEndsReduction. Example: _wtl=2π and T=0,1,3 with reduction r give weights r, 1.5 and
		/// 2r. A smaller _wtl gives larger weights and less smoothing.
		/// </summary>
		public TErrorInfo SetWTL(double _wtl, double AEndsReduction = 1.0)
		{
			TErrorInfo result = null;
			double num = Math.Pow(2.0 * Math.PI / _wtl, 4.0);
			// Below 1e-7 the factor becomes 1e20, which nearly interpolates. The weights are still
			// set, and the error is returned alongside them.
			if (_wtl < 1E-07)
			{
				num = 1E+20;
				result = new TErrorInfo("Wave length threshold very small", "{C26A4882-2F5A-4E9F-9651-3FD4931149B4}", WorkpieceResult.EvaluationError);
			}
			Weight[0] = num * (T[1] - T[0]) * AEndsReduction;
			for (int i = 1; i < N; i++)
			{
				Weight[i] = num * (T[i + 1] - T[i - 1]) / 2.0;
			}
			// In periodic mode the last knot coincides with the first, so it reuses that knot's
			// weight.
			if (splinemode == SplineMode.Periodic)
			{
				Weight[N] = Weight[0];
			}
			else
			{
				Weight[N] = num * (T[N] - T[N - 1]) * AEndsReduction;
			}
			Wtl = _wtl;
			return result;
		}

		/// <summary>
		/// Overwrites Weight[_start.._end] inclusive; _end must be below N.
		/// </summary>
		private TErrorInfo SetSelectiveWeights(double _weight, int _start, int _end)
		{
			if (_start < 0 || _end >= N)
			{
				return new TErrorInfo("Falsche Indexvorgabe", "{55F3F0CB-8414-4655-B1B3-2A6BBCC89882}", WorkpieceResult.EvaluationError);
			}
			for (int i = _start; i <= _end; i++)
			{
				Weight[i] = _weight;
			}
			return null;
		}

		/// <summary>
		/// Checks the parameters and fills them in when T is flat: each T[i] becomes the previous
		/// value plus the chord length from the point before. Example: points (0,0), (3,4), (3,5)
		/// give T = 0, 5, 6.
		/// </summary>
		public TErrorInfo CalculateAndCheckParameter()
		{
			bool flag = T.Last() - T.First() == 0.0;
			if (flag)
			{
				T[0] = 0.0;
			}
			for (int i = 1; i <= N; i++)
			{
				double num = ((!flag) ? (T[i] - T[i - 1]) : PointDistance(i - 1, i));
				// Consecutive knots closer than 1e-7 would make h1 = 1/h0 blow up in the matrix.
				if (num < 1E-07)
				{
					return new TErrorInfo("Spline on following equal parametrised points", "{5C9118EA-3F67-4A89-AAA9-1B91DE7BC969}", WorkpieceResult.EvaluationError);
				}
				// With more than one coordinate, a point whose two neighbours coincide is
				// rejected.
				if (dim > 1 && i < N && PointDistance(i - 1, i + 1) < 1E-07)
				{
					return new TErrorInfo("Spline on predecessing and successing equal points", "{5C9118EA-3F67-4A89-AAA9-1B91DE7BC969}", WorkpieceResult.EvaluationError);
				}
				if (flag)
				{
					T[i] = T[i - 1] + num;
				}
			}
			// Weights are derived only while an end weight is still zero, so weights set earlier
			// survive.
			if (Weight[0] == 0.0 || Weight[N] == 0.0)
			{
				return SetWTL(Wtl);
			}
			return null;
		}

		private double PointDistance(int first, int second)
		{
			double num = 0.0;
			for (int i = 0; i < dim; i++)
			{
				num += (F[i][second] - F[i][first]).Sqr();
			}
			return Math.Sqrt(num);
		}

		/// <summary>
		/// Needs N &gt; 3, which means at least five points; four points give NotEnoughPoints. Any
		/// parameter error is replaced by a generic one.
		/// </summary>
		public TErrorInfo Calculate()
		{
			TErrorInfo tErrorInfo = null;
			if (N > 3)
			{
				tErrorInfo = CalculateAndCheckParameter();
				if (tErrorInfo == null)
				{
					tErrorInfo = ((splinemode == SplineMode.Standard) ? CalculateStandardSpline(F) : CalculatePeriodicSpline(F));
				}
				else
				{
					tErrorInfo = new TErrorInfo("Spline parameters wrong!", "{0700D9C2-58A1-44E3-9519-483F4CC5C773}", WorkpieceResult.InvalidEvaluationInformation);
				}
			}
			else
			{
				tErrorInfo = new TErrorInfo("Not enough points for a spline", "{6E31F919-2321-415D-B611-FA0BCF859F14}", WorkpieceResult.NotEnoughPoints);
			}
			return tErrorInfo;
		}

		/// <summary>
		/// Point at parameter ts. Inside the range the interval cubic is evaluated in Horner form.
		/// Outside it, the curve continues as a straight line from the nearer end knot using that
		/// knot's value a and slope b, where b[N] is the end slope of the last interval.
		/// </summary>
		public TVector3D this[double ts]
		{
			get
			{
				if (dim > 3)
				{
					return TVector3D.NaN;
				}
				int num = FindIndex(ts);
				TVector3D tVector3D = TVector3D.Zero;
				if (num >= 0)
				{
					double num2 = ts - T[num];
					for (int i = 0; i < dim; i++)
					{
						tVector3D[i] = a[i][num] + num2 * (b[i][num] + num2 * (c[i][num] + num2 * d[i][num]));
					}
					return tVector3D;
				}
				// Reached only when FindIndex returned -1; a NaN ts passes neither test below and
				// yields NaN.
				if (ts < T[0])
				{
					num = 0;
				}
				if (ts > T[N])
				{
					num = N;
				}
				if (num >= 0)
				{
					double num3 = ts - T[num];
					for (int j = 0; j < dim; j++)
					{
						tVector3D[j] = a[j][num] + num3 * b[j][num];
					}
					return tVector3D;
				}
				return TVector3D.NaN;
			}
		}

		/// <summary>
		/// Point at knot i. The last knot is evaluated as the end of interval N-1, at t =
		/// T[N]-T[N-1].
		/// </summary>
		public TVector3D this[int i]
		{
			get
			{
				if (dim > 3)
				{
					return TVector3D.NaN;
				}
				TVector3D tVector3D = TVector3D.Zero;
				if (i >= 0 && i <= N)
				{
					double num = 0.0;
					int k = i;
					if (i == N)
					{
						num = T[N] - T[N - 1];
						k = N - 1;
					}
					for (int j = 0; j < dim; j++)
					{
						tVector3D[j] = a[j][k] + num * (b[j][k] + num * (c[j][k] + num * d[j][k]));
					}
					return tVector3D;
				}
				return TVector3D.NaN;
			}
		}

		/// <summary>
		/// Derivative of order 0, 1 or 2 at ts; other orders give NaN. Beyond the range, the linear
		/// extension has slope b and second derivative zero.
		/// </summary>
		public TVector3D this[double ts, int derive]
		{
			get
			{
				TVector3D tVector3D = TVector3D.Zero;
				if (dim > 3)
				{
					return TVector3D.NaN;
				}
				int num = FindIndex(ts);
				if (num >= 0)
				{
					double num2 = ts - T[num];
					switch (derive)
					{
					case 0:
						for (int m = 0; m < dim; m++)
						{
							tVector3D[m] = a[m][num] + num2 * (b[m][num] + num2 * (c[m][num] + num2 * d[m][num]));
						}
						break;
					case 1:
						for (int k = 0; k < dim; k++)
						{
							tVector3D[k] = b[k][num] + num2 * (2.0 * c[k][num] + num2 * 3.0 * d[k][num]);
						}
						break;
					case 2:
						for (int j = 0; j < dim; j++)
						{
							tVector3D[j] = 2.0 * c[j][num] + num2 * 6.0 * d[j][num];
						}
						break;
					default:
						return TVector3D.NaN;
					}
					return tVector3D;
				}
				if (ts < T[0])
				{
					num = 0;
				}
				if (ts > T[N])
				{
					num = N;
				}
				if (num >= 0)
				{
					double num3 = ts - T[num];
					switch (derive)
					{
					case 0:
						for (int n = 0; n < dim; n++)
						{
							tVector3D[n] = a[n][num] + num3 * b[n][num];
						}
						return tVector3D;
					case 1:
						for (int i = 0; i < dim; i++)
						{
							tVector3D[i] = b[i][num];
						}
						return tVector3D;
					case 2:
						return tVector3D;
					}
				}
				return TVector3D.NaN;
			}
		}

		/// <summary>
		/// Single coordinate _dim of the same evaluation, returning double.NaN where the vector
		/// form returns TVector3D.NaN.
		/// </summary>
		public double this[double ts, int _dim, int derive]
		{
			get
			{
				if (_dim > dim - 1)
				{
					return double.NaN;
				}
				int num = FindIndex(ts);
				if (num >= 0)
				{
					double num2 = ts - T[num];
					switch (derive)
					{
					case 0:
						return a[_dim][num] + num2 * (b[_dim][num] + num2 * (c[_dim][num] + num2 * d[_dim][num]));
					case 1:
						return b[_dim][num] + num2 * (2.0 * c[_dim][num] + num2 * 3.0 * d[_dim][num]);
					case 2:
						return 2.0 * c[_dim][num] + num2 * 6.0 * d[_dim][num];
					default:
						return double.NaN;
					}
				}
				if (ts < T[0])
				{
					num = 0;
				}
				if (ts > T[N])
				{
					num = N;
				}
				if (num >= 0)
				{
					double num3 = ts - T[num];
					switch (derive)
					{
					case 0:
						return a[_dim][num] + num3 * b[_dim][num];
					case 1:
						return b[_dim][num];
					case 2:
						return 0.0;
					}
				}
				return double.NaN;
			}
		}

		/// <summary>
		/// Curvature at knot i, computed from b and 2c. For one coordinate it is y''/(1+y'²)^1.5,
		/// so b=0 and c=0.5 give 1. Otherwise it is the signed planar curvature
		/// (x'y''−y'x'')/(x'²+y'²)^1.5 of the first two coordinates. An out-of-range i gives 0.
		/// </summary>
		public double Curvature(int i)
		{
			if (i < 0 || i > N)
			{
				return 0.0;
			}
			if (dim == 1)
			{
				return 2.0 * c[0][i] / Math.Pow(1.0 + b[0][i] * b[0][i], 1.5);
			}
			return 2.0 * (b[0][i] * c[1][i] - b[1][i] * c[0][i]) / Math.Pow(b[0][i] * b[0][i] + b[1][i] * b[1][i], 1.5);
		}

		/// <summary>
		/// Value, slope or second derivative at knot k, read straight from a, b and 2c.
		/// </summary>
		public TVector3D this[int k, int derive]
		{
			get
			{
				if (dim > 3)
				{
					return TVector3D.NaN;
				}
				if (k < 0 || k > N)
				{
					return TVector3D.NaN;
				}
				TVector3D tVector3D = TVector3D.Zero;
				switch (derive)
				{
				case 0:
					for (int j = 0; j < dim; j++)
					{
						tVector3D[j] = a[j][k];
					}
					return tVector3D;
				case 1:
					for (int i = 0; i < dim; i++)
					{
						tVector3D[i] = b[i][k];
					}
					return tVector3D;
				case 2:
					for (int l = 0; l < dim; l++)
					{
						tVector3D[l] = 2.0 * c[l][k];
					}
					return tVector3D;
				default:
					return TVector3D.NaN;
				}
			}
		}

		public double this[int k, int _dim, int derive]
		{
			get
			{
				if (_dim >= dim || _dim < 0)
				{
					return double.NaN;
				}
				if (k < 0 || k > N)
				{
					return double.NaN;
				}
				switch (derive)
				{
				case 0:
					return a[_dim][k];
				case 1:
					return b[_dim][k];
				case 2:
					return 2.0 * c[_dim][k];
				default:
					return double.NaN;
				}
			}
		}

		/// <summary>
		/// Fills the main, first and second diagonals of the symmetric banded system for c at
		/// interior knots 1..N-1, with natural ends c[0]=c[N]=0. With infinite weights h3 vanishes,
		/// and the rows reduce to the interpolating cubic spline system: 2(h_{i-1}+h_i) on the
		/// diagonal and h_i beside it.
		/// </summary>
		private TErrorInfo ConstructStandardMatrix(FitMatrix As)
		{
			double[] array = As.Diag(0);
			double[] array2 = As.Diag(1);
			double[] array3 = As.Diag(2);
			for (int i = 0; i <= N - 1; i++)
			{
				h0[i] = T[i + 1] - T[i];
				h1[i] = 1.0 / h0[i];
				h4[i] = h1[i] * h1[i];
				h3[i] = 6.0 / Weight[i];
			}
			// A zero Weight[N] makes h3[N] infinite, and that case returns an error here.
			h3[N] = 6.0 / Weight[N];
			if (double.IsNaN(h3[N]) || double.IsInfinity(h3[N]))
			{
				return new TErrorInfo("No weights defined", "{A37D6AAE-DDC8-49E2-B75F-1471EAC961EE}", WorkpieceResult.EvaluationError);
			}
			for (int j = 0; j <= N - 2; j++)
			{
				h2[j] = h1[j] + h1[j + 1];
			}
			for (int k = 1; k <= N - 3; k++)
			{
				array3[k] = h3[k + 1] * h1[k] * h1[k + 1];
				// At a segment break the off-diagonal entries are zeroed and the diagonal is set
				// to 1e18. That row then no longer couples its neighbours, and its c is driven
				// close to zero.
				if (segment[k] != segment[k - 1])
				{
					array3[k] = 0.0;
				}
			}
			for (int l = 1; l <= N - 2; l++)
			{
				array2[l] = h0[l] - h3[l] * h1[l] * h2[l - 1] - h3[l + 1] * h1[l] * h2[l];
				if (segment[l] != segment[l - 1])
				{
					array2[l] = 0.0;
				}
			}
			for (int m = 1; m <= N - 1; m++)
			{
				int num = m - 1;
				array[m] = 2.0 * (h0[num] + h0[m]) + h3[num] * h4[num] + h3[m] * h2[num] * h2[num] + h3[m + 1] * h4[m];
				if (segment[m] != segment[num])
				{
					array[m] = 1E+18;
				}
			}
			return null;
		}

		/// <summary>
		/// Shifts all parameters so that T[v] becomes 0; for example, T=2,3,5 with v=1 gives
		/// -1,0,2. Returns false without change when N is 0 or T[v] is NaN.
		/// </summary>
		internal bool ParameterZero(int v)
		{
			double num = T[v];
			if (N == 0 || double.IsNaN(num))
			{
				return false;
			}
			for (int i = 0; i <= N; i++)
			{
				T[i] -= num;
			}
			return true;
		}

		/// <summary>
		/// Right-hand side of the standard system: three times the change of slope between
		/// neighbouring intervals. For example, values 0,1,4 at unit spacing give 3*(3-1)=6. num
		/// and num2 are end terms fixed at zero, so the num3 and num4 corrections vanish.
		/// </summary>
		private TErrorInfo ConstructStandardVector(double[] ff, ref double[] a)
		{
			double num = 0.0;
			double num2 = 0.0;
			double num3 = 0.5 * num;
			double num4 = 0.5 * num2;
			double num5 = (ff[2] - ff[1]) * h1[1];
			double num6 = (ff[3] - ff[2]) * h1[2];
			a[1] = 3.0 * (num5 - (ff[1] - ff[0]) * h1[0]) - num3 * (h0[0] - 6.0 / Weight[0] * h1[0] * h1[0] - 6.0 / Weight[1] * h1[0] * h2[0]);
			a[2] = 3.0 * (num6 - num5) - num3 * (6.0 / Weight[1]) * h1[0] * h1[1];
			for (int i = 3; i <= N - 3; i++)
			{
				num5 = (ff[i + 1] - ff[i]) * h1[i];
				a[i] = 3.0 * (num5 - num6);
				num6 = num5;
			}
			num5 = (ff[N - 1] - ff[N - 2]) * h1[N - 2];
			// With N=4, a[N-2] is a[2], which is already set above, so it is kept rather than
			// recomputed.
			a[N - 2] = ((N > 4) ? (3.0 * (num5 - num6)) : a[N - 2]) - num4 * 6.0 / Weight[N - 1] * h1[N - 2] * h1[N - 1];
			a[N - 1] = 3.0 * ((ff[N] - ff[N - 1]) * h1[N - 1] - num5) - num4 * (h0[N - 1] - 6.0 / Weight[N - 1] * h1[N - 1] * h2[N - 2] - 6.0 / Weight[N] * num4);
			return null;
		}

		/// <summary>
		/// Periodic variant of size N with unknowns c[1..N] and c[0]=c[N]. Entries at index N wrap
		/// around to the first interval through h0[N]=h0[0] and the like.
		/// </summary>
		private TErrorInfo ConstructPeriodicMatrix(FitMatrix A)
		{
			double[] array = A.Diag(0);
			double[] array2 = A.Diag(1);
			double[] array3 = A.Diag(2);
			for (int i = 0; i <= N - 1; i++)
			{
				h0[i] = T[i + 1] - T[i];
				h1[i] = 1.0 / h0[i];
				h4[i] = h1[i] * h1[i];
				h2[i] = 6.0 / Weight[i];
			}
			h0[N] = h0[0];
			h1[N] = h1[0];
			h4[N] = h4[0];
			h2[N] = h2[0];
			if (double.IsNaN(h2[N]) || double.IsInfinity(h2[N]))
			{
				return new TErrorInfo("No weights defined", "{9BCA9463-47C7-43C6-A2DE-37306C69B3A7}", WorkpieceResult.EvaluationError);
			}
			for (int j = 0; j <= N - 1; j++)
			{
				h3[j] = h1[j] + h1[j + 1];
			}
			for (int k = 1; k <= N - 1; k++)
			{
				array3[k] = h2[k + 1] * h1[k] * h1[k + 1];
				if (segment[k] != segment[k - 1])
				{
					array3[k] = 0.0;
				}
			}
			array3[N] = h2[1] * h1[0] * h1[1];
			for (int l = 1; l <= N - 1; l++)
			{
				array2[l] = h0[l] - h2[l] * h1[l] * h3[l - 1] - h2[l + 1] * h1[l] * h3[l];
				if (segment[l] != segment[l - 1])
				{
					array2[l] = 0.0;
				}
			}
			array2[N] = h0[0] - h2[0] * h1[0] * h3[N - 1] - h2[1] * h1[0] * h3[0];
			for (int m = 1; m <= N - 1; m++)
			{
				int num = m - 1;
				array[m] = 2.0 * (h0[num] + h0[m]) + h2[num] * h4[num] + h2[m] * h3[num] * h3[num] + h2[m + 1] * h4[m];
				if (segment[m] != segment[num])
				{
					array[m] = 1E+18;
				}
			}
			array[N] = 2.0 * (h0[N - 1] + h0[N]) + h2[N - 1] * h4[N - 1] + h2[N] * h3[N - 1] * h3[N - 1] + h2[1] * h4[0];
			// A break between the last and first point decouples the wrap-around row in the same
			// way as an interior break.
			if (segment[N] != segment[0])
			{
				array[N] = 1E+18;
				array2[N] = 0.0;
				array3[N] = 0.0;
			}
			return null;
		}

		/// <summary>
		/// Same slope-change right-hand side, with a[N] comparing the first interval's slope to the
		/// last one to close the loop.
		/// </summary>
		private TErrorInfo ConstructPeriodicVector(double[] ff, ref double[] a)
		{
			double num = (ff[1] - ff[0]) * h1[0];
			double num2 = 0.0;
			for (int i = 1; i <= N - 1; i++)
			{
				num2 = (ff[i + 1] - ff[i]) * h1[i];
				a[i] = 3.0 * (num2 - num);
				num = num2;
			}
			a[N] = 3.0 * ((ff[1] - ff[0]) * h1[0] - num);
			return null;
		}

		/// <summary>
		/// Works from the solved c. a is the smoothed value: f minus a weighted difference of
		/// neighbouring c values, which tends to f as weights grow. d is (c_{i+1}-c_i)/(3h), and b
		/// is (a_{i+1}-a_i)/h - h(c_{i+1}+2c_i)/3.
		/// </summary>
		private TErrorInfo CalculateStandardCoeff(double[] ff, double[] cc, ref double[] aa, ref double[] bb, ref double[] dd)
		{
			cc[0] = 0.0;
			cc[N] = 0.0;
			aa[0] = ff[0] + 2.0 / Weight[0] * h1[0] * (cc[0] - cc[1]);
			for (int i = 1; i <= N - 1; i++)
			{
				int num = i - 1;
				aa[i] = ff[i] - 2.0 / Weight[i] * (cc[num] * h1[num] - h2[num] * cc[i] + cc[i + 1] * h1[i]);
			}
			aa[N] = ff[N] - 2.0 / Weight[N] * h1[N - 1] * (cc[N - 1] - cc[N]);
			for (int j = 0; j <= N - 1; j++)
			{
				int num2 = j + 1;
				bb[j] = h1[j] * (aa[num2] - aa[j]) - h0[j] / 3.0 * (cc[num2] + 2.0 * cc[j]);
				dd[j] = h1[j] / 3.0 * (cc[num2] - cc[j]);
			}
			// b[N] is the slope at the right end of the last interval, b + 2ch + 3dh², used for
			// linear extrapolation past T[N].
			double num3 = T[N] - T[N - 1];
			bb[N] = bb[N - 1] + num3 * (2.0 * cc[N - 1] + 3.0 * dd[N - 1] * num3);
			return null;
		}

		/// <summary>
		/// In periodic mode c[0] and a[0] are tied to the last knot, so the closed curve meets
		/// itself.
		/// </summary>
		private TErrorInfo CalculatePeriodicCoeff(double[] ff, double[] cc, ref double[] aa, ref double[] bb, ref double[] dd)
		{
			cc[0] = cc[N];
			aa[0] = ff[0] - h2[0] / 3.0 * h1[0] * (cc[1] - cc[0]) + h2[N] / 3.0 * h1[N - 1] * (cc[N] - cc[N - 1]);
			for (int i = 1; i <= N - 1; i++)
			{
				int num = i - 1;
				aa[i] = ff[i] - h2[i] / 3.0 * (cc[num] * h1[num] - h3[num] * cc[i] + cc[i + 1] * h1[i]);
			}
			aa[N] = aa[0];
			for (int j = 0; j <= N - 1; j++)
			{
				int num2 = j + 1;
				bb[j] = h1[j] * (aa[num2] - aa[j]) - h0[j] / 3.0 * (cc[num2] + 2.0 * cc[j]);
				dd[j] = h1[j] / 3.0 * (cc[num2] - cc[j]);
			}
			double num3 = T[N] - T[N - 1];
			bb[N] = bb[N - 1] + num3 * (2.0 * cc[N - 1] + 3.0 * dd[N - 1] * num3);
			return null;
		}

		/// <summary>
		/// The matrix depends only on T, Weight and segment, so it is decomposed once and reused to
		/// solve each coordinate's right-hand side into c[i].
		/// </summary>
		private TErrorInfo CalculateStandardSpline(double[][] ff)
		{
			FitMatrix fitMatrix = new FitMatrix(N - 1);
			double[] ff2 = new double[N];
			TErrorInfo tErrorInfo = ConstructStandardMatrix(fitMatrix);
			fitMatrix.Decomposition();
			if (tErrorInfo != null)
			{
				return tErrorInfo;
			}
			for (int i = 0; i < dim; i++)
			{
				ConstructStandardVector(ff[i], ref ff2);
				fitMatrix.Solve(ff2, c[i]);
				CalculateStandardCoeff(ff[i], c[i], ref a[i], ref b[i], ref d[i]);
			}
			return tErrorInfo;
		}

		private TErrorInfo CalculatePeriodicSpline(double[][] ff)
		{
			FitMatrix fitMatrix = new FitMatrix(N, SplineMode.Periodic);
			double[] ff2 = new double[N + 1];
			TErrorInfo tErrorInfo = ConstructPeriodicMatrix(fitMatrix);
			fitMatrix.Decomposition();
			if (tErrorInfo != null)
			{
				return tErrorInfo;
			}
			for (int i = 0; i < dim; i++)
			{
				ConstructPeriodicVector(ff[i], ref ff2);
				fitMatrix.Solve(ff2, c[i]);
				CalculatePeriodicCoeff(ff[i], c[i], ref a[i], ref b[i], ref d[i]);
			}
			return tErrorInfo;
		}
	}
}
