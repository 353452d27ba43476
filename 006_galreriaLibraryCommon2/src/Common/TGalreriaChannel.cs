/*
 * Converts channel types to and from their short text names: nominal, data, results and export.
 * ConvertToChannelType throws on unknown text, while TryConvertToChannelType returns a
 * caller-chosen default. Both read the same four exact, case-sensitive names that ConvertToString
 * writes.
 */
using System;
using System.Diagnostics;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    [DebuggerStepThrough]
    public static class ChannelTypeExtension
    {
        public static string ConvertToString(this TChannelType AChannelType)
        {
            switch (AChannelType)
            {
                case TChannelType.NominalData:
                    return "nominal";

                case TChannelType.MeasuringData:
                    return "data";

                case TChannelType.Results:
                    return "results";

                case TChannelType.Export:
                    return "export";
                
                default:
                    // Any enum value outside the four named ones throws IndexOutOfRangeException
                    // with the value in the message.
                    throw new IndexOutOfRangeException($"{{D80582A8-B8F7-4B35-81C5-16FF1329BC9B}}{AChannelType.ToString()}");
            }
        }

        public static TChannelType ConvertToChannelType(this string AString)
        {
            switch (AString)
            {
                case "nominal":
                    return TChannelType.NominalData;

                case "data":
                    return TChannelType.MeasuringData;

                case "results":
                    return TChannelType.Results;

                case "export":
                    return TChannelType.Export;

                default:
                    // Null or unknown text, including a name in different case such as "Data",
                    // ends here and throws.
                    throw new IndexOutOfRangeException($"{{BD195B92-2F43-45B3-AEC9-069B65CBC5A2}}{AString}");
            }
        }

        public static TChannelType TryConvertToChannelType(this string AString, TChannelType ADefault)
        {
            switch (AString)
            {
                case "nominal":
                    return TChannelType.NominalData;

                case "data":
                    return TChannelType.MeasuringData;

                case "results":
                    return TChannelType.Results;

                case "export":
                    return TChannelType.Export;
                    
                default:
                    // Matches exactly as ConvertToChannelType does, but unknown or null text
                    // yields ADefault instead of throwing.
                    return ADefault;
            }
        }
    }
}
