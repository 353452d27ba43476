/*
 * Result record for one range: the range definition, its regression as a double vector and as
 * decimal coefficients, and the collection that produced it. Every member except ParentRegressions
 * is fixed at construction.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
    {
    public class TRangeRegression<RangeDefinition> where RangeDefinition : TRangeSwatch
        {
        public TVector3D Regression { get; private set; }

        public TRegression3D RegressionDecimal { get; private set; }

        public TRangeRegressions<RangeDefinition> ParentRegressions { get; set; }

        public RangeDefinition Definition { get; private set; }

        public TRangeRegression (TRangeRegressions<RangeDefinition> AParentRegressions, RangeDefinition ADefinition, TVector3D ARegression, TRegression3D ADecimalRegression)
            {
            this.ParentRegressions = AParentRegressions;
            
            this.Definition = ADefinition;

            this.Regression = ARegression;

            this.RegressionDecimal = ADecimalRegression;
            }
        }
    }
