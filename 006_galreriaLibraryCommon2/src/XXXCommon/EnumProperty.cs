/*
 * Generic enum-valued property. SetValue returns false for any text and GetValue returns an empty
 * string, so the value moves only through the typed Value, the implicit conversion and CopyValue.
 * RestrictedValues is stored as given and is not used by the other members here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.XXXCommon
{
    [Obsolete("altes System, nicht mehr verwenden")]
    public class EnumProperty<Enumeration> : BaseEnumProperty where Enumeration : struct, IConvertible
    {
        private Enumeration _Value;

        public static implicit operator Enumeration(EnumProperty<Enumeration> AProperty)
        {
            return AProperty.Value;
        }

        /// <summary>
        /// Returns the same members as the base, but as a typed Enumeration array.
        /// </summary>
        public override Array Values => Enum.GetValues(base.EnumType).OfType<Enumeration>().ToArray();

        //
        // Zusammenfassung:
        //   Es gibt die Möglichkeit, einzugrenzen, welche der Werte wählbar sind. Wird hier
        //   nichts angegben, so ist die gesamte enum Typen auswählbar.
        public IEnumerable<Enumeration> RestrictedValues { get; set; }

        public Enumeration Value
        {
            get
            {
                return _Value;
            }
            set
            {
                // Values are compared by their ToString text, since the generic type has no
                // equality constraint; matching text raises no notification.
                if (_Value.ToString() != value.ToString())
                {
                    _Value = value;
                    NotifyPropertyChanged("Value");
                    OnValueChanged();
                }
            }
        }

        /// <summary>
        /// Any text returns false and leaves Value unchanged.
        /// </summary>
        public override bool SetValue(string AValue)
        {
            return false;
        }

        public override string GetValue()
        {
            return string.Empty;
        }

        public override bool CopyValue(object ADestination)
        {
            // Only an EnumProperty of the same Enumeration type is accepted.
            EnumProperty<Enumeration> enumProperty = ADestination as EnumProperty<Enumeration>;
            if (enumProperty == null)
            {
                return false;
            }
            enumProperty.Value = Value;
            return base.CopyValue(ADestination);
        }

        public EnumProperty(IConverter AConverter, IFormatter AFormatter, int ACaptionIndex = -1, int ASymbolIndex = -1)
            : base(AConverter, AFormatter, typeof(Enumeration), ACaptionIndex, ASymbolIndex)
        {
            // The base constructor already received this type, so this line assigns the same value
            // again.
            base.EnumType = typeof(Enumeration);
        }
    }
}
