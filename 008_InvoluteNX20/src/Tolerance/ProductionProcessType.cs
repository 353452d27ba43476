/*
 * Translates GalreriaProductionProcessType values to and from fixed lowercase text tokens through
 * two extension methods whose switches list the same seven pairs in the same order.
 * ConvertToString and ConvertToProcessingType are inverses over those pairs, so a token written by
 * one parses back to the original value. Anything outside them, in either direction, throws
 * IndexOutOfRangeException carrying the offending value.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Tolerance
{
    public static class ProductionProcessType
    {
        private const string CPP_Undefined = "undefined";
        private const string CPP_Broaching = "broaching";
        private const string CPP_Hobbing = "hobbing";
        private const string CPP_Shaping = "shaping";
        /// <summary>
        /// Cold_Rolling and No_Cold_Rolling each get a whole token, and matching compares full
        /// strings, so "no_cold_rolling" never falls into the cold_rolling case even though it
        /// contains that text.
        /// </summary>
        private const string CPP_ColdRolling = "cold_rolling";
        private const string CPP_Ground = "ground";
        private const string CPP_NoColdRolling = "no_cold_rolling";

        public static string ConvertToString(this GalreriaProductionProcessType AProcessing)
        {
            switch (AProcessing)
            {
                case GalreriaProductionProcessType.Undefined:
                    return CPP_Undefined;
                case GalreriaProductionProcessType.Broaching:
                    return CPP_Broaching;
                case GalreriaProductionProcessType.Hobbing:
                    return CPP_Hobbing;
                case GalreriaProductionProcessType.Shaping:
                    return CPP_Shaping;
                case GalreriaProductionProcessType.Cold_Rolling:
                    return CPP_ColdRolling;
                case GalreriaProductionProcessType.Ground:
                    return CPP_Ground;
                case GalreriaProductionProcessType.No_Cold_Rolling:
                    return CPP_NoColdRolling;
                default:
                    // Throwing here instead of returning a fallback makes an unmapped member fail
                    // at its first conversion rather than write a wrong token.
                    throw new IndexOutOfRangeException(AProcessing.ToString());
            }
        }

        public static GalreriaProductionProcessType ConvertToProcessingType(this string AString)
        {
            switch (AString)
            {
                case CPP_Undefined:
                    return GalreriaProductionProcessType.Undefined;
                case CPP_Broaching:
                    return GalreriaProductionProcessType.Broaching;
                case CPP_Hobbing:
                    return GalreriaProductionProcessType.Hobbing;
                case CPP_Shaping:
                    return GalreriaProductionProcessType.Shaping;
                case CPP_ColdRolling:
                    return GalreriaProductionProcessType.Cold_Rolling;
                case CPP_Ground:
                    return GalreriaProductionProcessType.Ground;
                case CPP_NoColdRolling:
                    return GalreriaProductionProcessType.No_Cold_Rolling;
                default:
                    // Null, empty and differently cased text such as "Ground" all end here.
                    throw new IndexOutOfRangeException(AString);
            }
        }
    }
}
