/*
 * Solves square linear systems A·c = b by LU factorization with partial pivoting. The double and
 * decimal overloads run the same steps and differ only in their zero-pivot tolerance. LU
 * overwrites the caller's matrix in place, storing multipliers below the diagonal and the upper
 * factor on and above it. Row swaps are recorded only in a returned index array. Solve then runs
 * forward and back substitution through that array, returning 0 on success and -1 when a pivot is
 * too small to divide by.
 */
using System;
using JetBrains.Annotations;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Numerics
{
    public static class LUSolver
    {
        /// <summary>
        /// Solves a system of linear equations using LU decomposition.
        /// </summary>
        /// <param name="AMatrixA">The matrix representing the left-hand side of the equation.</param>
        /// <param name="ASolutionC">The solution vector.</param>
        /// <param name="AVectorB">The vector representing the right-hand side of the equation.</param>
        /// <returns>An integer error code.</returns>
        public static int Solve(double[,] AMatrixA, [NotNull] [ItemNotNull] double[] AVectorB, [CanBeNull] [ItemNotNull] out double[] ASolutionC)
        {
            int lns = AMatrixA.GetLength(0);
            int cls = AMatrixA.GetLength(1);
            // The result array exists before factorization, so after a -1 from LU the caller still
            // receives it, all zero.
            ASolutionC = new double[cls];

            // Example: A = [[1, 2], [3, 4]], b = [5, 11]. LU picks row 1 (|3| > |1|), so idxRow =
            // [1, 0], stores multiplier 1/3 and reduces A[0,1] to 2/3. Forward gives c = [11,
            // 4/3], and back gives c1 = 2, c0 = (11 - 8) / 3 = 1.
            int[] idxRow = LU(AMatrixA, out int result);
            if (result != 0)
                return result;

            // Forward substitution with the unit lower factor reads b in pivoted row order; its
            // implicit diagonal of ones needs no division.
            for (int i = 0; i < lns; i++)
                ASolutionC[i] = AVectorB[idxRow[i]];
            for (int i = 0; i < cls; i++)
                for (int j = 0; j <= i - 1; j++)
                    ASolutionC[i] -= (AMatrixA[idxRow[i], j] * ASolutionC[j]);
            for (int i = cls - 1; i >= 0; i--)
            {
                for (int j = i + 1; j < cls; j++)
                    ASolutionC[i] -= (AMatrixA[idxRow[i], j] * ASolutionC[j]);
                // For a square matrix, LU never checks the last column's pivot because its
                // multiplier loop is empty there, so this check is what rejects it.
                if (Math.Abs(AMatrixA[idxRow[i], i]) < 5e-323)
                    return -1;
                ASolutionC[i] /= AMatrixA[idxRow[i], i];
            }

            return result;
        }

        /// <summary>
        /// Performs LU decomposition on a matrix.
        /// </summary>
        /// <param name="AMatrixA">The matrix to decompose.</param>
        /// <param name="AError">The error code.</param>
        /// <returns>An array of row indices.</returns>
        private static int[] LU(double[,] AMatrixA, out int AError)
        {
            int lns = AMatrixA.GetLength(0);
            int cls = AMatrixA.GetLength(1);

            AError = 0;
            int[] idxRow = new int[lns];

            for (int i = 0; i < lns; i++)
                idxRow[i] = i;

            for (int k = 0; k < cls; k++)
            {
                // Partial pivoting: among the rows not yet used, the one with the largest
                // magnitude in column k becomes the pivot, and only the indices are swapped.
                int pivot = k;
                for (int i = k + 1; i < lns; i++)
                    if (Math.Abs(AMatrixA[idxRow[i], k]) > Math.Abs(AMatrixA[idxRow[pivot], k]))
                        pivot = i;
                if (pivot > k)
                    CommonMath.Swap(ref idxRow[pivot], ref idxRow[k]);

                // Each multiplier replaces the entry it eliminates. A pivot at or below 5e-323,
                // near the smallest subnormal double, stops with -1 and leaves the matrix partly
                // factored.
                for (int i = k + 1; i < lns; i++)
                    if (Math.Abs(AMatrixA[idxRow[k], k]) > 5e-323)
                        AMatrixA[idxRow[i], k] = AMatrixA[idxRow[i], k] / AMatrixA[idxRow[k], k];
                    else
                    {
                        AError = -1;
                        return idxRow;
                    }

                // Subtracts multiples of the pivot row from each lower row across the remaining
                // columns.
                for (int i = k + 1; i < lns; i++)
                    for (int j = k + 1; j < cls; j++)
                        AMatrixA[idxRow[i], j] = AMatrixA[idxRow[i], j] - AMatrixA[idxRow[i], k] * AMatrixA[idxRow[k], j];
            }

            return idxRow;
        }

        /// <summary>
        /// Solves a system of linear equations using LU decomposition.
        /// </summary>
        /// <param name="AMatrixA">The matrix </param>
        /// <param name="AVectorB">The right-hand side vector</param>
        /// <param name="ASolutionC">The solution vector</param>
        public static int Solve(decimal[,] AMatrixA, decimal[] AVectorB, out decimal[] ASolutionC)
        {
            int lns = AMatrixA.GetLength(0);
            int cls = AMatrixA.GetLength(1);
            ASolutionC = new decimal[cls];

            int[] idxRow = LU(AMatrixA, out int result);
            if (result != 0)
                return result;

            for (int i = 0; i < lns; i++)
                ASolutionC[i] = AVectorB[idxRow[i]];
            for (int i = 0; i < cls; i++)
                for (int j = 0; j <= i - 1; j++)
                    ASolutionC[i] -= (AMatrixA[idxRow[i], j] * ASolutionC[j]);
            for (int i = cls - 1; i >= 0; i--)
            {
                for (int j = i + 1; j < cls; j++)
                    ASolutionC[i] -= (AMatrixA[idxRow[i], j] * ASolutionC[j]);
                // The decimal overload uses 1E-27m as its zero tolerance, close to the resolution
                // of System.Decimal.
                if (Math.Abs(AMatrixA[idxRow[i], i]) < 1E-27m)
                    return -1;
                ASolutionC[i] /= AMatrixA[idxRow[i], i];
            }

            return result;
        }

        /// <summary>
        /// Performs LU decomposition on a matrix.
        /// </summary>
        /// <param name="AMatrixA">The matrix to decompose.</param>
        /// <param name="AError">The error code.</param>
        /// <returns>An array of row indices.</returns>
        private static int[] LU(decimal[,] AMatrixA, out int AError)
        {
            int lns = AMatrixA.GetLength(0);
            int cls = AMatrixA.GetLength(1);

            AError = 0;
            int[] idxRow = new int[lns];

            for (int i = 0; i < lns; i++)
                idxRow[i] = i;

            for (int k = 0; k < cls; k++)
            {
                int pivot = k;
                for (int i = k + 1; i < lns; i++)
                    if (Math.Abs(AMatrixA[idxRow[i], k]) > Math.Abs(AMatrixA[idxRow[pivot], k]))
                        pivot = i;
                if (pivot > k)
                    CommonMath.Swap(ref idxRow[pivot], ref idxRow[k]);

                for (int i = k + 1; i < lns; i++)
                    if (Math.Abs(AMatrixA[idxRow[k], k]) > 1E-27m)
                        AMatrixA[idxRow[i], k] = AMatrixA[idxRow[i], k] / AMatrixA[idxRow[k], k];
                    else
                    {
                        AError = -1;
                        return idxRow;
                    }

                for (int i = k + 1; i < lns; i++)
                    for (int j = k + 1; j < cls; j++)
                        AMatrixA[idxRow[i], j] = AMatrixA[idxRow[i], j] - AMatrixA[idxRow[i], k] * AMatrixA[idxRow[k], j];
            }

            return idxRow;
        }
    }
}
