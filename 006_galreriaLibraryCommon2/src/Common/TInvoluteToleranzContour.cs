/*
 * Two tolerance contours that differ only in how points and queries are read. The profile contour
 * reads points by diameter and converts the diameter to the profile scale given by a base diameter
 * and a regression mode. The lead contour reads points by height z and uses them unchanged.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region Using Directives

    using MSXML2;
    using System.Collections.Generic;

    #endregion

    #region TInvoluteProfileContour
    /// <summary>
    /// Anstieg wird als Anstieg zum Diameter angegeben.
    /// Die ordinate ist entweder der Fw- oder der Alpha-Wert
    /// </summary>
    public class TInvoluteProfileContour : TContour
    {
        #region private fields
        private TProfileBase _RegressionMode;
        private double _BaseDiameter;

        #endregion

        #region Properties
        public TProfileBase RegressionMode
        {
            get { return _RegressionMode; }
            protected set { _RegressionMode = value; }
        }

        public double BaseDiameter
        {
            get { return _BaseDiameter; }
            protected set { _BaseDiameter = value; }
        }

        #endregion

        #region construction
        public TInvoluteProfileContour(double ABaseDiameter, TProfileBase ARegressionMode)
        {
            this.BaseDiameter = ABaseDiameter;
            this.RegressionMode = ARegressionMode;
        }

        /// <summary>
        /// Defaults to a NaN base diameter with Diameter mode.
        /// </summary>
        public TInvoluteProfileContour()
            : this(double.NaN, TProfileBase.Diameter)
        { }

        #endregion

        #region TContour Members
        protected override IList<TVector2D> DoGetPoints(IXMLDOMNode ASegmentNode)
        {
            var tmpPoints = DoGetPoints(ASegmentNode, "d");
            List<TVector2D> Result = new List<TVector2D>();
            foreach (var itm in tmpPoints)
            {
                // Points with zero or negative diameter are dropped before conversion.
                if (itm.X > 0)
                    Result.Add(new TVector2D(itm.X.ConvertDiameterToProfileScale(BaseDiameter, RegressionMode), itm.Y));
            }
            return Result;
        }

        public override double DoGetValue(double AReference)
        {
            // Queries are converted the same way as the stored points, so both are compared on the
            // same scale; a query must therefore be given as a diameter.
            AReference = AReference.ConvertDiameterToProfileScale(BaseDiameter, RegressionMode);
            return base.DoGetValue(AReference);
        }

        #endregion

    }
    #endregion

    #region TLeadContour
    /// <summary>
    /// KChart - Flankenlinienabweichung - für absolute Messandwendungen 
    /// </summary>
    public class TLeadContour : TContour
    {
        #region TKChart Toleranz
        protected override IList<TVector2D> DoGetPoints(IXMLDOMNode ASegmentNode)
        {
            // Points are read by their z attribute and used without conversion.
            return DoGetPoints(ASegmentNode, "z");
        }
        #endregion

    }

    #endregion

}
