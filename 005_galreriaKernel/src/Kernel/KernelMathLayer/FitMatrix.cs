using System;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
	/// <summary>
	/// Symmetric five-diagonal matrix of the smoothing spline (rows 1..Size): Diag(0) the main diagonal, Diag(1) and Diag(2)
	/// the first and second upper diagonals (entry k couples row k with k+1 and k+2). In periodic mode the rows close to a
	/// ring: Diag(1)[Size] couples Size with 1, Diag(2)[Size-1] and Diag(2)[Size] couple Size-1 with 1 and Size with 2.
	/// The system is solved by preconditioned conjugate gradients (the matrix is positive definite).
	/// </summary>
	public class FitMatrix
	{
		private readonly int _Size;
		private readonly bool _Periodic;
		private readonly double[][] _Diagonals;
		private double[] _InverseDiagonal;

		public FitMatrix(int ASize, SplineMode AMode = SplineMode.Standard)
		{
			_Size = ASize;
			_Periodic = AMode == SplineMode.Periodic;
			_Diagonals = new[] { new double[ASize + 1], new double[ASize + 1], new double[ASize + 1] };
		}

		public double[] Diag(int AIndex)
		{
			return _Diagonals[AIndex];
		}

		/// <summary>
		/// Maps a row past either end back into 1.._Size. With _Size 5, Wrap(6) = 1 and Wrap(7) =
		/// 2.
		/// </summary>
		private int Wrap(int ARow)
		{
			return (ARow - 1 + _Size) % _Size + 1;
		}

		// y = A x, rows 1.._Size
		private void Multiply(double[] AX, double[] AY)
		{
			for (int k = 1; k <= _Size; k++)
				AY[k] = _Diagonals[0][k] * AX[k];
			for (int off = 1; off <= 2; off++)
			{
				for (int k = 1; k <= _Size; k++)
				{
					int l = k + off;
					if (l > _Size)
					{
						// When _Size <= 2*off the wrapped partner would be the row itself or a
						// pair already counted, so no ring coupling is added.
						if (!_Periodic || _Size <= 2 * off)
							continue;
						l = Wrap(l);
					}
					double value = _Diagonals[off][k];
					if (value == 0.0)
						continue;
					AY[k] += value * AX[l];
					// Each stored upper entry is also applied to its lower mirror, which keeps the
					// product symmetric.
					AY[l] += value * AX[k];
				}
			}
		}

		/// <summary>
		/// Jacobi preconditioner: the inverse of the main diagonal, with 1 for zero entries so no
		/// division by zero occurs.
		/// </summary>
		public void Decomposition()
		{
			_InverseDiagonal = new double[_Size + 1];
			for (int k = 1; k <= _Size; k++)
				_InverseDiagonal[k] = _Diagonals[0][k] != 0.0 ? 1.0 / _Diagonals[0][k] : 1.0;
		}

		/// <summary>
		/// Solves A x = b; b and x use the rows 1..Size.
		/// </summary>
		public void Solve(double[] AB, double[] AX)
		{
			if (_InverseDiagonal == null)
				Decomposition();
			var r = new double[_Size + 1];
			var z = new double[_Size + 1];
			var p = new double[_Size + 1];
			var q = new double[_Size + 1];
			double norm = 0.0;
			for (int k = 1; k <= _Size; k++)
			{
				AX[k] = AB[k] * _InverseDiagonal[k];
				norm += AB[k] * AB[k];
			}
			// An all-zero b gives the zero solution, which is already written to AX.
			if (norm == 0.0)
				return;
			Multiply(AX, q);
			double rz = 0.0;
			for (int k = 1; k <= _Size; k++)
			{
				r[k] = AB[k] - q[k];
				z[k] = r[k] * _InverseDiagonal[k];
				p[k] = z[k];
				rz += r[k] * z[k];
			}
			for (int iteration = 0; iteration < 10 * _Size + 100; iteration++)
			{
				double rr = 0.0;
				for (int k = 1; k <= _Size; k++)
					rr += r[k] * r[k];
				// Stops once |r|² <= 1e-30·|b|², a relative residual of 1e-15, or after
				// 10*_Size+100 steps.
				if (rr <= 1e-30 * norm)
					break;
				Multiply(p, q);
				double pq = 0.0;
				for (int k = 1; k <= _Size; k++)
					pq += p[k] * q[k];
				if (pq == 0.0)
					break;
				double step = rz / pq;
				double rzNext = 0.0;
				for (int k = 1; k <= _Size; k++)
				{
					AX[k] += step * p[k];
					r[k] -= step * q[k];
					z[k] = r[k] * _InverseDiagonal[k];
					rzNext += r[k] * z[k];
				}
				double beta = rzNext / rz;
				rz = rzNext;
				for (int k = 1; k <= _Size; k++)
					p[k] = z[k] + beta * p[k];
			}
		}
	}
}
