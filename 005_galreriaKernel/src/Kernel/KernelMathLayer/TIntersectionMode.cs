/*
 * Intersection modes with fixed values zero to three, where zero is the default.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public enum TIntersectionMode
    {
        VDI_2607_MaxMin = 0,
        Volvo_AbsObenUnten = 1,
        VDI_2612_ObenUnten = 2,
        BOSCH = 3
    }
}
