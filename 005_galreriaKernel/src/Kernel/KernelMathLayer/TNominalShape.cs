/*
 * Loads a rotor's nominal shape points, fits a two-coordinate spline through them and answers
 * queries on that spline: coordinates, derivatives, curvature, and the parameter at a given
 * radius. Load reads the points from XML, and Initialize takes them from an array. Both then call
 * FinalSpline, which sets MidIndex, runs DetermineShift to get RMin and RMax, and runs
 * CreateSpline. The value queries return NaN until CreateSpline has succeeded. Index queries
 * convert between nominal and spline indices through ExtensionLength, which the base class keeps
 * at zero; its Extend returns Points unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
	public class TNominalShape
	{
		/// <summary>
		/// Set only after CreateSpline succeeds. SplineCoords, SplineDerivatives and Curvature
		/// check it, but FindIndex, Parameter and SegmentNumber use _Spline directly.
		/// </summary>
		protected bool _IsInitialized;
		/// <summary>
		/// Count of spline points placed before the first nominal point; a nominal index plus this
		/// value gives the spline index. The base constructor sets zero.
		/// </summary>
		protected int _ExtensionLength;
		protected TNominals _Nominals;
		protected FitSpline _Spline;
		protected TDefinitionDirection _Direction;
		public double SplineStart { get; internal set; }
		public double SplineParameterEnd { get; protected set; }
		public double RMax { get; protected set; }
		public double RMin { get; protected set; }
		public int MidIndex { get; protected set; }
		public bool IsFlank { get; protected set; }
		public TRotorFlankDirection FirstFlank { get; internal set; }
		/// <summary>
		/// Midpoint of the second coordinate of the first and last points, e.g. 10 and 30 give 20.
		/// </summary>
		public double SplineAxialCenter
		{
			get
			{
				return 0.5 * (Points.First<TNominalShapePoint>().XY[1] + Points.Last<TNominalShapePoint>().XY[1]);
			}
		}
		public RotordefinitionPlane DefinitionPlane { get; protected set; }
		public TDeviationDirection ToleranceDirection { get; protected set; }
		public int Shift { get; protected set; }
		public int ExtensionLength
		{
			get
			{
				return this._ExtensionLength;
			}
		}
		public TNominalShapePoint[] Points { get; protected set; }
		public TNominalShapePoint[] MarkedPoints { get; protected set; }
		public int[] EdgeIndices { get; protected set; }
		public double SplineMaxStep { get; protected set; }
		public TNominalShapePoint this[int index]
		{
			get
			{
				return this.Points[index];
			}
		}
		public int Count
		{
			get
			{
				return this.Points.Count<TNominalShapePoint>();
			}
		}
		public TNominalShape()
		{
			this._ExtensionLength = 0;
		}
		public TErrorInfo Load(IXMLDOMNode AShapeNode, TNominals ANominals)
		{
			this._Nominals = ANominals;
			List<TNominalShapePoint> points = new List<TNominalShapePoint>();
			IList<IXMLDOMNode> pointNodes = DOMDocumentExtension.GetNodes(AShapeNode, "point");
			if (pointNodes.Count<IXMLDOMNode>() == 0)
			{
				return new TErrorInfo("Keine Nominalpunkte vorgegeben", "{E98FCD98-4C98-4F6A-BF08-890484005960}", WorkpieceResult.InvalidEvaluationInformation);
			}
			// Only the first point decides the plane: an r attribute means Axial, otherwise x
			// means Transverse, otherwise u means Normal.
			if (!double.IsNaN(DOMDocumentExtension.GetAttributeValue(pointNodes[0], "r", double.NaN)))
			{
				this.DefinitionPlane = RotordefinitionPlane.Axial;
			}
			else if (!double.IsNaN(DOMDocumentExtension.GetAttributeValue(pointNodes[0], "x", double.NaN)))
			{
				this.DefinitionPlane = RotordefinitionPlane.Transverse;
			}
			else
			{
				if (double.IsNaN(DOMDocumentExtension.GetAttributeValue(pointNodes[0], "u", double.NaN)))
				{
					return new TErrorInfo("Keine Definitionsebene vorgegeben", "{227FC97D-B4F7-44D5-8EFF-EFB3DB0B86F3}", WorkpieceResult.InvalidEvaluationInformation);
				}
				this.DefinitionPlane = RotordefinitionPlane.Normal;
			}
			if (this.DefinitionPlane == RotordefinitionPlane.Axial && this._Nominals.HelixDirection == THelixDirection.Straight)
			{
				return new TErrorInfo("Falsche axiale Definitionsebene für geraden Rotor vorgegeben", "{A8AC67C6-89FE-47A7-BDB1-96DF26AB12A5}", WorkpieceResult.InvalidEvaluationInformation);
			}
			string toleranceDirection = DOMDocumentExtension.GetAttributeValue(DOMDocumentExtension.GetParentNode(AShapeNode), "tolerance_direction", "", null);
			// The attribute is read from the parent of the shape node; the plane's own deviation
			// direction is passed as the second argument.
			this.ToleranceDirection = DeviationDirectionExtension.TryConvertToDeviationDirection(toleranceDirection, this.DefinitionPlane.Convert2DeviationDirection(), null);
			points.Clear();
			List<TNominalShapePoint> markedPoints = new List<TNominalShapePoint>();
			for (int i = 0; i < pointNodes.Count<IXMLDOMNode>(); i++)
			{
				TNominalShapePoint point = new TNominalShapePoint(this.DefinitionPlane, pointNodes[i]);
				// A point equal in both coordinates to the last kept point is dropped, and that
				// kept point is flagged Edge instead, so A, B, B, C keeps A, B (edge), C.
				if (i > 0 && point.XY[0] == points.Last<TNominalShapePoint>().XY[0] && point.XY[1] == points.Last<TNominalShapePoint>().XY[1])
				{
					TNominalShapePoint lastPoint = points.Last<TNominalShapePoint>();
					lastPoint.Status |= NominalMask.Edge;
				}
				else
				{
					// The numbering counts node positions, dropped duplicates included, so in A,
					// B, B, C the point C becomes "4".
					if (point.OriginalIndex == "-1")
					{
						point.OriginalIndex = (i + 1).ToString();
					}
					points.Add(point);
					if (!string.IsNullOrWhiteSpace(point.Mark))
					{
						markedPoints.Add(new TNominalShapePoint(point));
					}
				}
			}
			// Checked after duplicates are dropped, so two identical nodes fail here.
			if (points.Count < 2)
			{
				return new TErrorInfo("zu wenig Nominalpunkte", "{A8AC67C6-89FE-47A7-BDB1-96DF26AB12A5}", WorkpieceResult.InvalidEvaluationInformation);
			}
			this.Points = points.ToArray();
			this.MarkedPoints = markedPoints.ToArray();
			return this.FinalSpline();
		}
		public virtual TErrorInfo FinalSpline()
		{
			// FindParameterAtRadius searches up to MidIndex, and at RMin or RMax may return its
			// parameter.
			this.MidIndex = this.Count - 1;
			this.DetermineShift();
			// With IsFlank true, FindParameterAtRadius always searches forward from index 1.
			this.IsFlank = true;
			TErrorInfo error;
			if ((error = this.CreateSpline()) != null)
			{
				return error;
			}
			this._IsInitialized = true;
			return null;
		}
		public int[] ListEdgeIndices()
		{
			List<int> edgeIndices = new List<int>();
			for (int i = 0; i < this.Count; i++)
			{
				if (this.Points[i].Status.TestOneFlag(NominalMask.Edge))
				{
					edgeIndices.Add(i);
				}
			}
			return edgeIndices.ToArray();
		}
		public TErrorInfo Initialize(TNominalShapePoint[] APoints, RotordefinitionPlane AType, TNominals ANominals, double ADm, double AMx)
		{
			this._Nominals = ANominals;
			this.DefinitionPlane = AType;
			this.SplineMaxStep = 0.0;
			if (APoints.Count<TNominalShapePoint>() < 2)
			{
				return new TErrorInfo("Nicht genug Nominalpunkte in Array", "{E2265676-148D-4BB8-9EA6-F389E3DF6EF1}", WorkpieceResult.InvalidEvaluationInformation);
			}
			if (this.DefinitionPlane == RotordefinitionPlane.Transverse)
			{
				// For a straight rotor Convert2Axial returns null, so the points and the
				// Transverse plane stay as given.
				this.Points = this.Convert2Axial(APoints, ADm, AMx) ?? APoints;
			}
			else
			{
				this.Points = APoints;
			}
			// Only the first point is tested. When no conversion took place, Points is the
			// caller's array, so the renumbering writes into the caller's point objects.
			if (this.Points[0].OriginalIndex.Contains("-"))
			{
				for (int i = 0; i < this.Points.Length; i++)
				{
					this.Points[i].OriginalIndex = (i + 1).ToString();
				}
			}
			return this.FinalSpline();
		}
		public TErrorInfo Copy(TNominalShape AOther, double ADm, double AMx)
		{
			// When no conversion takes place, both shapes share the same point objects.
			return this.Initialize(AOther.Points, AOther.DefinitionPlane, AOther._Nominals, ADm, AMx);
		}
		public TNominalShapePoint[] Convert2Axial(TNominalShapePoint[] APoints, double ADm, double AMx)
		{
			if (this._Nominals.HelixDirection == THelixDirection.Straight)
			{
				return null;
			}
			List<TNominalShapePoint> axialPoints = new List<TNominalShapePoint>();
			// Each point maps to (hypot(x, y·sin a), Zz·Mx/2·atan2(y·sin a, x) + y·cos a) with a =
			// atan2(ADm, AMx·Zz); a point with y = 0 maps to (|x|, 0) for positive x.
			double angle = Math.Atan2(ADm, AMx * this._Nominals.Zz);
			double sinAngle = Math.Sin(angle);
			double cosAngle = Math.Cos(angle);
			for (int i = 0; i < APoints.Count<TNominalShapePoint>(); i++)
			{
				axialPoints.Add(new TNominalShapePoint(APoints[i]));
				axialPoints[i].XY[0] = CommonMath.Hypot(APoints[i].XY[0], APoints[i].XY[1] * sinAngle);
				axialPoints[i].XY[1] = this._Nominals.Zz * AMx / 2.0 * Math.Atan2(APoints[i].XY[1] * sinAngle, APoints[i].XY[0]) + cosAngle * APoints[i].XY[1];
			}
			// This side effect switches the shape to Axial, which the later spline setup in
			// Initialize relies on.
			this.DefinitionPlane = RotordefinitionPlane.Axial;
			return axialPoints.ToArray();
		}
		public virtual TInterval ParameterInterval(double mpPos, double searchrange)
		{
			return new TInterval(0.0, this.SplineParameterEnd);
		}
		/// <summary>
		/// The base version only scans Radius for its extremes and always returns 0.
		/// </summary>
		protected virtual int DetermineShift()
		{
			for (int i = 0; i < this.Points.Count<TNominalShapePoint>(); i++)
			{
				double radius = this.Points[i].Radius;
				if (i == 0)
				{
					this.RMin = radius;
					this.RMax = radius;
				}
				else
				{
					if (radius > this.RMax)
					{
						this.RMax = radius;
					}
					if (radius < this.RMin)
					{
						this.RMin = radius;
					}
				}
			}
			return 0;
		}
		public TVector2D SplineCoords(double APosition)
		{
			if (!this._IsInitialized)
			{
				return TVector2D.NaN;
			}
			return new TVector2D(this._Spline[APosition, 0, 0], this._Spline[APosition, 1, 0]);
		}
		public TVector2D SplineCoords(double APosition, out int AIndex)
		{
			// The spline index is shifted back to a nominal index.
			AIndex = this._Spline.FindIndex(APosition) - this.ExtensionLength;
			return this.SplineCoords(APosition);
		}
		public TVector2D SplineDerivatives(int k, double APosition)
		{
			if (!this._IsInitialized)
			{
				return TVector2D.NaN;
			}
			return new TVector2D(this._Spline[APosition, 0, k], this._Spline[APosition, 1, k]);
		}
		public TVector2D SplineCoords(int AIndex)
		{
			if (!this._IsInitialized)
			{
				return TVector2D.NaN;
			}
			return new TVector2D(this._Spline[AIndex + this.ExtensionLength, 0, 0], this._Spline[AIndex + this.ExtensionLength, 1, 0]);
		}
		public double Curvature(double APosition)
		{
			if (!this._IsInitialized)
			{
				return double.NaN;
			}
			TVector2D firstDerivative = this.SplineDerivatives(1, APosition);
			TVector2D secondDerivative = this.SplineDerivatives(2, APosition);
			// Signed curvature (x'y'' − y'x'')/(x'² + y'²)^1.5; a circle of radius R traced
			// counterclockwise gives 1/R. A vanishing first derivative makes the denominator zero.
			double denominator = Math.Pow(firstDerivative[0] * firstDerivative[0] + firstDerivative[1] * firstDerivative[1], 1.5);
			return (firstDerivative[0] * secondDerivative[1] - firstDerivative[1] * secondDerivative[0]) / denominator;
		}
		public int SegmentNumber(int AIndex)
		{
			return this._Spline.SegmentNumber(AIndex + this.ExtensionLength);
		}
		public int FindIndex(double APosition)
		{
			return this._Spline.FindIndex(APosition) - this.ExtensionLength;
		}
		public double Parameter(int AIndex)
		{
			return this._Spline.T[AIndex + this.ExtensionLength];
		}
		public virtual int NormalizeSplineParameter(ref TRotorPointResult point)
		{
			// A parameter inside [0, SplineParameterEnd] returns 0; otherwise it is clamped to the
			// nearer end and int.MinValue is returned as a marker.
			if (point.T.IsInInterval(new TInterval(0.0, this.SplineParameterEnd)))
			{
				return 0;
			}
			if (point.T < 0.0)
			{
				point.T = 0.0;
			}
			if (point.T > this.SplineParameterEnd)
			{
				point.T = this.SplineParameterEnd;
			}
			return int.MinValue;
		}
		protected TErrorInfo CreateSpline()
		{
			TNominalShapePoint[] extendedPoints = this.Extend();
			bool isConcentric = true;
			int segmentStart = 0;
			// Each neighbour step is the polar angle difference for Transverse, otherwise the
			// second-coordinate difference, and the largest is kept. A segment ends at an Edge
			// point or at the last point. If all radii in it stay within 0.001 of their
			// neighbours, points segmentStart to i are flagged Concentric. Edges at index 2 with
			// radii 5, 5, 5 flag points 0 and 1, not the end point.
			for (int i = 0; i < this.Points.Count<TNominalShapePoint>() - 1; i++)
			{
				double step;
				if (this.DefinitionPlane == RotordefinitionPlane.Transverse)
				{
					step = Math.Abs(this.Points[i].PolarAngle - CommonMath.NormalizeAngle(this.Points[i + 1].PolarAngle, this.Points[i].PolarAngle));
				}
				else
				{
					step = Math.Abs(this.Points[i].XY[1] - this.Points[i + 1].XY[1]);
				}
				if (this.SplineMaxStep < step)
				{
					this.SplineMaxStep = step;
				}
				if (Math.Abs(this.Points[i].Radius - this.Points[i + 1].Radius) > 0.001)
				{
					isConcentric = false;
				}
				if (this.Points[i + 1].Status.TestOneFlag(NominalMask.Edge) || i + 1 == this.Points.Count<TNominalShapePoint>() - 1)
				{
					if (isConcentric)
					{
						for (int j = i; j >= segmentStart; j--)
						{
							TNominalShapePoint point = this.Points[j];
							point.Status |= NominalMask.Concentric;
						}
					}
					isConcentric = true;
					segmentStart = i + 1;
				}
			}
			double[,] coordinates = new double[extendedPoints.Count<TNominalShapePoint>(), 2];
			for (int k = 0; k < extendedPoints.Count<TNominalShapePoint>(); k++)
			{
				coordinates[k, 0] = extendedPoints[k].XY[0];
				coordinates[k, 1] = extendedPoints[k].XY[1];
			}
			// Periodic mode is chosen only when Zz equals 1 and the plane is Transverse.
			this._Spline = new FitSpline(2, extendedPoints.Count<TNominalShapePoint>(), 1E-06, ((this._Nominals.Zz == 1.0 && this.DefinitionPlane == RotordefinitionPlane.Transverse) ? SplineMode.Periodic : SplineMode.Standard));
			this._Spline.AssignPoints(coordinates);
			for (int l = 0; l < extendedPoints.Count<TNominalShapePoint>(); l++)
			{
				// Edges are given by their index in the extended array, which can differ from the
				// nominal index by ExtensionLength.
				if (extendedPoints[l].Status.TestOneFlag(NominalMask.Edge))
				{
					this._Spline.AssignEdge(l);
				}
			}
			TErrorInfo error = this._Spline.Calculate();
			if (error != null)
			{
				return error;
			}
			// FitSpline is asked to accept the first nominal point's spline index; a false result
			// ends with an error.
			if (!this._Spline.ParameterZero(this.ExtensionLength))
			{
				return new TErrorInfo("Spline parameter wrong", "{98FB9971-98ED-4FFF-9275-5C3F0B4D3CFC}", WorkpieceResult.EvaluationError);
			}
			if (this.DefinitionPlane == RotordefinitionPlane.Transverse)
			{
				// SplineStart is the first nominal point's polar angle for Transverse, otherwise
				// its second coordinate.
				this.SplineStart = Math.Atan2(coordinates[this.ExtensionLength, 1], coordinates[this.ExtensionLength, 0]);
			}
			else
			{
				this.SplineStart = coordinates[this.ExtensionLength, 1];
			}
			// The end parameter is that of the last nominal point, not of any extension after it.
			this.SplineParameterEnd = this._Spline.T[this.Count + this.ExtensionLength - 1];
			this.EdgeIndices = this.ListEdgeIndices();
			return null;
		}
		protected virtual TNominalShapePoint[] Extend()
		{
			return this.Points;
		}
		protected virtual TNominalShapePoint[] Extend(double AMx)
		{
			return this.Points;
		}
		public double FindParameterAtRadius(double ARadius, TRotorFlankDirection AFlankDirection)
		{
			// Radii outside [RMin, RMax] with a tolerance of 1e-5 have no parameter.
			if (ARadius < this.RMin - 1E-05 || ARadius > this.RMax + 1E-05)
			{
				return double.NaN;
			}
			if (Math.Abs(ARadius - this.RMin) < 1E-05)
			{
				// At RMin, counting by gaps returns the parameter at MidIndex and otherwise the
				// parameter at index 0; at RMax the choice is reversed.
				if (this._Nominals.TeethCountingGaps == TCountingType.Gaps)
				{
					return this.Parameter(this.MidIndex);
				}
				return this.Parameter(0);
			}
			else
			{
				if (Math.Abs(ARadius - this.RMax) < 1E-05)
				{
					if (this._Nominals.TeethCountingGaps == TCountingType.Teeth)
					{
						return this.Parameter(this.MidIndex);
					}
					return this.Parameter(0);
				}
				else
				{
					int direction;
					int startIndex;
					if (this.FirstFlank == AFlankDirection || this.IsFlank)
					{
						startIndex = 1;
						direction = 1;
					}
					else
					{
						startIndex = this.Points.Count<TNominalShapePoint>() - 1;
						direction = -1;
					}
					int index;
					// Finds the first neighbour pair whose radii bracket ARadius (their
					// differences to it have opposite signs or one is zero). If none is found
					// before MidIndex, the loop ends with index at MidIndex.
					for (index = startIndex; direction * index < direction * this.MidIndex; index += direction)
					{
						if ((this.Points[index].Radius - ARadius) * (this.Points[index - 1].Radius - ARadius) <= 0.0)
						{
							break;
						}
					}
					// Linear interpolation within the pair, e.g. parameters 2 and 3 at radii 10
					// and 12 give 2.5 for radius 11.
					double parameter = this.Parameter(index) + (this.Parameter(index - 1) - this.Parameter(index)) * (ARadius - this.Points[index].Radius) / (this.Points[index - 1].Radius - this.Points[index].Radius);
					double radius;
					int iterations = 0;
					// Newton steps on the radius: the first coordinate, or for Transverse hypot(x,
					// y) with derivative (x·x' + y·y')/r. The loop stops on a derivative below
					// 1e-7, after 50 iterations, or within 0.001 of ARadius.
					do
					{
						TVector2D coords = this.SplineCoords(parameter);
						TVector2D derivative = this.SplineDerivatives(1, parameter);
						double radiusDerivative = derivative[0];
						radius = coords[0];
						if (this.DefinitionPlane == RotordefinitionPlane.Transverse)
						{
							radius = CommonMath.Hypot(coords[0], coords[1]);
							radiusDerivative = (derivative[0] * coords[0] + derivative[1] * coords[1]) / radius;
						}
						if (Math.Abs(radiusDerivative) < 1E-07)
						{
							break;
						}
						if (++iterations > 50)
						{
							break;
						}
						parameter -= (radius - ARadius) / radiusDerivative;
						// A step is kept only while the parameter stays within the bracket pair.
						// Otherwise it is undone, and the last parameter inside the bracket is
						// returned.
						if (parameter >= this.Parameter(index - 1) && parameter <= this.Parameter(index))
						{
							continue;
						}
						parameter += (radius - ARadius) / radiusDerivative;
						break;
					}
					while (Math.Abs(radius - ARadius) > 0.001);
					return parameter;
				}
			}
		}
	}
}
