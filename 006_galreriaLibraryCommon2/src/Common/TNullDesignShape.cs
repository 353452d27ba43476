/*
 * Design shape without a contour and without a base node, whose value is 0 for every reference.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region Using Directives


    #endregion

    public class TNullDesignShape : TDesignShape
    {
        #region construction
        public TNullDesignShape()
            : base(null)
        { }
        #endregion

        #region TDesignShape Members
        protected override TContour CreateContour()
        {
            return null;
        }

        public override double DoGetValue(double AReference)
        {
            return 0;
        }

        #endregion
    }
}
