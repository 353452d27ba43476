using static Zenlelio.DortaRa.InvoluteNX.Common.ProfileBaseExtension;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
{
    /// <summary>
    /// Class TProfileRangeDefinition.
    /// Implements the <see cref="TRangeDefinition{TRangeProfileSlopeModification}" />
    /// </summary>
    /// <seealso cref="TRangeDefinition{TRangeProfileSlopeModification}" />
    public class TProfileRangeDefinition : TRangeDefinition<TRangeProfileSlopeModification>
    {
        /// <summary>
        /// Radial body relief regression type.
        /// </summary>
        /// <value>
        /// The relief regression.
        /// </value>
        public TReliefRegression ReliefRegression { get; private set; }

        private TInterval? _D;
        private TInterval? _D_Extension;
        /// <summary>
        /// Gets the profile interval.
        /// </summary>
        /// <value>
        /// The profile interval.
        /// </value>
        public TInterval D => _D;
        public TInterval D_Extension => _D_Extension ?? _D;


        /// <summary>
        /// Initializes a new instance of the <see cref="TProfileRangeDefinition" /> class.
        /// </summary>
        /// <param name="ARangeNode">The range node.</param>
        public TProfileRangeDefinition(MSXML2.IXMLDOMNode ARangeNode) : base(ARangeNode)
        {
            // Mode comes from the regression node's "mode" attribute. An absent attribute is
            // converted from an empty string.
            ReliefRegression = ARangeNode.GetValue("regression/@mode", "").ConvertToReliefRegression();

            MSXML2.IXMLDOMNode regressionNode = ARangeNode.GetNode("regression");
            // Missing df or da attributes become NaN, which IsValid then rejects. The regression
            // interval is kept in step with D.
            _D = new TInterval(regressionNode.GetAttributeValue("df", double.NaN), regressionNode.GetAttributeValue("da", double.NaN));
            _RegressionInterval.Set(_D.Start, _D.End);

            // The extension node is optional. Without it D_Extension returns D, and
            // _ExtensionInterval is left untouched.
            MSXML2.IXMLDOMNode? extensionNode = ARangeNode.GetNode("extension");
            if (extensionNode != null)
            {
                _D_Extension = new TInterval(extensionNode.GetAttributeValue("df", double.NaN), extensionNode.GetAttributeValue("da", double.NaN));
                _ExtensionInterval = new TInterval(_D_Extension.Start, _D_Extension.End);
            }


            // An exclude interval whose IsNaN reports true is skipped, so missing df or da
            // attributes drop that exclude.
            foreach (MSXML2.IXMLDOMNode entryNode in ARangeNode.GetNodes("exclude"))
            {
                TInterval exclude = new TInterval(entryNode.GetAttributeValue("df", double.NaN), entryNode.GetAttributeValue("da", double.NaN));
                if (exclude.IsNaN == false)
                    Excludes.Add(exclude);
            }

            MSXML2.IXMLDOMNode crowningNode = ARangeNode.GetNode("crowning").WhereIsEnabled();
            // Crowning and slope intervals are read relative to the regression interval. A missing
            // value attribute counts as 0.0.
            CrowningModification = new TRangeModification(new TInterval(crowningNode.GetAttributeValue("df", double.NaN), crowningNode.GetAttributeValue("da", double.NaN)), _RegressionInterval, crowningNode.GetAttributeValue("value", 0.0));

            MSXML2.IXMLDOMNode slopeNode = ARangeNode.GetNode("slope").WhereIsEnabled();
            SlopeModification = new TRangeProfileSlopeModification(new TInterval(slopeNode.GetAttributeValue("df", double.NaN), slopeNode.GetAttributeValue("da", double.NaN)), _RegressionInterval, slopeNode.GetAttributeValue("value", 0.0), slopeNode.GetAttributeValue("sign", string.Empty, null));
        }

        /// <summary>
        /// When implemented in a derived class, returns whether this range is valid.
        /// </summary>
        /// <returns><c>true</c> if range is vald. Otherwise <c>false</c>.</returns>
        public override bool IsValid()
        {
            if (base.IsValid() == false) return false;
            // Checked first because NaN <= 0 is false, so a NaN bound would slip past the
            // positivity tests below.
            if (D.IsNaN) return false;
            // Bounds may come in either order. Only the smaller one has to be positive.
            if (System.Math.Min(D.Start, D.End) <= 0) return false;
            // With no extension node this repeats the D check.
            if (System.Math.Min(D_Extension.Start, D_Extension.End) <= 0) return false;
            return true;
        }
    }

    /// <summary>
    /// Class TProfileRangeDefinitions.
    /// Implements the <see cref="TRangeDefinitions{TProfileRangeDefinition}" />
    /// </summary>
    /// <seealso cref="TRangeDefinitions{TProfileRangeDefinition}" />
    public class TProfileRangeDefinitions : TRangeDefinitions<TProfileRangeDefinition>
    {
        protected override TProfileRangeDefinition MakeRange(MSXML2.IXMLDOMNode ARangeNode)
        {
            return new TProfileRangeDefinition(ARangeNode);
        }
    }
}
