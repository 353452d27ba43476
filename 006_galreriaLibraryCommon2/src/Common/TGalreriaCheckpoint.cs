/*
 * Parses the text names of K-chart alignment modes into TKChartAlignment values, either strictly
 * or with a fallback default. Both methods accept the same six exact, case-sensitive names. The
 * strict one throws for anything else, while the tolerant one returns the default, as
 * TKChart.ReadAlignment does with UpperTolerance.
 */
using System;
using MSXML2;
using System.Diagnostics;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    [DebuggerStepThrough]
    public static class KChartAlignmentExtension
    {
        public static TKChartAlignment ConvertToKChartAlignment(this string AString)
        {
            switch (AString)
            {
                case "base_line":
                    return TKChartAlignment.Baseline;

                case "zero_reference_line":
                    return TKChartAlignment.ZeroReferenceline;

                case "lower_tolerance":
                    return TKChartAlignment.LowerTolerance;

                case "upper_tolerance":
                    return TKChartAlignment.UpperTolerance;

                case "regression_zero_point":
                    return TKChartAlignment.RegressionZeropoint;

                case "deviation_zero_point":
                    return TKChartAlignment.Deviation_Zeropoint;
                
                default:
                    // Unknown or null text throws IndexOutOfRangeException with the text appended
                    // to the message.
                    throw new IndexOutOfRangeException($"{{7D5E85AB-2BEC-4342-85E7-74B7E758C413}}{AString}");
            }
        }

        /// <summary>
        /// No callback is offered here, so unknown values are silently replaced by ADefault.
        /// </summary>
        public static TKChartAlignment TryConvertToKChartAlignment(this string AString, TKChartAlignment ADefault)
        {
            switch (AString)
            {
                case "base_line":
                    return TKChartAlignment.Baseline;

                case "zero_reference_line":
                    return TKChartAlignment.ZeroReferenceline;

                case "lower_tolerance":
                    return TKChartAlignment.LowerTolerance;

                case "upper_tolerance":
                    return TKChartAlignment.UpperTolerance;

                case "regression_zero_point":
                    return TKChartAlignment.RegressionZeropoint;

                case "deviation_zero_point":
                    return TKChartAlignment.Deviation_Zeropoint;
                
                default:
                    // The empty string that TKChart passes as its attribute default also ends up
                    // here.
                    return ADefault;
            }
        }
    }
}
