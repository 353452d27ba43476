/*
 * Fits a polynomial to the profile points of one gear range, and the range's relief regression
 * mode chooses the fit. The modes are plain linear, plain quadratic, and two parabolic fits tied
 * to another range of the same collection, which is found by name. CalculateDecimalRegression does
 * the fit in decimal and returns TRegression3D.NaN on any failure. CalculateRegression wraps it
 * and turns the three decimal coefficients into a double vector.
 */
using System;
using System.Linq;
using static Zenlelio.DortaRa.InvoluteNX.Common.ProfileBaseExtension;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
{
    /// <summary>
    /// Class TGearProfileRangeRegressions.
    /// Implements the <see cref="TRangeRegressions{TGearProfileRangeDefinition}" />
    /// </summary>
    /// <seealso cref="TRangeRegressions{TGearProfileRangeDefinition}" />
    public class TGearProfileRangeRegressions : TRangeRegressions<TGearProfileRangeDefinition>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TGearProfileRangeRegressions"/> class.
        /// </summary>
        /// <param name="ARangeDefinitions">The range definitions.</param>
        public TGearProfileRangeRegressions(TRangeDefinitions<TGearProfileRangeDefinition> ARangeDefinitions) : base(ARangeDefinitions)
        {
        }

        /// <summary>
        /// Calculates the regression.
        /// </summary>
        /// <param name="ARangeDefinition">The range definition.</param>
        /// <param name="APoints">The points.</param>
        /// <param name="AWeight">if set to <see langword="true"/> [a weight].</param>
        /// <returns>TVector3D.</returns>
        protected override TVector3D CalculateRegression(TGearProfileRangeDefinition ARangeDefinition, TVector2D[] APoints, bool AWeight)
        {
            // A NaN decimal regression becomes TVector3D.NaN; otherwise C0, C1 and C2 are cast to
            // double in that order.
            TRegression3D decimalRegression = CalculateDecimalRegression(ARangeDefinition, APoints, AWeight);
            if (decimalRegression.IsNaN)
                return TVector3D.NaN;

            if (!decimalRegression.IsNaN)
            {
                return new TVector3D((double)decimalRegression.C0, (double)decimalRegression.C1, (double)decimalRegression.C2);
            }

            return TVector3D.NaN;
        }

        /// <summary>
        /// Calculates the decimal regression.
        /// </summary>
        /// <param name="ARangeDefinition">The a range definition.</param>
        /// <param name="APoints">The points.</param>
        /// <param name="AWeight">a weight.</param>
        /// <returns>The regression.</returns>
        protected override TRegression3D CalculateDecimalRegression(TGearProfileRangeDefinition ARangeDefinition, TVector2D[] APoints, bool AWeight)
        {
            // Only points inside the range's profile interval L, minus its exclude intervals, take
            // part in the fit; L is already in profile scale, as converted by
            // TGearProfileRangeDefinition.
            TVector2D[] points = CommonMath.CopyAndCut(APoints, ARangeDefinition.L, ARangeDefinition.Excludes);
            switch (ARangeDefinition.ReliefRegression)
            {
                case TReliefRegression.Linear:
                    // Linear and Quadratic use the same fitting call and differ only in its
                    // boolean third argument, false here and true below; a failed fit gives NaN.
                    if (CommonMath.RegressionFunc2D(points, out TRegression3D linearRegression, false, AWeight))
                        return linearRegression;
                    return TRegression3D.NaN;
                case TReliefRegression.Quadratic:
                    if (CommonMath.RegressionFunc2D(points, out TRegression3D quadraticRegression, true, AWeight))
                        return quadraticRegression;
                    return TRegression3D.NaN;
                case TReliefRegression.Parabolic:
                    // The reference range name comes from the regression parameter named "range"
                    // and is "main" when that parameter is absent. The first regression in this
                    // collection whose definition has that name is used, and if none matches the
                    // result is NaN.
                    string refRangeName = ARangeDefinition.RangeNode.GetValue("regression/parameter[@name='range']/@value", "main");
                    TInterval profileInterval2 = ARangeDefinition.L;
                    TRangeRegression<TGearProfileRangeDefinition>? refRegression = this.FirstOrDefault(item => item.Definition.Name == refRangeName);
                    if (refRegression == null)
                    {
                        return TRegression3D.NaN;
                    }
                    // Picks the end of L nearer the reference range's crowning interval: the
                    // start, unless its distance to the crowning end exceeds the end's distance to
                    // the crowning start. Example: L = [2, 5] and crowning [6, 9] give |2 - 9| = 7
                    // > |5 - 6| = 1, so the factor is 5.
                    double profileFactor = profileInterval2.Start;
                    if (Math.Abs(profileInterval2.Start - refRegression.Definition.CrowningModification.Interval.End) > Math.Abs(profileInterval2.End - refRegression.Definition.CrowningModification.Interval.Start))
                        profileFactor = profileInterval2.End;
                    // The chosen end must be finite before it is cast to decimal. The fit also
                    // receives the reference range's decimal regression and yields NaN when it
                    // reports failure.
                    if (profileFactor.IsDoubleFinite() && CommonMath.RegressionParabelToParabel2D(points, out TRegression3D parabolicRegression, (decimal)profileFactor, refRegression.RegressionDecimal, AWeight))
                        return parabolicRegression;
                    return TRegression3D.NaN;
                case TReliefRegression.TangentialParabolic:
                    string refRangeName2 = ARangeDefinition.RangeNode.GetValue("regression/parameter[@name='range']/@value", "main");
                    // This mode also needs a diameter parameter "d"; if it is missing, or the
                    // reference range is missing, the result is NaN.
                    double df = ARangeDefinition.RangeNode.GetValue("regression/parameter[@name='d']/@value", double.NaN);
                    TRangeRegression<TGearProfileRangeDefinition>? refRegression2 = this.FirstOrDefault(item => item.Definition.Name == refRangeName2);
                    if (refRegression2 == null || double.IsNaN(df)) return TRegression3D.NaN;
                    // The diameter is converted to profile scale with base diameter Rb * 2, the
                    // same conversion used for L. This fit is not passed the weight flag.
                    double profileFactor2 = InvoluteMath.DiameterToRho(df, ARangeDefinition.Rb * 2);

                    if (profileFactor2.IsDoubleFinite() && CommonMath.RegressionParabel2FitTangentialParabel2D(points, out TRegression3D tangentialParabolicRegression, (decimal)profileFactor2, refRegression2.RegressionDecimal)) return tangentialParabolicRegression;
                    return TRegression3D.NaN;

                // Any other relief mode gives NaN.
                default:
                    return TRegression3D.NaN;
            }
        }
    }
}
