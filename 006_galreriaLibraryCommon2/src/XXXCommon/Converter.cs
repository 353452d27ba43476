/*
 * Two unit converters, one for angles and one for lengths, map a double between a fixed source
 * unit and a destination unit. The destination can follow a FormatSettings unit property:
 * ApplyFormatSettings stores that property and raises Update, and OnUnitChanged copies the
 * property's current value into the destination. Nothing here subscribes OnUnitChanged, so the
 * destination changes only when that method is called. Convert maps from source to destination,
 * ConvertBack the other way, and any input that is not a double gives null.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.XXXCommon
{
    public class AngleConverter : NotificationBase, IConverter
    {
        private EnumProperty<AngleFormats> _AngleFormat;

        private AngleFormats _From;

        private AngleFormats _To;

        public event EventHandler Update;

        public bool IsLinearConversion => true;

        public int SourceType => (int)_From;

        public int DestinationType => (int)_To;

        /// <summary>
        /// Only the property is stored here; _To keeps its old unit until OnUnitChanged runs, so
        /// Update listeners still see the old destination.
        /// </summary>
        public void ApplyFormatSettings(FormatSettings AFormatSettings)
        {
            _AngleFormat = AFormatSettings.UnitAngle;
            // Copying the event to a local before the null check keeps the check and the call on
            // the same handler; the event args are passed as null.
            EventHandler update = Update;
            if (update != null)
            {
                update(this, null);
            }
        }

        public void OnUnitChanged(object ASender, EventArgs AArguments)
        {
            // Without applied format settings, only Update is raised and the destination unit
            // stays the same.
            if (_AngleFormat != null)
            {
                _To = _AngleFormat.Value;
                NotifyPropertyChanged("DestinationType");
            }
            EventHandler update = Update;
            if (update != null)
            {
                update(this, null);
            }
        }

        public object Convert(object AValue)
        {
            // A boxed int or any other non-double type yields null; with the default constructor,
            // Convert(1.0) turns one radian into degrees.
            if (AValue != null && AValue is double)
            {
                return AngleFormat.Convert((double)AValue, _From, _To);
            }
            return null;
        }

        public object ConvertBack(object AValue)
        {
            if (AValue != null && AValue is double)
            {
                return AngleFormat.Convert((double)AValue, _To, _From);
            }
            return null;
        }

        /// <summary>
        /// The defaults convert stored radians into degrees for display.
        /// </summary>
        public AngleConverter()
        {
            _From = AngleFormats.Rad;
            _To = AngleFormats.Deg;
        }

        public AngleConverter(AngleFormats AFrom, AngleFormats ATo)
        {
            _From = AFrom;
            _To = ATo;
        }
    }

    /// <summary>
    /// Mirrors AngleConverter with LengthUnits and LengthUnit.Convert, with the same order of
    /// storing, updating and raising events.
    /// </summary>
    public class LengthConverter : NotificationBase, IConverter
    {
        private EnumProperty<LengthUnits> _LengthUnit;

        private LengthUnits _From;

        private LengthUnits _To;

        public event EventHandler Update;

        public bool IsLinearConversion => true;

        public int SourceType => (int)_From;

        public int DestinationType => (int)_To;

        public void ApplyFormatSettings(FormatSettings AFormatSettings)
        {
            _LengthUnit = AFormatSettings.UnitLength;
            EventHandler update = Update;
            if (update != null)
            {
                update(this, null);
            }
        }

        public void OnUnitChanged(object ASender, EventArgs AArguments)
        {
            if (_LengthUnit != null)
            {
                _To = _LengthUnit.Value;
                NotifyPropertyChanged("DestinationType");
            }
            EventHandler update = Update;
            if (update != null)
            {
                update(this, null);
            }
        }

        public object Convert(object AValue)
        {
            if (AValue != null && AValue is double)
            {
                return LengthUnit.Convert((double)AValue, _From, _To);
            }
            return null;
        }

        public object ConvertBack(object AValue)
        {
            if (AValue != null && AValue is double)
            {
                return LengthUnit.Convert((double)AValue, _To, _From);
            }
            return null;
        }

        /// <summary>
        /// Millimetres on both sides make this an identity conversion until a destination unit is
        /// applied.
        /// </summary>
        public LengthConverter()
        {
            _From = LengthUnits.Mm;
            _To = LengthUnits.Mm;
        }

        public LengthConverter(LengthUnits AFrom, LengthUnits ATo)
        {
            _From = AFrom;
            _To = ATo;
        }
    }
}
