/*
 * Pitch pair that computes a single base tangent length for indices i and j, either from source
 * objects by micrometer or from a tooth count, angle offset and AZ00; both return error info.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public interface IPitchPair_SingleBaseTangentLength : ICommonPitchPair
    {
        TErrorInfo CalculateSingleBaseTangentLengthByMicrometer(int i, int j, IObjectListNX ASourceObjects, out double ASingleBaseTangentLength);
        TErrorInfo CalculateSingleBaseTangentLength(int i, int j, int ATeeth, double AAngleOffset, double AZ00, bool AAllowVirtualContactPoints, out double ASingleBaseTangentLength);
    }
}
