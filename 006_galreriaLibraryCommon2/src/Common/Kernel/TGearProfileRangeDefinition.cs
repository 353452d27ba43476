using static Zenlelio.DortaRa.InvoluteNX.Common.ProfileBaseExtension;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
{
    /// <summary>
    /// Class TGearProfileRangeDefinition.
    /// Implements the <see cref="TProfileRangeDefinition" />
    /// </summary>
    /// <seealso cref="TProfileRangeDefinition" />
    public class TGearProfileRangeDefinition : TProfileRangeDefinition
    {
        /// <summary>
        /// Base radius. (Parameter of profile itself).
        /// </summary>
        /// <value>
        /// The Radius
        /// </value>
        public double Rb { get; private set; }

        /// <summary>
        /// Gets the profile interval.
        /// </summary>
        /// <value>
        /// The profile interval.
        /// </value>
        public TInterval L => _RegressionInterval;
        /// <summary>
        /// Falls back to the regression interval when no extension interval is set.
        /// </summary>
        public TInterval L_Extension => _ExtensionInterval ?? _RegressionInterval;

        /// <summary>
        /// Initializes a new instance of the <see cref="TGearProfileRangeDefinition" /> class.
        /// </summary>
        /// <param name="ARangeNode">The range node.</param>
        /// <param name="ABaseRadius">The base radius.</param>
        public TGearProfileRangeDefinition(MSXML2.IXMLDOMNode ARangeNode, double ABaseRadius) : base(ARangeNode)
        {
            Rb = ABaseRadius;

            // Both ends are read as diameters and stored as roll lengths ρ, with base diameter
            // 2·Rb. Example: Rb 40 and d 100 give ρ 30. A diameter below 2·Rb turns that end into
            // NaN.
            _RegressionInterval.Set(InvoluteMath.DiameterToRho(D.Start, Rb * 2), InvoluteMath.DiameterToRho(D.End, Rb * 2));
            _ExtensionInterval = new TInterval(InvoluteMath.DiameterToRho(D_Extension.Start, Rb * 2), InvoluteMath.DiameterToRho(D_Extension.End, Rb * 2));
            foreach (var exclude in Excludes)
            {
                // Excludes are given as diameters. They are converted in place to the
                // working-length scale so CopyAndCut can compare them with the point abscissae.
                exclude.Start = exclude.Start.ConvertDiameterToProfileScale(ABaseRadius * 2, TProfileBase.WorkingLength);
                exclude.End = exclude.End.ConvertDiameterToProfileScale(ABaseRadius * 2, TProfileBase.WorkingLength);
            }

            // Missing df or da attributes give NaN interval ends, and a missing value gives 0. The
            // crowning interval is converted to ρ in the same way as L.
            MSXML2.IXMLDOMNode crowningNode = ARangeNode.GetNode("crowning").WhereIsEnabled();
            CrowningModification = new TRangeModification(new TInterval(InvoluteMath.DiameterToRho(crowningNode.GetAttributeValue("df", double.NaN), Rb * 2), InvoluteMath.DiameterToRho(crowningNode.GetAttributeValue("da", double.NaN), Rb * 2)),
                _RegressionInterval, crowningNode.GetAttributeValue("value", 0.0));

            MSXML2.IXMLDOMNode slopeNode = ARangeNode.GetNode("slope").WhereIsEnabled();
            SlopeModification = new TRangeProfileSlopeModification(new TInterval(InvoluteMath.DiameterToRho(slopeNode.GetAttributeValue("df", double.NaN), Rb * 2), InvoluteMath.DiameterToRho(slopeNode.GetAttributeValue("da", double.NaN), Rb * 2)), _RegressionInterval,
                slopeNode.GetAttributeValue("value", 0.0), slopeNode.GetAttributeValue("sign", string.Empty, null));
        }

        /// <summary>
        /// When implemented in a derived class, returns whether this range is valid.
        /// </summary>
        /// <returns><c>true</c> if range is vald. Otherwise <c>false</c>.</returns>
        public override bool IsValid()
        {
            // Beyond the base checks, a NaN base radius or NaN diameter interval makes the range
            // invalid.
            if (base.IsValid() == false) return false;
            if (double.IsNaN(Rb)) return false;
            if (D.IsNaN) return false;
            return true;
        }
    }

    public class TGearProfileRangeDefinitions : TRangeDefinitions<TGearProfileRangeDefinition>
    {

        public double Rb { get; protected set; }

        public TGearProfileRangeDefinitions(double ARb)
        {
            Rb = ARb;
        }
        protected override TGearProfileRangeDefinition MakeRange(MSXML2.IXMLDOMNode ARangeNode)
        {
            // Every range built here gets the same base radius, Rb, from this collection.
            return new TGearProfileRangeDefinition(ARangeNode, Rb);
        }

    }
}
