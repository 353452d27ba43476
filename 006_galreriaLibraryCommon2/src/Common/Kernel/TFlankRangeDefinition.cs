/*
 * Reads one flank range from an XML range node as a diameter interval D and a height interval Z,
 * both taken from its "regression" child. A range counts as valid only when both intervals exist,
 * are not NaN and have a usable length. TFlankRangeDefinitions builds one such range per node
 * through MakeRange.
 */
using static Zenlelio.DortaRa.InvoluteNX.Common.DOMDatastore;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
{
    /// <summary>
    /// Class TFlankRangeDefinition.
    /// Implements the <see cref="TRangeSwatch" />
    /// </summary>
    /// <seealso cref="TRangeSwatch" />
    public class TFlankRangeDefinition : TRangeSwatch
    {
        private TInterval? _D_RegressionInterval;
        private TInterval? _Z_RegressionInterval;

        public TInterval? D => _D_RegressionInterval;
        public TInterval? Z => _Z_RegressionInterval;

        public TFlankRangeDefinition(TFlankRangeDefinitions AParent, MSXML2.IXMLDOMNode ARangeNode, System.Func<TRangeRegressions<TFlankRangeDefinition>, TVector2D[], bool, TVector3D> ACalculateRegressionFunc) : base(ARangeNode)
        {
            // Both intervals are null before parsing, and each getter call below receives that
            // current null value as its second argument.
            _D_RegressionInterval = null;
            _Z_RegressionInterval = null;

            _D_RegressionInterval = ARangeNode.GetNode("regression").Get_DiameterInterval(_D_RegressionInterval);
            _Z_RegressionInterval = ARangeNode.GetNode("regression").Get_HeightInterval(_Z_RegressionInterval);
        }

        /// <summary>
        /// When implemented in a derived class, returns whether this range is valid.
        /// </summary>
        /// <returns><c>true</c> if range is vald. Otherwise <c>false</c>.</returns>
        public override bool IsValid()
        {
            // Any missing interval makes the range invalid before the NaN and length checks can
            // read it.
            if (_D_RegressionInterval == null || _Z_RegressionInterval == null) return false;
            if (_D_RegressionInterval.IsNaN || _Z_RegressionInterval.IsNaN) return false;
            // An interval whose Length is zero, or anything up to 1e-13, counts as invalid.
            if (_D_RegressionInterval.Length <= 1e-13 || _Z_RegressionInterval.Length <= 1e-13) return false;
            return true;
        }
    }

    public class TFlankRangeDefinitions : TRangeDefinitions<TFlankRangeDefinition>
    {
        protected override TFlankRangeDefinition MakeRange(MSXML2.IXMLDOMNode ARangeNode)
        {
            return new TFlankRangeDefinition(this, ARangeNode, (regressions, points, weight) => { return TVector3D.NaN; });
        }
    }
}
