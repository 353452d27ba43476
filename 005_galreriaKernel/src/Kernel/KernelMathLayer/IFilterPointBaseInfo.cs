/*
 * Point status with a position, a read-only FN and a settable F.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public interface IFilterPointBaseInfo : IPointStatus
    {
        double Position { get; }
        double FN { get; } 
        double F { get; set; }
    }
}
