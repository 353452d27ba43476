/*
 * Extension that scans adjacent pairs once and returns the first exact match, the nearer of two
 * values around the parameter, or the first value at or above it.
 */
using System;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public static class DoubleListMatch
    {
        public static double BestMatch(this System.Collections.Generic.IList<double> AList, double AParameter)
        {
            double lResult = double.NaN;
            for (int i = 0; i< AList.Count() - 1; i++)
            {
                if (AList[i + 1] == AParameter)
                {
                    return AList[i + 1];
                }
                if (AList[i] < AParameter && AList[i + 1]> AParameter)
                {
                    // Ties go to the upper value: for 1 and 3 with parameter 2 both differences
                    // are 1, so 3 is returned.
                    if (AParameter - AList[i] < AList[i + 1] - AParameter)
                    {
                        return AList[i];
                    }
                    return AList[i + 1];
                }
                if (AList[i] >= AParameter)
                {
                    return AList[i];
                }
            }
            // Reached when no pair stopped the scan, including one-element lists; an empty list
            // gives NaN.
            return AList.Count() > 0 ? AList[AList.Count() - 1] : lResult;
        }
    }
}
