/*
 * A root object that also exposes the right and left objects of a pitch pair.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public interface ICommonPitchPair : IRootObject
    {
        IRootObject Right { get; }
        IRootObject Left { get; }
    }
}
