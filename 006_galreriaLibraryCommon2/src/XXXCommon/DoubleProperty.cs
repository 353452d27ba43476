/*
 * Double-valued property that parses and prints invariant-culture text and ignores changes of 1e-9
 * or less.
 */
using System;
using Zenlelio.DortaRa.InvoluteNX.Common;
using System.Globalization;

namespace Zenlelio.DortaRa.InvoluteNX.XXXCommon
{
    [Obsolete("altes System, nicht mehr verwenden")]
    public class DoubleProperty : NumericProperty
    {
        #region private members

        /// <summary>
        /// Writing this field directly skips the change notifications that the Value setter raises.
        /// </summary>
        protected double _Value;

        #endregion

        #region public members

        public static implicit operator double(DoubleProperty AProperty)
        {
            return AProperty.Value;
        }

        /// <summary>
        /// Holt bzw. setzt den Wert des Property.
        /// </summary>
        public double Value
        {
            get
            {
                return _Value;
            }
            set
            {
                if (_Value != value)
                {
                    // Changes no larger than 1e-9 are dropped and not stored, so setting 1.0 and
                    // then 1.0000000005 keeps 1.0 and raises nothing. NaN is never stored this way
                    // either, because its difference is NaN and the comparison is false.
                    if (Math.Abs(value - _Value) > 1e-9)
                    {
                        _Value = value;
                        NotifyPropertyChanged("Value");
                        OnValueChanged();
                    }
                }
            }
        }

        public override bool SetValue(string AValue)
        {
            double result;
            // The Float style with the invariant culture accepts "1.5" and "1e-3" but rejects
            // "1,5"; a failure leaves Value unchanged.
            if (double.TryParse(AValue, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                Value = result;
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
            // Destinations that are not a DoubleProperty, AngleProperty included as one, return
            // false; the base then copies IsActive.
            DoubleProperty doubleProperty = ADestination as DoubleProperty;
            if (doubleProperty == null)
            {
                return false;
            }
            doubleProperty.Value = Value;
            return base.CopyValue(ADestination);
        }
        #endregion

        public DoubleProperty(IConverter AConverter, IFormatter AFormatte, int ACaptionIndex = -1, int ASymbolIndex = -1)
            : base(AConverter, AFormatte, ACaptionIndex, ASymbolIndex)
        {
        }


    }
}
