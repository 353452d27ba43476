/*
 * Holds the display format settings, an angle unit, a length unit and two decimal-place counts, as
 * lazily created properties, and re-raises each property's ValueChanged as its own weak event.
 * Each getter builds its property on first access with a caption index and a default value, then
 * subscribes a private forwarder that passes the changed property as sender with null args.
 * Because creation happens in the getter, a listener on UnitAngleChanged hears nothing until
 * something has read UnitAngle. Subscribers are kept in WeakEventHandler fields, and adding and
 * removing them is serialized by the Synchronized attribute.
 */
using System;
using System.Runtime.CompilerServices;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.XXXCommon
{
    public class FormatSettings : NotificationBase
    {
        private EnumProperty<AngleFormats> _UnitAngle;

        private EnumProperty<LengthUnits> _UnitLength;

        private IntegerProperty _DecimalPlacesEdit;

        private IntegerProperty _DecimalPlaces;

        /// <summary>
        /// Each weak handler starts as Empty instead of null; Add and Remove return a new handler
        /// that replaces the field.
        /// </summary>
        private WeakEventHandler<EventArgs> _DecimalPlacesEditChanged = WeakEventHandler<EventArgs>.Empty;

        private WeakEventHandler<EventArgs> _DecimalPlacesChanged = WeakEventHandler<EventArgs>.Empty;

        private WeakEventHandler<EventArgs> _UnitLengthChanged = WeakEventHandler<EventArgs>.Empty;

        private WeakEventHandler<EventArgs> _UnitAngleChanged = WeakEventHandler<EventArgs>.Empty;

        public EnumProperty<AngleFormats> UnitAngle
        {
            get
            {
                if (_UnitAngle == null)
                {
                    // Deg is set in the object initializer before ValueChanged is subscribed, so
                    // creating the property raises no UnitAngleChanged.
                    _UnitAngle = new EnumProperty<AngleFormats>(null, null, 800)
                    {
                        Value = AngleFormats.Deg
                    };
                    _UnitAngle.ValueChanged += OnUnitAngleChanged;
                }
                return _UnitAngle;
            }
        }

        public EnumProperty<LengthUnits> UnitLength
        {
            get
            {
                if (_UnitLength == null)
                {
                    // Same order as UnitAngle: Mm is applied before the forwarder is attached.
                    _UnitLength = new EnumProperty<LengthUnits>(null, null, 820)
                    {
                        Value = LengthUnits.Mm
                    };
                    _UnitLength.ValueChanged += OnUnitLengthChanged;
                }
                return _UnitLength;
            }
        }

        public IntegerProperty DecimalPlacesEdit
        {
            get
            {
                if (_DecimalPlacesEdit == null)
                {
                    // No initial value is given, so the count starts at the IntegerProperty
                    // default of 0.
                    _DecimalPlacesEdit = new IntegerProperty(null, null, 13102);
                    _DecimalPlacesEdit.ValueChanged += OnDecimalPlacesEditChanged;
                }
                return _DecimalPlacesEdit;
            }
        }

        public IntegerProperty DecimalPlaces
        {
            get
            {
                if (_DecimalPlaces == null)
                {
                    _DecimalPlaces = new IntegerProperty(null, null, 13101);
                    _DecimalPlaces.ValueChanged += OnDecimalPlacesChanged;
                }
                return _DecimalPlaces;
            }
        }

        public event EventHandler<EventArgs> UnitAngleChanged
        {
            // Synchronized locks on this instance, so concurrent add and remove calls cannot
            // overwrite each other's replacement of the handler field.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _UnitAngleChanged = _UnitAngleChanged.Add(value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _UnitAngleChanged = _UnitAngleChanged.Remove(value);
            }
        }

        public event EventHandler<EventArgs> UnitLengthChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _UnitLengthChanged = _UnitLengthChanged.Add(value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _UnitLengthChanged = _UnitLengthChanged.Remove(value);
            }
        }

        public event EventHandler<EventArgs> DecimalPlacesEditChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _DecimalPlacesEditChanged = _DecimalPlacesEditChanged.Add(value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _DecimalPlacesEditChanged = _DecimalPlacesEditChanged.Remove(value);
            }
        }

        public event EventHandler<EventArgs> DecimalPlacesChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _DecimalPlacesChanged = _DecimalPlacesChanged.Add(value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _DecimalPlacesChanged = _DecimalPlacesChanged.Remove(value);
            }
        }

        /// <summary>
        /// The field is read once into a local, so a concurrent replacement cannot change the
        /// handler between the check and the invoke.
        /// </summary>
        private void OnUnitAngleChanged(Property ASender)
        {
            WeakEventHandler<EventArgs> unitAngleChanged = _UnitAngleChanged;
            if (unitAngleChanged != null)
            {
                unitAngleChanged.Invoke(ASender, null);
            }
        }

        private void OnUnitLengthChanged(Property ASender)
        {
            WeakEventHandler<EventArgs> unitLengthChanged = _UnitLengthChanged;
            if (unitLengthChanged != null)
            {
                unitLengthChanged.Invoke(ASender, null);
            }
        }

        private void OnDecimalPlacesEditChanged(Property ASender)
        {
            WeakEventHandler<EventArgs> decimalPlacesEditChanged = _DecimalPlacesEditChanged;
            if (decimalPlacesEditChanged != null)
            {
                decimalPlacesEditChanged.Invoke(ASender, null);
            }
        }

        private void OnDecimalPlacesChanged(Property ASender)
        {
            WeakEventHandler<EventArgs> decimalPlacesChanged = _DecimalPlacesChanged;
            if (decimalPlacesChanged != null)
            {
                decimalPlacesChanged.Invoke(ASender, null);
            }
        }
    }
}
