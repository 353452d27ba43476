/*
 * Exposes the tip and root objects that make up a circle pair.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public interface ICommonCirclePair
    {
        IRootObject Tip { get; }
        IRootObject Root { get; }
    }
}
