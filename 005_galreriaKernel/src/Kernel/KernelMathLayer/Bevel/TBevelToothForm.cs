/*
 * Bevel tooth forms, with undefined as zero and the other values fixed at one to five.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer.Bevel
{
    public enum TBevelToothForm
    {
        btfUndefined = 0,
        btfToothStandardCone = 1,
        btfToothDuplexCone = 2,
        btfToothModifiedCone = 3,
        btfToothConstantHeight = 4,
        btfToothConstantTipFit = 5
    }
}
