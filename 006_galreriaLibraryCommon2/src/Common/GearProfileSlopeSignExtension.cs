namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Describing the sign of a slope gradient on the gear's profile trace.
    /// </summary>
    public static class GearProfileSlopeSignExtension
    {
        /// <summary>
        /// Adjust the sign of a passed slope gradient regression vector to fit to the rules of the macro VDI 2612.
        /// </summary>
        /// <param name="ASlopeRegression"></param>
        /// <param name="AGearProfileSlopeSign"></param>
        /// <param name="AInternalExternal"></param>
        public static TVector3D AdjustSlopeGradientSign(this TVector3D ASlopeRegression, GearProfileSlopeSign AGearProfileSlopeSign, TInternalExternal AInternalExternal)
        {
            // Only the two DIN 3960 conventions change the vector. Every other listed convention
            // returns it as passed. A value outside the listed members ends in the default throw.
            switch (AGearProfileSlopeSign)
            {
                case GearProfileSlopeSign.DIN_3960_1987_03:
                case GearProfileSlopeSign.DIN_3960_2002_09:
                    {
                        // The vector is multiplied by the integer form of AInternalExternal, so
                        // for these two conventions the result depends on that argument. The other
                        // cases ignore it.
                        ASlopeRegression *= AInternalExternal.AsInteger();
                        return ASlopeRegression;
                    }

                case GearProfileSlopeSign.VDI_2612_2000_05:
                case GearProfileSlopeSign.VDI_2612_2018_11:
                case GearProfileSlopeSign.VDI_2607_2000_02:
                case GearProfileSlopeSign.ISO_1328_2013_09:
                case GearProfileSlopeSign.DIN_21772_2012_07:
                    return ASlopeRegression; // POSITIVE FORMFIT = SLOPE REGRESSION IS POSITIVE

                default:
                    // The braced identifier is a fixed tag that lets a message be traced back to
                    // this throw. Each switch in these files uses its own.
                    throw new System.IndexOutOfRangeException(AGearProfileSlopeSign + " {B5364911-E5D5-4FA9-9499-2B8879A55482}");
            }
        }

        /// <summary>
        /// Converts a slope sign enumeration value to string representation.
        /// </summary>
        /// <param name="AGearProfileSlopeSign"></param>
        /// <returns></returns>
        public static string ConvertToString(this GearProfileSlopeSign AGearProfileSlopeSign)
        {
            // These strings must stay identical to the case labels in
            // TryConvertToGearProfileSlopeSign. Otherwise a stored value no longer converts back
            // to the same member.
            switch (AGearProfileSlopeSign)
            {
                case GearProfileSlopeSign.DIN_3960_1987_03: return "DIN 3960:1987-03";
                case GearProfileSlopeSign.VDI_2612_2000_05: return "VDI 2612:2000-05";
                case GearProfileSlopeSign.VDI_2607_2000_02: return "VDI 2607:2000-02";
                case GearProfileSlopeSign.ISO_1328_2013_09: return "ISO 1328-1:2013-09";
                case GearProfileSlopeSign.VDI_2612_2018_11: return "VDI 2612:2018-11";
                case GearProfileSlopeSign.DIN_21772_2012_07: return "DIN 21772:2012-07";
                case GearProfileSlopeSign.DIN_3960_2002_09: return "DIN 3960:2002:09";

                default:
                    throw new System.IndexOutOfRangeException(AGearProfileSlopeSign + " {5DB5BCC2-1CB9-4600-B3AA-8D9915F75629}");
            }
        }

        /// <summary>
        /// Converts a string to Common.GearProfileSlopeSign.
        /// </summary>
        /// <param name="AString"></param>
        /// <param name="ADefault"></param>
        /// <param name="AFallback">if nt_null calls action on fallback and returns default</param>
        /// <returns></returns>
        public static GearProfileSlopeSign TryConvertToGearProfileSlopeSign(this string AString, GearProfileSlopeSign ADefault, System.Action<string> AFallback = null)
        {
            // Matching is exact and case-sensitive. A null string matches no case and goes to the
            // default branch, so the fallback receives null and ADefault is returned.
            switch (AString)
            {
                case "DIN 3960:1987-03": return GearProfileSlopeSign.DIN_3960_1987_03;
                case "VDI 2612:2000-05": return GearProfileSlopeSign.VDI_2612_2000_05;
                case "VDI 2607:2000-02": return GearProfileSlopeSign.VDI_2607_2000_02;
                case "ISO 1328-1:2013-09": return GearProfileSlopeSign.ISO_1328_2013_09;
                case "VDI 2612:2018-11": return GearProfileSlopeSign.VDI_2612_2018_11;
                case "DIN 21772:2012-07": return GearProfileSlopeSign.DIN_21772_2012_07;
                case "DIN 3960:2002:09": return GearProfileSlopeSign.DIN_3960_2002_09;

                default:
                    if (AFallback != null) AFallback(AString);
                    return ADefault;
            }
        }
    }
}
