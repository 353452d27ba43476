namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region Using Directives


    #endregion

    /// <summary>
    /// Contains a straight line as segment of an contour
    /// </summary>
    public class TContourLineSegment : TContourSegment
    {
        #region construction
        /// <summary>
        /// The abscissa interval spans the x coordinates of both points. The line through them is
        /// stored as polynomial parameters that PolynomValue evaluates.
        /// </summary>
        public TContourLineSegment(TVector2D APoint1, TVector2D APoint2)
        {
            this.AbscissaInterval = new TInterval(APoint1[0], APoint2[0]);
            this.Parameter = CommonMath.CalculateLine(APoint1, APoint2);

        }
        #endregion

        #region TContourSegment Members

        /// <summary>
        /// Access to the OrdinateInterval
        /// </summary>
        protected override TInterval GetOrdinateInterval()
        {
            // For a straight line, the values at both interval ends bound every value between
            // them.
            return new TInterval(CommonMath.PolynomValue(this.AbscissaInterval.Start, Parameter), CommonMath.PolynomValue(this.AbscissaInterval.End, Parameter));
        }
        #endregion

    }
}
