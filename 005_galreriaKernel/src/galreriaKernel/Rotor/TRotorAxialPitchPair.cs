using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    public class TRotorAxialPitchPair : TCommonAxialPitchPair<TRotorAxialPitch, TRotorNominals, TRotorPointResult>, 
        IPitchPair_SingleBaseTangentLength, ICommonPitchPair,
        IRootObject
    {
        public TRotorAxialPitchPair(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager,
            TRotorNominals RotorNominals, int AGeneratedbyTaskID, TRotorAxialPitch APitchObjectRight,
            TRotorAxialPitch APitchObjectLeft)
            : base(AWorkpiece, AObjectManager, RotorNominals, AGeneratedbyTaskID, APitchObjectRight, APitchObjectLeft)
        {
        }

    }
}
