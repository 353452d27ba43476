/*
 * Wraps an involute profile contour so that lookups can be made on any profile scale. The contour
 * is built with the base diameter and the scale named in the shape's base attribute. Each lookup
 * first converts the caller's reference from AccessMode to a diameter.
 */
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public class TInvoluteProfileDesignShape : TDesignShape
    {
        #region Properties
        public double BaseDiameter { get; }
        public TProfileBase AccessMode { get; set; }
        public TProfileBase RegressionMode { get; protected set; } = TProfileBase.WorkingLength;

        #endregion
        #region Constructors

        public TInvoluteProfileDesignShape(IXMLDOMNode ADesignShapeNode,
                                           double ABaseDiameter,
                                           TProfileBase AAccessMode)
            : base(ADesignShapeNode)
        {
            BaseDiameter = ABaseDiameter;
            AccessMode = AAccessMode;
            
            // A missing base attribute means working_length; an unrecognized value throws from
            // ConvertToProfileBase.
            RegressionMode = ADesignShapeNode.GetNode("shape").GetAttributeValue("base", "working_length").ConvertToProfileBase();

            // The base constructor already built a contour before BaseDiameter and RegressionMode
            // were set, so it is built again here with the real values.
            InitializeContour(ADesignShapeNode);
        }
        #endregion

        public override double DoGetValue(double AReference)
        {
            AReference = AReference.ConvertProfileScaleToDiameter(BaseDiameter, AccessMode);
            return base.DoGetValue(AReference);
        }
        protected override TContour CreateContour()
        {
            return new TInvoluteProfileContour(BaseDiameter, RegressionMode);
        }
    }
}
