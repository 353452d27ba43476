/*
 * Implements an involute-profile tolerance chart read from an XML node. Its X values are held as
 * diameters, but zero point and range are exposed in the profile scale chosen by AccessMode,
 * converted through the base diameter. The constructor reads the regression base, stores the range
 * in profile scale and then sets up tolerances. Tolerance contours are built from the base
 * diameter and regression mode, and value lookups convert their reference back to diameter before
 * delegating.
 */
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public class TInvoluteProfileKChart : TKChart
    {
        #region Properties

        public double BaseDiameter { get; }
        public TProfileBase AccessMode { get; set; }

        public override TVector2D Zeropoint
        {
            // Only X is converted; because AccessMode is settable, a zero point written under one
            // mode reads back differently after the mode changes.
            get => new TVector2D(base.Zeropoint.X.ConvertDiameterToProfileScale(BaseDiameter, AccessMode), base.Zeropoint.Y);
            set => base.Zeropoint = new TVector2D(value.X.ConvertProfileScaleToDiameter(BaseDiameter, AccessMode), value.Y);
        }

        public TProfileBase RegressionMode { get; protected set; } = TProfileBase.WorkingLength;

        #endregion

        #region Constructors

        public TInvoluteProfileKChart(IXMLDOMNode AKChartNode,
                                      double ABaseDiameter,
                                      TProfileBase AAccessMode)
        : base(AKChartNode)
        {
            BaseDiameter = ABaseDiameter;
            AccessMode = AAccessMode;

            // A missing "base" attribute falls back to working length.
            RegressionMode = DOMDocumentExtension.GetAttributeValue(AKChartNode, "base", "working_length").ConvertToProfileBase();

            var range = DOMDatastore.Get_DiameterInterval(AKChartNode.GetNode("range"), TInterval.NaN);
            _AlignmentRange = new TInterval(range.Start.ConvertDiameterToProfileScale(ABaseDiameter, AAccessMode), range.End.ConvertDiameterToProfileScale(ABaseDiameter, AAccessMode));

            InitializeTolerances(AKChartNode);
        }

        #endregion

        #region Methods

        protected override TContour CreateToleranceContour()
        {
            return new TInvoluteProfileContour(BaseDiameter, RegressionMode);
        }

        protected override TVector2D ReadZeropoint(IXMLDOMNode AKChartNode)
        {
            var zeropoint = TVector2D.NaN;
            
            var zeropoint_node = AKChartNode.GetNode("zero_point");
            if (zeropoint_node is not null)
            {
                // A missing node or attribute leaves that coordinate NaN.
                zeropoint.X = zeropoint_node.GetAttributeValue("d", double.NaN);
                zeropoint.Y = zeropoint_node.GetAttributeValue("value", double.NaN);
            }
            
            return zeropoint;
        }

        public override double DoGetValue(double AReference, KChartLine AToleranceLine)
        {
            // Callers pass the reference in profile scale, so it is turned back into a diameter
            // before the base lookup.
            AReference = AReference.ConvertProfileScaleToDiameter(BaseDiameter, AccessMode);
            return base.DoGetValue(AReference, AToleranceLine);
        }
        #endregion
    }
}
