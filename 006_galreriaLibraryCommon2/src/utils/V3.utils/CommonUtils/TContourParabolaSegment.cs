namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region Using Directives


    #endregion

    /// <summary>
    /// Contains a parabola as segment of an contour
    /// </summary>
    public class TContourParabolaSegment : TContourSegment
    {
        #region construction
        public TContourParabolaSegment(TVector2D APoint1, TVector2D APoint2, TVector2D APoint3)
        {
            this.AbscissaInterval = new TInterval(APoint1[0], APoint2[0]);
            this.AbscissaInterval.Expand(APoint3[0]);
            this.Parameter = CommonMath.CalculateParabel(APoint1, APoint2, APoint3);
        }

        public TContourParabolaSegment(TVector2D APoint1, TVector2D APoint2, double ACrowning)
        {
            this.AbscissaInterval = new TInterval(APoint1[0], APoint2[0]);
            this.Parameter = CommonMath.CalculateParabel(APoint1, APoint2, ACrowning);
        }

        #endregion

        #region TContourSegment Members

        /// <summary>
        /// Access to the OrdinateInterval
        /// </summary>
        protected override TInterval GetOrdinateInterval()
        {
            return new TInterval(CommonMath.PolynomValue(this.AbscissaInterval.Start, Parameter), CommonMath.PolynomValue(this.AbscissaInterval.End, Parameter));
        }
        #endregion

    }
}
