/*
 * Converts each handled BevelFlankMode member to a fixed text token and parses such tokens back to
 * the enum. Writing a mode throws for any value outside the three handled members. Parsing never
 * throws: unknown text goes to an optional callback and the caller's default is returned.
 */
using System;
using System.Diagnostics;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
    [DebuggerStepThrough]
    public static class BevelFlankModeExtension
    {
        public const string Each = "separate_M_0";
        public const string Pair = "pair_M_1";
        public const string First = "first_M_2";

        public static string ConvertToString(this BevelFlankMode ABevelFlankMode)
        {
            switch (ABevelFlankMode)
            {
                case BevelFlankMode.Fit_Each_M_0:
                    return Each;
                case BevelFlankMode.Fit_One_M_1:
                    return Pair;
                case BevelFlankMode.Fit_First_M_2:
                    return First;
                default:
                    // The message is the fixed identifier string followed by the enum's name, or
                    // its number if it matches no named member.
                    throw new IndexOutOfRangeException("{12DC4D6E-2C04-457B-A0AC-978EBCE033B8}" + ABevelFlankMode.ToString());
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive against the three constants above.
        /// </summary>
        public static BevelFlankMode TryConvertToBevelFlankMode(this string AString, BevelFlankMode ADefault,Action<string> AFallback = null)
        {
            switch (AString)
            {
                case Each:
                    return BevelFlankMode.Fit_Each_M_0;
                case Pair:
                    return BevelFlankMode.Fit_One_M_1;
                case First:
                    return BevelFlankMode.Fit_First_M_2;
                default:
                    // A null string also reaches this branch because no case matches null, so the
                    // callback then receives null.
                    if (AFallback != null)
                    {
                        AFallback(AString);
                    }
                    return ADefault;
            }

        }
    }
}
