/*
 * Holds a contour that a derived class builds from the node's shape child, and answers value
 * lookups through it. The ordinate range over all segments is computed lazily and then cached. The
 * constructor calls the abstract CreateContour, so a derived override runs before the derived
 * constructor body has set any of its own fields.
 */
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public abstract class TDesignShape
    {
        #region Properties

        public TContour Contour { get; protected set; }
        
        private TInterval _OrdinateInterval;
        public TInterval OrdinateInterval
        {
            // Computed on the first read only; later changes to the contour do not refresh it.
            get { return _OrdinateInterval ??= GetOrdinateInterval(); }
        }

        #endregion

        #region Constructors

        protected TDesignShape(IXMLDOMNode ADesignShapeNode)
            => InitializeContour(ADesignShapeNode);

        #endregion

        #region Methods

        protected abstract TContour CreateContour();

        protected void InitializeContour(IXMLDOMNode ADesignShapeNode)
        {
            Contour = CreateContour();
            Contour?.Read(ADesignShapeNode.GetNode("shape"));
        }

        protected virtual TInterval GetOrdinateInterval()
        {
            var interval = new TInterval();
            foreach (var segment in Contour.Segments)
            {
                interval.Expand(segment.OrdinateInterval);
            }
            
            return interval;
        }
        
        public virtual double DoGetValue(double AReference)
            => Contour.DoGetValue(AReference);
        
        #endregion
    }
}
