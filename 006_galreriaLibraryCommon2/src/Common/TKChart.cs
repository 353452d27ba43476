/*
 * Models a K-chart: lower and upper tolerance contours read from the chart node, an alignment mode
 * and a zero point. These are used to place measured points against the tolerance band.
 * CalculateShift picks the vertical offset that the alignment mode asks for. CalculateOverrun and
 * GetSignedOverrun then measure how far points lie outside the band after adding that shift to
 * both lines. The constructor reads the tolerances, the alignment and the zero point in that order
 * through overridable members, which run before a derived constructor body.
 */
using System;
using System.Linq;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    ///     K-Tafel im NX-Format
    /// </summary>
    public abstract class TKChart
    {
        #region Fields
        
        private TVector2D _Zeropoint;
        
        protected TContour _LowerTolerance;
        protected TContour _UpperTolerance;
        
        /// <summary>
        /// When this range reports IsNaN, CalculateShift uses every point; otherwise it uses only
        /// points whose X lies inside the range.
        /// </summary>
        protected TInterval _AlignmentRange;

        #endregion

        #region Properties
        
        public TKChartAlignment Alignment { get; protected set; }
        
        public virtual TVector2D Zeropoint
        {
            get => _Zeropoint;
            set => _Zeropoint = value;
        }

        public TContour LowerTolerance
        {
            get { return _LowerTolerance; }
            protected set { _LowerTolerance = value; }
        }

        public TContour UpperTolerance
        {
            get { return _UpperTolerance; }
            protected set { _UpperTolerance = value; }
        }
        #endregion
        #region Constructors
        
        protected TKChart(IXMLDOMNode AKChartNode)
        {
            InitializeTolerances(AKChartNode);

            Alignment = ReadAlignment(AKChartNode);
            _Zeropoint = ReadZeropoint(AKChartNode);
        }

        #endregion
        #region Methods
        protected abstract TContour CreateToleranceContour();

        protected abstract TVector2D ReadZeropoint(IXMLDOMNode AKChartNode);

        protected void InitializeTolerances(IXMLDOMNode AKChartNode)
        {
            _LowerTolerance = CreateToleranceContour();
            _UpperTolerance = CreateToleranceContour();

            LowerTolerance.Read(AKChartNode.GetNode("shape[@type='lower_tolerance']"));
            UpperTolerance.Read(AKChartNode.GetNode("shape[@type='upper_tolerance']"));
        }

        protected virtual TKChartAlignment ReadAlignment(IXMLDOMNode AKChartNode)
            => AKChartNode.GetAttributeValue("alignment", "").TryConvertToKChartAlignment(TKChartAlignment.UpperTolerance);

        public virtual double DoGetValue(double AReference, KChartLine AToleranceLine)
        {
            switch (AToleranceLine)
            {
                case KChartLine.LowerTolerance:
                {
                    return _LowerTolerance.DoGetValue(AReference); 
                }
                case KChartLine.UpperTolerance:
                {
                    return _UpperTolerance.DoGetValue(AReference); 
                }
                default:
                    throw new IndexOutOfRangeException($"{{EB8BAAA0-2168-4ED8-BB29-F29F1DF7A845}}{AToleranceLine.ToString()}");
            }
        }

        public double CalculateShift(TVector2D[] APoints, TVector3D AMainRegression)
        {
            var points = _AlignmentRange.IsNaN? APoints : APoints.Where(point => point.X.IsInInterval(_AlignmentRange));
            
            switch (Alignment)
            {
                case TKChartAlignment.Baseline:
                    return double.NaN;
                
                case TKChartAlignment.ZeroReferenceline:
                    return 0.0;
                
                case TKChartAlignment.LowerTolerance:
                {
                    var shift = double.PositiveInfinity;
                    // A NaN lower value is given to NaNTo with negative infinity, so points
                    // outside the line's range add +infinity and never set the minimum. For
                    // example, points (1, 5) and (2, 3) over lower values 4 and 1 give gaps 1 and
                    // 2, so the shift is 1.
                    foreach (var point in points)
                        shift = Math.Min(shift, point.Y - CommonMath.NaNTo(DoGetValue(point.X, KChartLine.LowerTolerance), double.NegativeInfinity));
                    
                    return shift;
                }
                
                case TKChartAlignment.UpperTolerance:
                {
                    var shift = double.PositiveInfinity;
                    // Takes the smallest gap of upper minus Y and negates it, which equals the
                    // largest Y minus upper. Upper 10 with Y values 7 and 9 gives gaps 3 and 1, so
                    // the shift is −1; a point above the line gives a positive shift.
                    foreach (var point in points)
                        shift = Math.Min(shift, CommonMath.NaNTo(DoGetValue(point.X, KChartLine.UpperTolerance), double.PositiveInfinity) - point.Y);
                    
                    return -shift;
                }
                
                case TKChartAlignment.RegressionZeropoint:
                {
                    var zeropoint = Zeropoint;
                    
                    // Evaluates AMainRegression as a polynomial at the zero point's X and
                    // subtracts the zero point's Y.
                    return CommonMath.PolynomValue(zeropoint.X, AMainRegression) - zeropoint.Y;
                }
                
                case TKChartAlignment.Deviation_Zeropoint:
                {
                    var deviation = double.PositiveInfinity;
                    var deviation_y = double.NaN;
                    var zeropoint = Zeropoint;
                    
                    // Takes the Y of the point whose X is nearest the zero point. The strict >
                    // keeps the first of equally near points, and with no points the result stays
                    // NaN.
                    foreach (var point in points)
                    {
                        var value = Math.Abs(point.X - zeropoint.X);
                        if (deviation > value)
                        {
                            deviation = value;
                            deviation_y = point.Y;
                        }
                    }
                    
                    return deviation_y - zeropoint.Y;
                }
                
                default:
                    throw new IndexOutOfRangeException($"{{192420A9-0B34-40D0-B064-5B82FCA74FD1}}{Alignment.ToString()}");
            }
        }

        public double CalculateOverrun(TVector2D[] APoints, double AShift)
        {
            // Calculate the maximal overrun of points from the tolerance line.
            // If all values are within the tolerance, the returned value is 0.0
            
            var maximal_overrun = 0.0;
            foreach (var point in APoints)
            {
                // Upper side
                var upper_value = DoGetValue(point.X, KChartLine.UpperTolerance) + AShift;
                // NaN plus AShift stays NaN, so a side with no tolerance value at this X is
                // skipped; a NaN shift skips both sides.
                if (!double.IsNaN(upper_value))
                {
                    var overrun = point.Y - upper_value;
                    if (overrun > maximal_overrun)
                        maximal_overrun = overrun;
                }
                
                // Lower side
                var lower_value = DoGetValue(point.X, KChartLine.LowerTolerance) + AShift;
                if (!double.IsNaN(lower_value))
                {
                    // Points below the shifted lower line give a positive overrun. For example,
                    // lower −5, shift 1 and Y −6 give 2.
                    var overrun = -(point.Y - lower_value);
                    if (overrun > maximal_overrun)
                        maximal_overrun = overrun;
                }
            }
            
            return maximal_overrun;
        }

        public double GetSignedOverrun(double ALineParameter, double ADeviation, double AShift)
        {
            var upper_value = DoGetValue(ALineParameter, KChartLine.UpperTolerance) + AShift;
            var lower_value = DoGetValue(ALineParameter, KChartLine.LowerTolerance) + AShift;

            upper_value = Math.Max(ADeviation - upper_value, 0.0);
            lower_value = Math.Min(ADeviation - lower_value, 0.0);
            
            if (upper_value == 0.0)
                return lower_value;
            if (lower_value == 0.0)
                return upper_value;
            
            // Reached when the point lies above the upper and below the lower line at once. A NaN
            // line value makes its part NaN through Math.Max or Math.Min, and NaN is never 0.0, so
            // any NaN line yields NaN overall.
            return double.NaN;
        }
        #endregion
    }
}
