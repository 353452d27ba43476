/*
 * Converts lengths among four units by way of millimetres and maps unit names to and from text. It
 * also provides an obsolete numeric property that holds a unitless double, raises change
 * notifications and round-trips through invariant-culture strings.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public static class LengthUnit
    {
        /// <summary>
        /// Matching is exact and case-sensitive, so "MM", " mm" or null all return ADefault.
        /// </summary>
        public static LengthUnits ConvertToLengthUnit(this string AValue, LengthUnits ADefault)
        {
            switch (AValue)
            {
                case "mm":
                    return LengthUnits.Mm;
                case "inch":
                    return LengthUnits.Inch;
                case "mil":
                    return LengthUnits.Mil;
                case "um":
                    return LengthUnits.Um;
                default:
                    return ADefault;
            }
        }
        /// <summary>
        /// Inverse of ConvertToLengthUnit for the four named units; any other enum value gives an
        /// empty string, which ConvertToLengthUnit would map back to its default.
        /// </summary>
        public static string ConvertToString(this LengthUnits AValue)
        {
            switch (AValue)
            {
                case LengthUnits.Mm:
                    return "mm";
                case LengthUnits.Inch:
                    return "inch";
                case LengthUnits.Mil:
                    return "mil";
                case LengthUnits.Um:
                    return "um";
                default:
                    return "";
            }
        }
        /// <summary>
        /// Scales to millimetres by AFrom, then from millimetres by ATo: 2 inch to mil is 2*25.4 =
        /// 50.8 mm, then 50.8*39.37007874 ≈ 2000 mil. A unit not listed in a switch leaves that
        /// step unscaled, as if it were millimetres.
        /// </summary>
        public static double Convert(double AValue, LengthUnits AFrom, LengthUnits ATo)
        {
            var LResult = AValue;
            switch (AFrom)
            {
                case LengthUnits.Mm:
                    LResult *= 1;
                    break;
                case LengthUnits.Inch:
                    LResult *= 25.4;
                    break;
                case LengthUnits.Mil:
                    LResult *= 0.0254;
                    break;
                case LengthUnits.Um:
                    LResult *= 0.001;
                    break;
            }
            switch (ATo)
            {
                case LengthUnits.Mm:
                    LResult *= 1;
                    break;
                case LengthUnits.Inch:
                    // The reciprocal of 25.4, rounded to eleven decimal places.
                    LResult *= 0.03937007874;
                    break;
                case LengthUnits.Mil:
                    LResult *= 39.37007874;
                    break;
                case LengthUnits.Um:
                    LResult *= 1000;
                    break;
            }
            return LResult;
        }
    }
    [System.Obsolete("altes System, nicht mehr verwenden")]
    public class LengthProperty : XXXCommon.NumericProperty
    {
        protected double _Value;
        public static implicit operator double(LengthProperty AProperty)
        {
            return AProperty.Value;
        }
        public double Value
        {
            get => _Value;
            set
            {
                // Only a changed value raises notifications, so assigning the current value again
                // is silent.
                if (_Value != value)
                {
                    _Value = value ;
                    NotifyPropertyChanged("Value");
                    OnValueChanged();
                }
            }
        }
        /// <summary>
        /// Float style with the invariant culture accepts "1.5" and "1e-3" but rejects "1,5"; on
        /// failure Value is left unchanged.
        /// </summary>
        public override bool SetValue(string AValue)
        {
            double LValue;
            if (System.Double.TryParse(AValue, System.Globalization.NumberStyles.Float , System.Globalization.CultureInfo.InvariantCulture, out LValue))
            {
                Value = LValue;
                return true;
            }
            return false;
        }
        public override string GetValue()
        {
            return this.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false without copying when the destination is not a LengthProperty; otherwise
        /// the value goes through the setter, so the destination notifies, and the base class
        /// decides the result.
        /// </summary>
        public override bool CopyValue(object ADestination)
        {
            var LDest = ADestination as LengthProperty;
            if (LDest == null) return false;
            LDest.Value = Value;

            return base.CopyValue(ADestination);
        }

        public LengthProperty(XXXCommon.IConverter AConverter, XXXCommon.IFormatter AFormatter, int ACaptionIndex = -1, int ASymbolIndex = -1) : base(AConverter, AFormatter, ACaptionIndex, ASymbolIndex)
        {
        }
    }
}
