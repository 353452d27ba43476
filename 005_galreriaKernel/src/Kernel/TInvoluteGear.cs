/*
 * Builds a point result from a measured point and replaces its XYZ with the result of applying the
 * given transformation.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    public static class TGalreriaGear
    {
        public static TInvolutePointResult MakeTransformedPoint(ITransformation ATransformation, TMeasuringPoint AMeasuringPoint)
        {
            var VTransformed = new TInvolutePointResult(AMeasuringPoint);
            VTransformed.XYZ = ATransformation.Transform(VTransformed.XYZ);
            return VTransformed;
        }
    }
}
