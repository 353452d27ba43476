/*
 * Applies the sign convention of a chosen lead slope standard to a slope regression vector, and
 * converts the standard choices to and from display labels. AdjustSlopeGradientSign first negates
 * the vector for a reference-based nominal orientation. It then flips or scales the vector by
 * flank side, internal or external gear, and helix hand, depending on the chosen convention. Each
 * enum value has one fixed label; an unknown label goes to a caller callback and then to a
 * default.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public static class GearLeadSlopeSignExtension
    {
        public const string Ctop_based = "top based";
        public const string Cmaterial_oriented = "material_oriented";
        
        public static TVector3D AdjustSlopeGradientSign(this TVector3D ASlopeRegression,
                                                        GearLeadSlopeSign AGearSlopeSign,
                                                        TFlankDirection AFlankDirection,
                                                        TInternalExternal AInternalExternal,
                                                        TNominalOrientation AOrientation,
                                                        THelixDirection AHelixDirection)
        {
            var slope_regression = new TVector3D(ASlopeRegression);

            // Berücksichtigung der Nominal-Definition
            if (AOrientation == TNominalOrientation.ReferenceBased)
                slope_regression *= -1;
            
            switch (AGearSlopeSign)
            {
                case GearLeadSlopeSign.DIN_3960_1987_03:
                    // Scales by the numeric value AsDouble gives for the flank direction, so the
                    // result here depends only on which flank is measured.
                    slope_regression = AFlankDirection.AsDouble() * slope_regression;
                    break;
                    
                case GearLeadSlopeSign.DIN_3960_1987_03_GON:
                    // && binds tighter than ||, so the vector is negated for a right flank on an
                    // external gear or a left flank on an internal gear, and is left unchanged
                    // otherwise.
                    if ((AFlankDirection == TFlankDirection.Right) && (AInternalExternal == TInternalExternal.External) ||
                        (AFlankDirection == TFlankDirection.Left) && (AInternalExternal == TInternalExternal.Internal))
                        slope_regression *= -1.0;
                    
                    break;
                    
                case GearLeadSlopeSign.VDI_2612_2000_05:
                case GearLeadSlopeSign.DIN_21772_2012_07:
                case GearLeadSlopeSign.ISO_1328_1_2013_09:
                case GearLeadSlopeSign.ANSI_AGMA_2015_1_A01_2002_08:
                case GearLeadSlopeSign.DIN_ISO_1328_2018:
                case GearLeadSlopeSign.VDI_2612_2018_11:
                    // ! applies only to the helix test, so this negates when "helix is not Left"
                    // differs from "gear is internal": a non-left helix on an external gear, or a
                    // left helix on an internal gear.
                    if (!(AHelixDirection == THelixDirection.Left) ^ (AInternalExternal == TInternalExternal.Internal))
                        slope_regression *= -1;

                    // A left flank flips the sign once more. Apart from the orientation step, a
                    // non-left helix on an external gear ends unchanged on the left flank and
                    // negated on the right flank.
                    if (AFlankDirection == TFlankDirection.Left)
                        slope_regression *= -1;

                    break;
                    
                case GearLeadSlopeSign.top_based:
                    // Scales by the internal/external value from AsDouble, independent of flank
                    // and helix.
                    slope_regression = AInternalExternal.AsDouble() * slope_regression;
                    break;
                
                case GearLeadSlopeSign.material_oriented:
                    // Keeps the vector as it stands after the orientation step.
                    break;
                
                default:
                    throw new IndexOutOfRangeException(AGearSlopeSign.ToString());
            }

            return slope_regression;
        }

        /// <summary>
        /// Labels are fixed text, and TryConvertToGearLeadSlopeSign expects exactly these strings,
        /// so editing one here stops that parser from recognizing labels written with the old text.
        /// </summary>
        public static string ConvertToString(this GearLeadSlopeSign AGearSlopeSign)
        {
            switch (AGearSlopeSign)
            {
                case GearLeadSlopeSign.DIN_3960_1987_03:
                    return "DIN 3960:1987-03";

                case GearLeadSlopeSign.DIN_3960_1987_03_GON:
                    return "DIN 3960:1987-03/GON";

                case GearLeadSlopeSign.VDI_2612_2000_05:
                    return "VDI 2612:2000-05";

                case GearLeadSlopeSign.VDI_2612_2018_11:
                    return "VDI 2612:2018-11";

                case GearLeadSlopeSign.DIN_21772_2012_07:
                    return "DIN 21772:2012-07";

                case GearLeadSlopeSign.ISO_1328_1_2013_09:
                    return "ISO 1328-1:2013-09";

                case GearLeadSlopeSign.ANSI_AGMA_2015_1_A01_2002_08:
                    return "ANSI/AGMA 2015-1-A01:2002-08";

                case GearLeadSlopeSign.DIN_ISO_1328_2018:
                    return "DIN ISO 1328-1:2018-03";

                case GearLeadSlopeSign.top_based:
                    return Ctop_based;
                
                case GearLeadSlopeSign.material_oriented:
                    return Cmaterial_oriented;
                
                default:
                    throw new IndexOutOfRangeException($"{AGearSlopeSign.ToString()} {{09133ED3-75D2-402E-A6B1-499645979311}}");
            }
        }

        public static GearLeadSlopeSign TryConvertToGearLeadSlopeSign(this string AString, GearLeadSlopeSign ADefault, Action<string> AFallback = null)
        {
            // Matches exactly and case-sensitively against the labels ConvertToString produces;
            // any difference in whitespace or case falls through to the default.
            switch (AString)
            {
                case "DIN 3960:1987-03":
                    return GearLeadSlopeSign.DIN_3960_1987_03;

                case "DIN 3960:1987-03/GON":
                    return GearLeadSlopeSign.DIN_3960_1987_03_GON;
                
                case "VDI 2612:2000-05":
                    return GearLeadSlopeSign.VDI_2612_2000_05;

                case "VDI 2612:2018-11":
                    return GearLeadSlopeSign.VDI_2612_2018_11;

                case "DIN 21772:2012-07":
                    return GearLeadSlopeSign.DIN_21772_2012_07;

                case "ISO 1328-1:2013-09":
                    return GearLeadSlopeSign.ISO_1328_1_2013_09;

                case "ANSI/AGMA 2015-1-A01:2002-08":
                    return GearLeadSlopeSign.ANSI_AGMA_2015_1_A01_2002_08;

                case "DIN ISO 1328-1:2018-03":
                    return GearLeadSlopeSign.DIN_ISO_1328_2018;

                case Ctop_based:
                    return GearLeadSlopeSign.top_based;

                case Cmaterial_oriented:
                    return GearLeadSlopeSign.material_oriented;
                
                default:
                    // AFallback, when given, receives the unmatched text before ADefault is
                    // returned, so a caller can report it without catching an exception.
                    AFallback?.Invoke(AString);
                    return ADefault;
            }
        }
    }
}
