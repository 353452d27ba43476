/*
 * Converts profile reference scales between enum, text and numeric form. Text parsing trims and
 * lowercases the input before matching, and ConvertToString writes the same constants the parsers
 * read. The numeric pair turns a value on one scale (radius, diameter, angular position or working
 * length) into a diameter and back, using the base diameter for the two involute scales. None is
 * rejected in both directions.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public static class ProfileBaseExtension
    {
        /// <summary>
        /// None is written by ConvertToString, but neither parser maps it back: "none" throws in
        /// ConvertToProfileBase and yields the default in TryConvertToProfileBase.
        /// </summary>
        public const string None = "none";
        public const string Radius = "radius";
        public const string Diameter = "diameter";
        public const string AngularPosition = "angular_position";
        public const string WorkingLength = "working_length";

        public static string ConvertToString(this TProfileBase AProfileBase)
        {
            switch (AProfileBase)
            {
                case TProfileBase.None:
                    return None;

                case TProfileBase.Radius:
                    return Radius;

                case TProfileBase.Diameter:
                    return Diameter;

                case TProfileBase.AngularPosition:
                    return AngularPosition;

                case TProfileBase.WorkingLength:
                    return WorkingLength;
                
                default:
                    throw new IndexOutOfRangeException($"{{433FF1E9-69C8-46F4-8B16-158C8B39C773}}{AProfileBase.ToString()}");
            }
        }

        public static TProfileBase ConvertToProfileBase(this string AString)
        {
            // Trim and lowercase make " Diameter " match "diameter". A null AString throws
            // NullReferenceException here, before the switch is reached.
            switch (AString.Trim().ToLower())
            {
                case Radius:
                    return TProfileBase.Radius;

                case Diameter:
                    return TProfileBase.Diameter;

                case AngularPosition:
                    return TProfileBase.AngularPosition;

                case WorkingLength:
                    return TProfileBase.WorkingLength;
                
                default:
                    throw new IndexOutOfRangeException($"{{C48F4D39-5C79-48C6-8E6B-8348E95FADDE}}{AString}");
            }
        }

        /// <summary>
        /// With the default argument, unknown text is read as WorkingLength, the same scale
        /// TInvoluteProfileDesignShape assumes when the base attribute is missing.
        /// </summary>
        public static TProfileBase TryConvertToProfileBase(this string AString, TProfileBase ADefault = TProfileBase.WorkingLength)
        {
            switch (AString.Trim().ToLower())
            {
                case Radius:
                    return TProfileBase.Radius;

                case Diameter:
                    return TProfileBase.Diameter;

                case AngularPosition:
                    return TProfileBase.AngularPosition;

                case WorkingLength:
                    return TProfileBase.WorkingLength;
                
                default:
                    return ADefault;
            }
        }


        /// <summary>
        /// AValue is read on the AProfileScaleType scale and returned as a diameter. ABaseDiameter
        /// matters only for the angular-position and working-length cases.
        /// </summary>
        public static double ConvertProfileScaleToDiameter(this double AValue, double ABaseDiameter, TProfileBase AProfileScaleType)
        {
            switch(AProfileScaleType)
            {
                // None carries no scale, so it is rejected just like an undefined value.
                case TProfileBase.None:
                    throw new IndexOutOfRangeException($"{{4C92ADA6-736F-48F4-B0A9-07B0508A2446}}{AProfileScaleType.ToString()}");

                case TProfileBase.Radius:
                    // A radius of 25 becomes a diameter of 50.
                    return AValue * 2.0;

                case TProfileBase.Diameter:
                    return AValue;

                case TProfileBase.AngularPosition:
                    return AValue.TanalfaToDiameter(ABaseDiameter);

                case TProfileBase.WorkingLength:
                    return AValue.RhoToDiameter(ABaseDiameter);

                default:
                    throw new IndexOutOfRangeException($"{{8FCA4F71-B2F0-406E-9CFD-0D76DB55546C}}{AProfileScaleType.ToString()}");
            }
        }

        /// <summary>
        /// Works in the reverse direction of ConvertProfileScaleToDiameter, case by case. A
        /// diameter of 50 gives a radius of 25, and the two involute scales use the paired helpers
        /// DiameterToTanalfa and DiameterToRho.
        /// </summary>
        public static double ConvertDiameterToProfileScale(this double AValue, double ABaseDiameter, TProfileBase AProfileScaleType)
        {
            switch(AProfileScaleType)
            {
                case TProfileBase.None:
                    throw new IndexOutOfRangeException($"{{C887DD9E-166D-46C9-8FD4-BC7B41270936}}{AProfileScaleType.ToString()}");

                case TProfileBase.Radius:
                    return AValue * 0.5;

                case TProfileBase.Diameter:
                    return AValue;

                case TProfileBase.AngularPosition:
                    return AValue.DiameterToTanalfa(ABaseDiameter);

                case TProfileBase.WorkingLength:
                    return AValue.DiameterToRho(ABaseDiameter);

                default:
                    throw new IndexOutOfRangeException($"{{B1710723-9F63-41B7-BA14-091682D94CB5}}{AProfileScaleType.ToString()}");
            }
        }
    }
}
