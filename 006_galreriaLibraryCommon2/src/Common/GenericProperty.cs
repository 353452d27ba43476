/*
 * Typed value holder on the Property base that raises change notifications when Value is replaced
 * and converts implicitly to that value, giving null for a null holder.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    [Obsolete("altes System, nicht mehr verwenden")]
    public class GenericProperty<T> : Zenlelio.DortaRa.InvoluteNX.Common.Property
    where T : class
    {
        protected T _Value;
        public static implicit operator T(GenericProperty<T> AProperty)
        {
            if (AProperty == null)
            {
                return null;
            }
            return AProperty.Value;
        }
        public T Value
        {
            get
            {
                return _Value;
            }
            set
            {
                // T is only constrained to class, so != compares references: assigning an equal
                // but distinct object still notifies.
                if (_Value != value)
                {
                    _Value = value;
                    NotifyPropertyChanged("Value");
                    OnValueChanged();
                }
            }
        }
    }
}
