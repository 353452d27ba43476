/*
 * Spline modes, standard or periodic, numbered explicitly from one rather than zero.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public enum SplineMode
    {
        Standard = 1,
        Periodic = 2
    }
}
