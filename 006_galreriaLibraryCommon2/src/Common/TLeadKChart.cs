/*
 * Lead K-chart that uses a lead contour for its tolerance. It reads its alignment range from the
 * range child and its zero point from the z and value attributes of zero_point.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region Using Directives


    #endregion

    public class TLeadKChart : TKChart
    {
        #region construction
        public TLeadKChart(MSXML2.IXMLDOMNode AKChartNode)
            : base(AKChartNode)
        {
            this._AlignmentRange = AKChartNode.GetNode("range").Get_HeightInterval(null);
        }
        #endregion

        #region TKChart Members

        protected override TContour CreateToleranceContour()
        {
            return new TLeadContour();
        }

        protected override TVector2D ReadZeropoint(MSXML2.IXMLDOMNode AKChartNode)
        {
            // Stays NaN when there is no zero_point node; a missing attribute gives NaN in that
            // coordinate alone.
            var res = TVector2D.NaN;
            var kchartNode = AKChartNode.GetNode("zero_point");
            if (kchartNode != null)
            {
                res.X = kchartNode.GetAttributeValue("z", double.NaN);
                res.Y = kchartNode.GetAttributeValue("value", double.NaN);
            }
            return res;
        }
        #endregion

    }
}
