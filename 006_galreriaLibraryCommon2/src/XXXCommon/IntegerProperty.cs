/*
 * Integer-valued property that parses invariant-culture text and raises change notifications only
 * when the value actually changes.
 */
using System;
using Zenlelio.DortaRa.InvoluteNX.Common;
using System.Globalization;

namespace Zenlelio.DortaRa.InvoluteNX.XXXCommon
{
    [Obsolete("altes System, nicht mehr verwenden")]
    public class IntegerProperty : NumericProperty
    {
        private int _Value; //default value

        public static implicit operator int(IntegerProperty AProperty)
        {
            return AProperty.Value;
        }

        public int Value
        {
            get
            {
                return _Value;
            }
            set
            {
                // Equal assignments are ignored; otherwise NotifyPropertyChanged runs before
                // OnValueChanged.
                if (_Value != value)
                {
                    _Value = value;
                    NotifyPropertyChanged("Value");
                    OnValueChanged();
                }
            }
        }

        public override bool SetValue(string AValue)
        {
            int result;
            // The Integer style allows surrounding white space and a leading sign, so " -5 "
            // parses, while "5.0", "1,000" and values outside Int32 fail and leave Value
            // unchanged.
            if (int.TryParse(AValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                Value = result;
                return true;
            }
            return false;
        }

        public override string GetValue()
        {
            // Formatting uses the current culture, while SetValue parses with the invariant
            // culture.
            return Value.ToString();
        }

        public override bool CopyValue(object ADestination)
        {
            // Destinations that are not an IntegerProperty are rejected; the base copies IsActive.
            IntegerProperty integerProperty = ADestination as IntegerProperty;
            if (integerProperty == null)
            {
                return false;
            }
            integerProperty.Value = Value;
            return base.CopyValue(ADestination);
        }

        public IntegerProperty(IConverter AConverter, IFormatter AFormatter, int ACaptionIndex = -1, int ASymbolIndex = -1)
            : base(AConverter, AFormatter, ACaptionIndex, ASymbolIndex)
        {
        }
    }
}
