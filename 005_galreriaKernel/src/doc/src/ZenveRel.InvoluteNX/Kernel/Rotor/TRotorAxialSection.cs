using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    public class TRotorAxialSection : TRotorSection
    {
        public TRotorAxialSection(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager,
            TRotorNominals ARotorNominals, string AName) : base(AWorkpiece, AObjectManager, ARotorNominals, AName)
        {
        }
    }
}
