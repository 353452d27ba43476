/*
 * Base for a contour piece given as a polynomial with three coefficients over an abscissa
 * interval. Subclasses set the interval and coefficients in their constructors and supply the
 * ordinate range, which is computed once on first use.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region Using Directives


    #endregion

    public abstract class TContourSegment
    {
        #region Fields
        private TInterval _AbscissaInterval;
        private TInterval _OrdinateInterval;
        #endregion

        #region Internal Fields
        protected TVector3D _Parameter;
        #endregion

        #region Protectede abstract Member
        protected abstract TInterval GetOrdinateInterval();
        #endregion

        #region Properties

        /// <summary>
        /// Access to abscissa interval
        /// </summary>
        public TInterval AbscissaInterval
        {
            get { return _AbscissaInterval; }
            protected set { _AbscissaInterval = value; }
        }

        /// <summary>
        /// Access to the OrdinateInterval, used to improve performance
        /// </summary>
        public TInterval OrdinateInterval
        {
            // Cached on first access and not reset by the setters, so the interval and
            // coefficients must be final before OrdinateInterval is read.
            get { return _OrdinateInterval ?? (_OrdinateInterval = GetOrdinateInterval()); }
        }

        /// <summary>
        /// parameter describing the polynom
        /// </summary>
        public TVector3D Parameter
        {
            get { return _Parameter; }
            protected set { _Parameter = value; }
        }
        #endregion



        #region public Methods      
        /// <summary>
        /// access to the contour
        /// </summary>
        public bool DoGetValue(double AReference, out double AResult)
        {
            // Outside the abscissa interval it returns false with NaN instead of extrapolating the
            // polynomial.
            if (AReference.IsInInterval(AbscissaInterval))
            {
                AResult = CommonMath.PolynomValue(AReference, _Parameter);
                return true;
            }
            AResult = double.NaN;
            return false;
        }

        #endregion

    }
}
