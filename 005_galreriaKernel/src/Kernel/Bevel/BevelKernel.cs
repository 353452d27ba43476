/*
 * Holds the result record of a bevel flank fit and fits a polynomial flank modification to bevel
 * mesh points. Calculate keeps the grid points and turns each into (alpha, R, deviation scaled to
 * the reference radius). It then builds least-squares normal equations over the polynomial terms,
 * solves them with LUSolver, and unpacks the solution into Coefficient. Last, it rejects the fit
 * if the RMS residual exceeds 0.02. Value evaluates that polynomial and returns 0 until Calculate
 * has set nonzero orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zenlelio.DortaRa.InvoluteNX.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Common;
using System.Security;
using Zenlelio.DortaRa.InvoluteNX.Common.Numerics;

#pragma warning disable CS0168
#pragma warning disable CS0219

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
    public class TBevelFlankFitResult
    {
        public double PhiFit;
        public double PhiBaseDiff;
        public double DeltaB;
        public double AlphaRef;
        public TVector3D ConeCenter;
        public double ConeShift;
        public BevelEvaluationMask Status;
        public int ValidPoints;
        public double Sigma;
        public double ToolCircle;
        public double ToolEcc;
        public double ConeCorrection;
        public double Mue0;
        public double LRef;
        public BevelEvaluationMask FitMode;

        /// <summary>
        /// Values not yet computed start as NaN so they stay visibly unset. ConeShift starts at 0,
        /// ConeCorrection at 1 and Status at False; FitMode keeps its enum default.
        /// </summary>
        public TBevelFlankFitResult(double APhiFit = Double.NaN)
        {
            this.PhiFit = APhiFit;
            this.PhiBaseDiff = Double.NaN;
            this.DeltaB = Double.NaN;
            this.AlphaRef = Double.NaN;
            this.ConeCenter = TVector3D.Zero;
            this.ConeShift = 0;
            this.Status = BevelEvaluationMask.False;
            this.ValidPoints = 0;
            this.Sigma = Double.NaN;
            this.ToolCircle = Double.NaN;
            this.ToolEcc = Double.NaN;
            this.ConeCorrection = 1;
            this.Mue0 = Double.NaN;
            this.LRef = Double.NaN;
            this.FlankForm = TBevelFlankForm.bevArc;
        }

        /// <summary>
        /// Copies every field except ValidPoints and Sigma, which restart at 0 and NaN, and
        /// FitMode, which keeps its default.
        /// </summary>
        public TBevelFlankFitResult(TBevelFlankFitResult ASource)
        {
            this.PhiFit = ASource.PhiFit;
            this.PhiBaseDiff = ASource.PhiBaseDiff;
            this.DeltaB = ASource.DeltaB;
            this.AlphaRef = ASource.AlphaRef;
            this.ConeCenter = ASource.ConeCenter;
            this.ConeShift = ASource.ConeShift;
            this.Status = ASource.Status;
            this.ValidPoints = 0;
            this.Sigma = Double.NaN;
            this.ToolCircle = ASource.ToolCircle;
            this.ToolEcc = ASource.ToolEcc;
            this.ConeCorrection = ASource.ConeCorrection;
            this.Mue0 = ASource.Mue0;
            this.LRef = ASource.LRef;
            this.FlankForm = ASource.FlankForm;
        }

        public TBevelFlankForm FlankForm;

    }//TBevelFlankFitResult

    /// <summary>
    /// Calculate modification for a flank from bevel point grid data
    /// </summary>
    public class TBevelFlankModification
    {
        public int MaxAlphaOrder { get; internal set; }
        public int MaxROrder { get; internal set; }
        /// <summary>
        /// Caps the total degree iAlpha + iROrder of the terms in use; Calculate sets it to the
        /// larger of the two orders.
        /// </summary>
        public int MaxProductOrder { get; internal set; }

        public double AlphaRef { get; internal set; }
        public double RRef { get; internal set; }

        public double[,] Coefficient { get; internal set; }

        public TBevelFlankModification()
        {
            this.MaxAlphaOrder = 0;
            this.MaxROrder = 0;
            this.MaxProductOrder = 0;
        }

        /// <summary>
        /// Sums Coefficient[i,j]·(AAlpha−AlphaRef)^i·(AR−RRef)^j over the terms with i+j ≤
        /// MaxProductOrder. When both orders are 0, MaxProductOrder is 0, so this returns 0 even
        /// after Calculate.
        /// </summary>
        public double Value(double AAlpha, double AR)
        {
            if (this.MaxProductOrder <= 0)
            {
                return 0;
            }
            double lSum = 0;
            for (int iAlphaOrder = 0; iAlphaOrder <= MaxAlphaOrder; iAlphaOrder++)
            {
                for (int iROrder = 0; iROrder <= MaxROrder; iROrder++)
                {
                    if (iAlphaOrder + iROrder <= MaxProductOrder)
                    {
                        lSum = lSum + Math.Pow(AAlpha - this.AlphaRef, (double)iAlphaOrder) * Math.Pow(AR - this.RRef, (double)iROrder)
                            * this.Coefficient[iAlphaOrder, iROrder];
                    }
                }

            }
            // Multiplying by AR/RRef undoes the ARRef/R scaling applied to the data in Calculate.
            // At AR = RRef the factor is 1.
            return (lSum * AR) / (RRef);
        }


        public WorkpieceResult Calculate(TBevelPointResult[] AMesh, int AMaxAlphaOrder,int AMaxROrder,double AAlphaRef,double ARRef)
        {
            const double cEpsMax  = 0.02;

            var lDists = new List<TVector3D>();
            foreach (TBevelPointResult fp in AMesh)
            {
                // Each mesh point is read through its TPointStatus view, and only points flagged
                // as Gridpoint are used.
                if (((TPointStatus)fp).Status.TestOneFlag(StatusMask.Gridpoint))
                {
                    TVector3D lValue = TVector3D.NaN;
                    lValue[0] = fp.Alpha;
                    lValue[1] = fp.R;
                    // Normalises the deviation to the reference radius. For example, FN−FC = 0.01
                    // at R = 50 with ARRef = 100 gives 0.02. The NaN test then drops the point if
                    // any component is NaN.
                    lValue[2] = (fp.FN-fp.FC) * ARRef / fp.R;
                    if (!lValue.IsNaN)
                        lDists.Add(lValue);
                }
            }
            // The threshold is the product of the orders. For orders 2 and 2 that is 4 points,
            // while lPCount is 6.
            if (lDists.Count() < AMaxAlphaOrder * AMaxROrder)
            {
                return WorkpieceResult.NotEnoughPoints;
            }


            //set matrices
            this.MaxAlphaOrder = AMaxAlphaOrder; this.MaxROrder = AMaxROrder;
            this.MaxProductOrder = Math.Max(this.MaxROrder, this.MaxAlphaOrder);
            this.AlphaRef = AAlphaRef; this.RRef = ARRef;

            // Equals the smaller of the two orders, since a + r − max(a, r) = min(a, r).
            int lOrder = AMaxAlphaOrder + AMaxROrder - this.MaxProductOrder;

            // Counts the terms with i ≤ MaxAlphaOrder, j ≤ MaxROrder and i+j ≤ MaxProductOrder.
            // For orders 3 and 1: 4·2 − 1·2/2 = 7, because (3,1) is dropped.
            int lPCount = (this.MaxAlphaOrder + 1) * (this.MaxROrder + 1) - (lOrder * (lOrder + 1)) / 2;

            double[,] MAS = new double[lPCount, lPCount];

            double[] lB = new double[lPCount];

            int P;

            //system of linear equations for curve fitting
            P = 0;
            foreach (TVector3D pDist in lDists)
            {
                double[] V = new double[lPCount];
                double d1 = pDist[0] - this.AlphaRef;
                double d2 = pDist[1] - this.RRef;
                P = 0;
                // The loop order here, alpha outer and R inner, must match the unpacking loop
                // below. Otherwise solution entries land on the wrong coefficients.
                for (int iAlpha = 0; iAlpha < this.MaxAlphaOrder + 1; iAlpha++)
                {
                    for (int iROrder = 0; iROrder < this.MaxROrder + 1; iROrder++)
                    {
                        if (iAlpha + iROrder <= this.MaxProductOrder)
                        {
                            V[P] = Math.Pow(d1, (double)iAlpha) * Math.Pow(d2, (double)iROrder);
                            P++;
                        }//if
                    }
                }
            
                //B:=B+dm[2]*V;
                for (int I = 0; I < lPCount; I++)
                {
                       // Accumulates AᵀB, where each row of A is V and B is the scaled deviation.
                       lB[I] = lB[I] + pDist[2] * V[I];
                }

                //("MAS:=MAS+V'*V;")
                for (int I = 0; I < lPCount; I++)
                {
                    for (int J = 0; J < lPCount; J++)
                    {
                        // Accumulates AᵀA, the symmetric normal matrix of the least-squares fit.
                        MAS[I, J] = MAS[I, J] + V[I] * V[J];
                    }
                }
            }

            double[] DC;
            // Any nonzero return from LUSolver.Solve is reported as EvaluationError, with
            // Coefficient left as it was.
            if (LUSolver.Solve(MAS, lB, out DC)!=0)
            {
                return WorkpieceResult.EvaluationError;
            }

            //copy solution to fit
            P=0;
            // Terms above the total-degree cap get 0, so the array stays rectangular; Value skips
            // them anyway.
            this.Coefficient = new double[this.MaxAlphaOrder + 1, this.MaxROrder + 1];
            for (int iAlpha = 0; iAlpha <= this.MaxAlphaOrder; iAlpha++)
            {
                for (int iROrder = 0; iROrder <= this.MaxROrder; iROrder++)
                {
                    if (iAlpha + iROrder <= this.MaxProductOrder)
                    {
                        this.Coefficient[iAlpha, iROrder] = DC[P];
                        P++;
                    }
                    else
                    {
                        this.Coefficient[iAlpha, iROrder] = 0;
                    }
                }
            }

            double _Eps = 0;
           
            foreach (TVector3D pDist in lDists)
            {
                // Value rescales by R/RRef, so the fit is compared with the data scaled back by
                // the same R/ARRef. The residual is therefore in FN−FC units.
                _Eps = _Eps+CommonMath.Sqr(this.Value(pDist[0], pDist[1]) - pDist[2] * pDist[1] / ARRef);
            }
            _Eps = Math.Sqrt(_Eps / lDists.Count());

            // The fit is rejected when the RMS residual exceeds 0.02, but the new orders and
            // Coefficient stay stored, so Value still uses them.
            if (_Eps > cEpsMax) return WorkpieceResult.EvaluationError;

            return WorkpieceResult.NoError;

        }

    }//TBevelFlankModification

}//namespace

#pragma warning restore CS0168
#pragma warning restore CS0219
