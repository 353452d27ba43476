/*
 * A design shape whose contour is a TLeadContour, created without extra parameters by the base
 * constructor.
 */
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public class TLeadDesignShape : TDesignShape
    {
        public TLeadDesignShape(IXMLDOMNode ADesignShapeNode)
            : base(ADesignShapeNode)
        {
        }

        protected override TContour CreateContour()
            => new TLeadContour();
    }
}
