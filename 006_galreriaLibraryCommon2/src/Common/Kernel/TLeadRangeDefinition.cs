using static Zenlelio.DortaRa.InvoluteNX.Common.ProfileBaseExtension;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
{
    /// <summary>
    /// Class TLeadRangeDefinition.
    /// Implements the <see cref="TRangeDefinition{TRangeGearLeadSlopeModification}" />
    /// </summary>
    /// <seealso cref="TRangeDefinition{TRangeGearLeadSlopeModification}" />
    public class TLeadRangeDefinition : TRangeDefinition<TRangeGearLeadSlopeModification>
    {
        /// <summary>
        /// Lead width (entire face width).
        /// </summary>
        /// <value>
        /// The lead width.
        /// </value>
        public double FaceWidth { get; private set; }
        /// <summary>
        /// Rraduated body relief regression type
        /// </summary>
        /// <value>
        /// The relief regression.
        /// </value>
        public TReliefRegression ReliefRegression { get; private set; }

        /// <summary>
        /// Gets the range interval.
        /// </summary>
        /// <value>
        /// The range interval.
        /// </value>
        public TInterval Z => _RegressionInterval;
        /// <summary>
        /// Falls back to the regression interval when the range has no extension node.
        /// </summary>
        public TInterval Z_Extension => _ExtensionInterval ?? _RegressionInterval;

        /// <summary>
        /// Initializes a new instance of the <see cref="TLeadRangeDefinition" /> class.
        /// </summary>
        /// <param name="ARangeNode">The range node.</param>
        /// <param name="AFaceWidth">Width of the face.</param>
        public TLeadRangeDefinition(MSXML2.IXMLDOMNode ARangeNode, double AFaceWidth) : base(ARangeNode)
        {
            FaceWidth = AFaceWidth;
            // A missing mode attribute is passed on as an empty string.
            ReliefRegression = ARangeNode.GetValue("regression/@mode", "").ConvertToReliefRegression();

            MSXML2.IXMLDOMNode regressionNode = ARangeNode.GetNode("regression");
            // Heights zu and zo become the regression interval. Missing attributes give NaN ends.
            _RegressionInterval.Set(regressionNode.GetAttributeValue("zu", double.NaN), regressionNode.GetAttributeValue("zo", double.NaN));

            MSXML2.IXMLDOMNode? extensionNode = ARangeNode.GetNode("extension");
            if (extensionNode != null)
            {
                _ExtensionInterval = new TInterval(extensionNode.GetAttributeValue("zu", double.NaN), extensionNode.GetAttributeValue("zo", double.NaN));
            }

            // An exclude with a NaN end is dropped, not stored.
            foreach (MSXML2.IXMLDOMNode entryNode in ARangeNode.GetNodes("exclude"))
            {
                TInterval exclude = new TInterval(entryNode.GetAttributeValue("zu", double.NaN), entryNode.GetAttributeValue("zo", double.NaN));
                if (exclude.IsNaN == false)
                    Excludes.Add(exclude);
            }

            MSXML2.IXMLDOMNode crowningNode = ARangeNode.GetNode("crowning").WhereIsEnabled();
            CrowningModification = new TRangeModification(new TInterval(crowningNode.GetAttributeValue("zu", double.NaN), crowningNode.GetAttributeValue("zo", double.NaN)), _RegressionInterval, crowningNode.GetAttributeValue("value", 0.0));

            MSXML2.IXMLDOMNode slopeNode = ARangeNode.GetNode("slope").WhereIsEnabled();
            TInterval slopeInterval;
            // A "face_width" length gives [0, FaceWidth]. Any other length also starts at 0.
            // Without a length attribute, the slope uses its own zu and zo. A slope given by
            // length is always measured from height 0, not from the start of the regression
            // interval.
            if (slopeNode.HasAttribute("length"))
            {
                slopeInterval = slopeNode.GetAttributeValue("length", string.Empty, null) == "face_width" ? new TInterval(0, FaceWidth) : new TInterval(0, slopeNode.GetAttributeValue("length", FaceWidth));
            }
            else
                slopeInterval = new TInterval(slopeNode.GetAttributeValue("zu", double.NaN), slopeNode.GetAttributeValue("zo", double.NaN));
            SlopeModification = new TRangeGearLeadSlopeModification(slopeInterval, _RegressionInterval, slopeNode.GetAttributeValue("value", 0.0), slopeNode.GetAttributeValue("sign", string.Empty, null));
        }

        /// <summary>
        /// When implemented in a derived class, returns whether this range is valid.
        /// </summary>
        /// <returns><c>true</c> if range is vald. Otherwise <c>false</c>.</returns>
        public override bool IsValid() => base.IsValid();
    }

    /// <summary>
    /// Class TLeadRangeDefinitions.
    /// Implements the <see cref="TRangeDefinitions{TLeadRangeDefinition}" />
    /// </summary>
    /// <seealso cref="TRangeDefinitions{TLeadRangeDefinition}" />
    public class TLeadRangeDefinitions : TRangeDefinitions<TLeadRangeDefinition>
    {
        /// <summary>
        /// Gets lead width (entire face width).
        /// </summary>
        /// <value>
        /// The Lead width.
        /// </value>
        public double FaceWidth { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TLeadRangeDefinitions" /> class.
        /// </summary>
        /// <param name="AFaceWidth">Width of the face.</param>
        public TLeadRangeDefinitions(double AFaceWidth)
        {
            FaceWidth = AFaceWidth;
        }
        protected override TLeadRangeDefinition MakeRange(MSXML2.IXMLDOMNode ARangeNode)
        {
            // Every range built here gets the same face width, which is what the "face_width"
            // slope length uses.
            return new TLeadRangeDefinition(ARangeNode, FaceWidth);
        }
    }
}
