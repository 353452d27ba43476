/*
 * Composite evaluation modes that name which nominal or actual correction is subtracted, if any,
 * numbered implicitly from zero.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public enum CompositeMode
    {
        No_Corrections,
        Equal_Pitch,
        Nominal_Crowning_Substracted,
        Nominal_Slope_Substracted,
        Actual_Slope_Substracted,
        Actual_Crowning_Substracted,
        Actual_Planar_Subtracted,
        Actual_Parabolic_Subtracted
    };
}
