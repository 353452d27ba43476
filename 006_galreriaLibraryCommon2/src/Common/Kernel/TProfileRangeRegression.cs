/*
 * Computes per-range profile regressions from 2D points, choosing the fit by each range
 * definition's ReliefRegression kind. Points are first cut to the range by CommonMath.CopyAndCut
 * using D and Excludes. Parabolic and TangentialParabolic fits reuse the decimal regression of
 * another, already computed range named in the range's XML node. A failed fit or an unhandled kind
 * gives NaN.
 */
using System;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
    {
    public class TProfileRangeRegressions : TRangeRegressions<TProfileRangeDefinition>
        {
        public TProfileRangeRegressions (TRangeDefinitions<TProfileRangeDefinition> ARangeDefinitions) : base (ARangeDefinitions) {}

        /// <summary>
        /// Converts the decimal coefficients C0, C1 and C2 to a double vector; a NaN decimal
        /// regression stays NaN.
        /// </summary>
        protected override TVector3D CalculateRegression (TProfileRangeDefinition ARangeDefinition, TVector2D[] APoints, bool AWeight)
            {
            var regression = this.CalculateDecimalRegression (ARangeDefinition, APoints, AWeight);

            if (regression.IsNaN)
                return TVector3D.NaN;
            
            if (!regression.IsNaN)
                return new TVector3D ((double)regression.C0, (double)regression.C1, (double)regression.C2);

            return TVector3D.NaN;
            }

        protected override TRegression3D CalculateDecimalRegression (TProfileRangeDefinition ARangeDefinition, TVector2D[] APoints, bool AWeight)
            {
            var points = CommonMath.CopyAndCut (APoints, ARangeDefinition.D, ARangeDefinition.Excludes);

            var reliefRegression = ARangeDefinition.ReliefRegression;

            switch (reliefRegression)
                {
                // Linear and Quadratic call the same fitter and differ only in its third argument.
                case TReliefRegression.Linear:

                    if (CommonMath.RegressionFunc2D (points, out TRegression3D regressionLinear, false, AWeight, false))
                        return regressionLinear;

                    break;

                case TReliefRegression.Quadratic:

                    if (CommonMath.RegressionFunc2D (points, out TRegression3D regressionParabolic, true, AWeight, false))
                        return regressionParabolic;

                    break;

                case TReliefRegression.Parabolic:
                    {
                    var refRangeName = ARangeDefinition.RangeNode.GetValue("regression/parameter[@name='range']/@value", "main");

                    var refInterval = ARangeDefinition.D;

                    // Searches regressions already in this collection, so the referenced range
                    // (default 'main') must have been computed earlier; otherwise the fit is NaN.
                    // CalculateRegressions adds the base range first, then the rest in definition
                    // order.
                    var refRange = this.FirstOrDefault(item => item.Definition.Name == refRangeName);

                    if (refRange == null)
                        break;

                    var refStart = refInterval.Start;

                    // Uses this range's Start unless Start is farther from the reference crowning
                    // interval's End than this range's End is from that interval's Start. For this
                    // range [10, 20] and a crowning interval [20, 40], |10 − 40| = 30 exceeds |20
                    // − 20| = 0, so refStart becomes 20.
                    if (Math.Abs (refInterval.Start - refRange.Definition.CrowningModification.Interval.End) > Math.Abs (refInterval.End - refRange.Definition.CrowningModification.Interval.Start))
                        refStart = refInterval.End;

                    if (CommonMath.IsDoubleFinite (refStart) && CommonMath.RegressionParabelToParabel2D (points, out var regression, (decimal)refStart, refRange.RegressionDecimal, AWeight))
                        return regression;
                    }
                    break;

                case TReliefRegression.TangentialParabolic:
                    {
                    var refRangeName = ARangeDefinition.RangeNode.GetValue ("regression/parameter[@name='range']/@value", "main");

                    // Half of the 'd' parameter, so d = 4 gives 2. A missing parameter gives NaN,
                    // and then, as with a missing referenced range, the case breaks to NaN.
                    var factor = 0.5 * ARangeDefinition.RangeNode.GetValue ("regression/parameter[@name='d']/@value", double.NaN);

                    var lastParabolic = this.FirstOrDefault(item => item.Definition.Name == refRangeName);

                    if (lastParabolic == null || double.IsNaN (factor))
                        break;

                    var tm = factor;

                    if (CommonMath.IsDoubleFinite (tm) && CommonMath.RegressionParabel2FitTangentialParabel2D (points, out var regression, (decimal)tm, lastParabolic.RegressionDecimal))
                        return regression;
                    }
                    break;
                }
            return TRegression3D.NaN;
            }
        }
    }
