/*
 * Represents a contour section as a quadratic fitted through three points, or through two points
 * and a crowning. It computes its value range exactly by including the vertex when the vertex lies
 * inside the section.
 */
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
            // The abscissa range spans all three points, so the third point may lie outside the
            // first two.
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
            double start = this.AbscissaInterval.Start;
            double end = this.AbscissaInterval.End;
            double valueStart = CommonMath.PolynomValue(start, Parameter);
            double valueEnd = CommonMath.PolynomValue(end, Parameter);
            TInterval result = new TInterval(valueStart, valueEnd);
            double middle = 0.5 * (start + end);
            double valueMiddle = CommonMath.PolynomValue(middle, Parameter);
            // Second difference of the values. Zero means a straight line, whose range is set by
            // the endpoints alone.
            double curvature = valueStart - 2.0 * valueMiddle + valueEnd;
            if (curvature != 0.0)
            {
                // Vertex from the three samples. For example, y=x² on [-1,3] gives values 1, 1 and
                // 9, curvature 8 and vertex 1-0.25·4·8/8=0. That lies strictly inside, so the
                // range grows to include 0.
                double vertex = middle - 0.25 * (end - start) * (valueEnd - valueStart) / curvature;
                if ((vertex - start) * (vertex - end) < 0.0)
                {
                    result.Expand(CommonMath.PolynomValue(vertex, Parameter));
                }
            }
            return result;
        }
        #endregion

    }
}
