/*
 * Keeps an angle in radians on top of DoubleProperty and converts to and from other angle formats
 * through AngleFormat.Convert. Text is parsed and printed with the invariant culture and read as
 * radians.
 */
using System;
using System.Globalization;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.XXXCommon
{
    [Obsolete("altes System, nicht mehr verwenden")]
    public class AngleProperty : DoubleProperty
    {
        public static implicit operator double(AngleProperty AProperty)
        {
            return AProperty.Value;
        }

        public double Rad => Value;

        public double Deg => GetValue(AngleFormats.Deg);

        public void SetValue(AngleFormats AFormat, double AValue)
        {
            // Infinite or NaN input is ignored silently and the stored angle is kept; other input
            // is converted to radians before it is stored.
            if (!double.IsInfinity(AValue) && !double.IsNaN(AValue))
            {
                Value = AngleFormat.Convert(AValue, AFormat, AngleFormats.Rad);
            }
        }

        public double GetValue(AngleFormats AFormat)
        {
            return AngleFormat.Convert(Value, AngleFormats.Rad, AFormat);
        }

        public override bool SetValue(string AValue)
        {
            double result;
            // Text is taken as radians, so "1.5" means 1.5 rad; a parse failure returns false and
            // leaves Value untouched.
            if (double.TryParse(AValue, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                SetValue(AngleFormats.Rad, result);
                return true;
            }
            return false;
        }

        public override string GetValue()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }

        public override bool CopyValue(object ADestination)
        {
            // Only AngleProperty destinations are accepted; the base call copies Value again as a
            // DoubleProperty and then copies IsActive.
            AngleProperty angleProperty = ADestination as AngleProperty;
            if (angleProperty == null)
            {
                return false;
            }
            angleProperty.Value = Value;
            return base.CopyValue(ADestination);
        }

        public AngleProperty(IConverter AConverter, IFormatter AFormatter, int ACaptionIndex = -1, int ASymbolIndex = -1)
            : base(AConverter, AFormatter, ACaptionIndex, ASymbolIndex)
        {
        }
    }
}
