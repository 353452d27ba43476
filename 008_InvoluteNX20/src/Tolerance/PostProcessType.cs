/*
 * Converts GalreriaPostProcessType values to fixed lowercase text tokens and back through a pair
 * of mirrored switch-based extension methods, throwing IndexOutOfRangeException for any value or
 * text outside the five known pairs.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Tolerance
{
    public static class PostProcessType
    {
        private const string CPP_Undefined = "undefined";
        private const string CPP_None = "none";
        /// <summary>
        /// The combined value has its own whole token, "hardened_and_heattreated", rather than
        /// being built from the two single tokens, so the parser needs no splitting.
        /// </summary>
        private const string CPP_Hardended = "hardened";
        private const string CPP_HeatTreated = "heattreated";
        private const string CPP_HardenedAndHeatTreated = "hardened_and_heattreated";

        public static string ConvertToString(this GalreriaPostProcessType APostProcessing)
        {
            switch (APostProcessing)
            {
                case GalreriaPostProcessType.Undefined:
                    return CPP_Undefined;
                case GalreriaPostProcessType.None:
                    return CPP_None;
                case GalreriaPostProcessType.Hardened:
                    return CPP_Hardended;
                case GalreriaPostProcessType.HeatTreated:
                    return CPP_HeatTreated;
                case GalreriaPostProcessType.Hardened_And_HeatTreated:
                    return CPP_HardenedAndHeatTreated;
                default:
                    // Hit by an integer cast to the enum that names no member, or by a member that
                    // has no case here.
                    throw new IndexOutOfRangeException(APostProcessing.ToString());
            }
        }

        /// <summary>
        /// Exact, case-sensitive match: "HeatTreated" fails while "heattreated" returns
        /// HeatTreated; null and empty text also throw.
        /// </summary>
        public static GalreriaPostProcessType ConvertToPostProcessingType(this string AString)
        {
            switch (AString)
            {
                case CPP_Undefined:
                    return GalreriaPostProcessType.Undefined;
                case CPP_None:
                    return GalreriaPostProcessType.None;
                case CPP_Hardended:
                    return GalreriaPostProcessType.Hardened;
                case CPP_HeatTreated:
                    return GalreriaPostProcessType.HeatTreated;
                case CPP_HardenedAndHeatTreated:
                    return GalreriaPostProcessType.Hardened_And_HeatTreated;
                default:
                    throw new IndexOutOfRangeException(AString);
            }
        }
    }
}
