/*
 * Boolean property that reads and writes its value as yes/no text and raises change notifications
 * only when the value actually flips.
 */
using System;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.XXXCommon
{
    [Obsolete("altes System, nicht mehr verwenden")]
    public class BooleanProperty : NumericProperty
    {
        private bool _Value; //default value

        public static implicit operator bool(BooleanProperty AProperty)
        {
            return AProperty.Value;
        }

        public bool Value
        {
            get
            {
                return _Value;
            }
            set
            {
                // Assigning the current value does nothing, so NotifyPropertyChanged and then
                // OnValueChanged run only on a real change.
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
            // Matching ignores case and accepts yes/true and no/false; any other text returns
            // false without changing Value. A null AValue throws, because Equals is called on it.
            if ((AValue.Equals("yes", StringComparison.OrdinalIgnoreCase) || AValue.Equals("true", StringComparison.OrdinalIgnoreCase)))
            {
                Value = true;
                return true;
            }
            if ((AValue.Equals("no", StringComparison.OrdinalIgnoreCase) || AValue.Equals("false", StringComparison.OrdinalIgnoreCase)))
            {
                Value = false;
                return true;
            }
            return false;
        }

        public override string GetValue()
        {
            // Output is yes or no, never true or false, so the text from GetValue can be fed back
            // into SetValue.
            if (!Value)
            {
                return "no";
            }
            return "yes";
        }

        public override bool CopyValue(object ADestination)
        {
            // Destinations that are not a BooleanProperty are rejected before anything is copied;
            // the base then copies IsActive.
            BooleanProperty booleanProperty = ADestination as BooleanProperty;
            if (booleanProperty == null)
            {
                return false;
            }
            booleanProperty.Value = Value;
            return base.CopyValue(ADestination);
        }

        public BooleanProperty(IConverter AConverter, IFormatter AFormatter, int ACaptionIndex = -1, int ASymbolIndex = -1)
            : base(AConverter, AFormatter, ACaptionIndex, ASymbolIndex)
        {
        }
    }
}
