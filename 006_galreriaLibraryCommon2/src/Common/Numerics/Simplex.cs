/*
 * Runs exchange-step simplex iterations on a tableau made from the caller's matrix and right-hand
 * side, which are modified in place and held in static fields, so calls must not overlap.
 * SimplexSolve sets up the variable indices and the objective row. It then alternates SearchPivot,
 * which picks a column and row, with SwapVariable, which performs the exchange. The result is 3
 * when there are too few columns or rows, and 0 when no qualifying column remains and the solution
 * has been read out. It is 2 when a column has no admissible row.
 */
using System;
using JetBrains.Annotations;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Numerics
{
    public static class Simplex
    {
        public static int Cycles = 50;

        private static int _Dim;
        private static int _LineNo;
        private static double[,] _M;
        private static double[] _b;

        public static int SimplexSolve(double[,] AMatrix, [NotNull] double[] AResVector, [CanBeNull][ItemNotNull] out double[] ASolution)
        {
            int Cycl = 0;

            ASolution = new double[1];

            _LineNo = Math.Min(AMatrix.GetLength(0), AResVector.Length);
            _Dim = AMatrix.GetLength(1);
            if (_Dim < 2 || _LineNo < _Dim)
                return 3;
            _M = AMatrix;
            _b = AResVector;

            double[] VectorG = new double[_Dim];
            // Index positions below _Dim start as the column variables, and each later position
            // starts as one row's variable; only the column variables start flagged.
            int[] Index = new int[_LineNo + _Dim];
            bool[] VarTypUB = new bool[_LineNo + _Dim];

            int MaxCycles = Math.Max(_LineNo + 1, Cycles);

            for (int I = 0; I < _Dim + _LineNo; ++I)
            {
                Index[I] = I;
                VarTypUB[I] = false;
            }
            for (int I = 0; I < _Dim; ++I)
                VarTypUB[I] = true;

            VectorG[0] = -1;

            int PivotRow, PivotLine, Finish = 3;
            PivotRow = 0;
            PivotLine = 0;

            // Simplex - loop:
            do
            {
                ++Cycl;
                Finish = SearchPivot(out PivotRow, out PivotLine, VarTypUB, VectorG);
                if (Finish == 1)
                    SwapVariable(PivotRow, PivotLine, ref VarTypUB, ref VectorG, ref Index);
            } while ((Finish == 1) && (Cycl < MaxCycles));

            if (Cycl == Cycles && Finish == 1)
                Finish = 0;

            if (Finish == 0)
            {
                ASolution = new double[_Dim];
                // A row whose current variable is an original column variable gives that
                // variable's value from the right-hand side; any other variable stays 0.
                for (int i = 0; i < _LineNo; i++)
                    if (Index[i + _Dim] < _Dim)
                        ASolution[Index[i + _Dim]] = _b[i];
            }
            return Finish;
        }

        private static int SearchPivot(out int APivotRow, out int APivotLine, bool[] AVarTypUB, double[] AVectorG)
        {
            double Best, MaximumF = 0;
            Best = 0;
            APivotRow = -1;
            APivotLine = -1;
            MaximumF = 0;
            APivotLine = 0;

            // A flagged entry may enter with an objective coefficient of either sign, an unflagged
            // one only with a negative coefficient. The largest qualifying magnitude wins, and
            // none above 5e-323 returns 0.
            for (int i = 0; i < _Dim; i++)
            {
                if (AVarTypUB[i])
                {
                    if (Math.Abs(AVectorG[i]) > MaximumF)
                    {
                        APivotLine = i;
                        MaximumF = Math.Abs(AVectorG[i]);
                    }
                }
                else if (-AVectorG[i] > MaximumF)
                {
                    APivotLine = i;
                    MaximumF = -AVectorG[i];
                }
            }
            if (Math.Abs(MaximumF) < 5e-323)
                return 0;

            int FinishTest = 2;
            int V;
            V = 1;
            if (AVectorG[APivotLine] < 0)
                V = -1;
            // Among rows with an unflagged variable and a pivot-column entry opposite in sign to
            // V, the row with the largest V-weighted ratio b / M is chosen; if none qualifies, the
            // result stays 2.
            for (int i = 0; i < _LineNo; i++)
            {
                if (V * _M[i, APivotLine] < 0 && !AVarTypUB[i + _Dim])
                {
                    if (FinishTest == 2)
                    {
                        APivotRow = i;
                        Best = _b[i] / _M[i, APivotLine];
                        FinishTest = 1;
                    }
                    else if (V * _b[i] / _M[i, APivotLine] > V * Best)
                    {
                        APivotRow = i;
                        Best = _b[i] / _M[i, APivotLine];
                    }
                }
            }
            return FinishTest;
        }

        private static void SwapVariable(int APivotRow, int APivotLine, ref bool[] AVarTypUB, ref double[] AVectorG, ref int[] AIndex)
        {
            // Exchange simplex M-matrix:
            for (int i = 0; i < _LineNo; ++i)
                if (i != APivotRow)
                    for (int j = 0; j < _Dim; ++j)
                        if (j != APivotLine)
                            _M[i, j] -= _M[i, APivotLine] * _M[APivotRow, j] / _M[APivotRow, APivotLine];
            // Exchange simplex RS-column:
            for (int i = 0; i < _LineNo; ++i)
                if (i != APivotRow)
                {
                    // The right-hand side is updated before the next line overwrites the
                    // pivot-column entry, because it still needs that old entry.
                    _b[i] -= (_M[i, APivotLine] * _b[APivotRow] / _M[APivotRow, APivotLine]);
                    _M[i, APivotLine] = -_M[i, APivotLine] / _M[APivotRow, APivotLine];
                }
            // Exchange simplex F-line:
            for (int i = 0; i < _Dim; ++i)
                if (i != APivotLine)
                {
                    // The objective entry likewise reads the pivot-row entry before the next line
                    // divides it.
                    AVectorG[i] -= (AVectorG[APivotLine] * _M[APivotRow, i] / _M[APivotRow, APivotLine]);
                    _M[APivotRow, i] = _M[APivotRow, i] / _M[APivotRow, APivotLine];
                }
            // Exchange simplex R-row:
            _b[APivotRow] = _b[APivotRow] / _M[APivotRow, APivotLine];
            // Exchange simplex F,R-element:
            AVectorG[APivotLine] = -AVectorG[APivotLine] / _M[APivotRow, APivotLine];
            // The pivot is inverted last because every update above divides by its old value.
            _M[APivotRow, APivotLine] = 1.0 / _M[APivotRow, APivotLine];
            // Exchange variable index:
            CommonMath.Swap(ref AVarTypUB[_Dim + APivotRow], ref AVarTypUB[APivotLine]);
            CommonMath.Swap(ref AIndex[_Dim + APivotRow], ref AIndex[APivotLine]);
        }
    }
}
