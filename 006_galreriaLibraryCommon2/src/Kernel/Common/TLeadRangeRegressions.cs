/*
 * Fits a regression curve to the 2D points of each lead range, choosing linear, quadratic,
 * parabolic or tangential-parabolic fitting from the range definition's ReliefRegression setting.
 * CalculateDecimalRegression does the fitting and returns a TRegression3D, while
 * CalculateRegression turns its three coefficients into a double TVector3D. The two parabolic
 * modes look up another regression in this same collection by name and fit relative to its
 * RegressionDecimal, so their result depends on the regression held for the referenced range. A
 * failed fit, a missing reference or an unset mode all yield NaN instead of an exception.
 */
using System;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
    public class TLeadRangeRegressions : TRangeRegressions<TLeadRangeDefinition>
    {
        public TLeadRangeRegressions(TRangeDefinitions<TLeadRangeDefinition> ARangeDefinitions)
            : base(ARangeDefinitions)
        {
        }

        /// <summary>
        /// The coefficients C0, C1 and C2 become X, Y and Z in that order, and a NaN regression is
        /// passed on as TVector3D.NaN instead of being cast.
        /// </summary>
        protected override TVector3D CalculateRegression(TLeadRangeDefinition ARangeDefinition, TVector2D[] APoints, bool AWeight)
        {
            TRegression3D lCurveRegression = CalculateDecimalRegression(ARangeDefinition, APoints, AWeight);
            if (lCurveRegression.IsNaN)
            {
                return TVector3D.NaN;
            }

            return new TVector3D((double) lCurveRegression.C0,
                                 (double) lCurveRegression.C1,
                                 (double) lCurveRegression.C2);
        }

        protected override TRegression3D CalculateDecimalRegression(TLeadRangeDefinition ARangeDefinition,
                                                                    TVector2D[] APoints,
                                                                    bool AWeight)
        {
            // Every mode below fits only the points that CopyAndCut selects using the range's Z
            // interval and its Excludes.
            TVector2D[] points = APoints.CopyAndCut(ARangeDefinition.Z, ARangeDefinition.Excludes);

            switch (ARangeDefinition.ReliefRegression)
            {
                case TReliefRegression.Linear:
                    TRegression3D curveRegressionLin;
                    // Linear and quadratic differ only in the third argument of RegressionFunc2D;
                    // a failed fit breaks out of the switch and reaches the NaN return.
                    if (CommonMath.RegressionFunc2D(points, out curveRegressionLin, false, AWeight))
                    {
                        return curveRegressionLin;
                    }
                    break;

                case TReliefRegression.Quadratic:
                    TRegression3D curveRegressionQuad;
                    if (CommonMath.RegressionFunc2D(points, out curveRegressionQuad, true, AWeight))
                    {
                        return curveRegressionQuad;
                    }
                    break;

                case TReliefRegression.Parabolic:
                    // The reference range name is read from the range's XML node, with "main"
                    // passed as the default.
                    string refRangeName = ARangeDefinition.RangeNode.GetValue("regression/parameter[@name='range']/@value", "main");
                    TInterval zInterval = ARangeDefinition.Z;
                    TRangeRegression<TLeadRangeDefinition> referenceRegression = this.FirstOrDefault(item => item.Definition.Name == refRangeName);
                    if (referenceRegression != null)
                    {
                        double valueRef = zInterval.Start;
                        // The anchor is the end of this range lying closer to the reference
                        // crowning interval: Start is compared with the reference End, End with
                        // the reference Start. Example: Z = [10, 20], reference crowning interval
                        // [0, 8]: |10 - 8| = 2 is not greater than |20 - 0| = 20, so valueRef
                        // stays 10.
                        if (Math.Abs(zInterval.Start - referenceRegression.Definition.CrowningModification.Interval.End) > Math.Abs(zInterval.End - referenceRegression.Definition.CrowningModification.Interval.Start))
                        {
                            valueRef = zInterval.End;
                        }

                        TRegression3D curveRegressionParabel;
                        // The IsDoubleFinite check comes before the decimal cast, which throws for
                        // NaN or infinity; the parabola is then fitted using valueRef and the
                        // reference regression's decimal coefficients.
                        if (valueRef.IsDoubleFinite() && points.RegressionParabelToParabel2D(out curveRegressionParabel, (decimal)valueRef, referenceRegression.RegressionDecimal, AWeight))
                        {
                            return curveRegressionParabel;
                        }
                    }
                    break;

                case TReliefRegression.TangentialParabolic:
                    string reparateRefRangeName = ARangeDefinition.RangeNode.GetValue("regression/parameter[@name='range']/@value", "main");
                    // The tangent z has NaN as its default, so a missing parameter skips this fit.
                    double refZForTangentialPoint = ARangeDefinition.RangeNode.GetValue("regression/parameter[@name='z']/@value", double.NaN);
                    TRangeRegression<TLeadRangeDefinition> reparateReferenceRegression = this.FirstOrDefault(item => item.Definition.Name == reparateRefRangeName);

                    if (reparateReferenceRegression != null && !double.IsNaN(refZForTangentialPoint))
                    {
                        TRegression3D curveRegressionTangentialParabel;

                        if (refZForTangentialPoint.IsDoubleFinite() && points.RegressionParabel2FitTangentialParabel2D(out curveRegressionTangentialParabel, (decimal)refZForTangentialPoint, reparateReferenceRegression.RegressionDecimal))
                        {
                            return curveRegressionTangentialParabel;
                        }
                    }
                    break;

                // NotInitialized, like any value not listed, ends at the NaN return.
                case TReliefRegression.NotInitialized:
                    break;
            }
            return TRegression3D.NaN;
        }
    }
}
