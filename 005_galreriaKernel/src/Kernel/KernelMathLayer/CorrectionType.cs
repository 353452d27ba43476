/*
 * Correction sources: none, nominal, actual or mean, numbered implicitly from zero.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public enum CorrectionType
    {
        No_Corrections,
        Nominal,
        Actual,
        Mean
    }
}
