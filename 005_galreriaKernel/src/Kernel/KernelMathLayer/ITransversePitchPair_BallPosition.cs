/*
 * Pitch pair that calculates ball positions for a given ball diameter, updating AZ00 by reference,
 * or takes positions, diameter, z00 and deltaz from the probe; both return error info.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public interface ITransversePitchPair_BallPosition : ICommonPitchPair
    {
        TErrorInfo DoCalculateBallPosition(out IList<TVector3D> APositions, double ABallDiameter, ref double AZ00);
        TErrorInfo DoCalculateBallPositionByProbe(out IList<TVector3D> ball_positions, out double ball_diameter, out double z00, out double deltaz);
    }
}
