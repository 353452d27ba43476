/*
 * Returns 3D ball positions for a reference height and outputs a plane angle; the diameter is
 * passed by reference, so the method may change it.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    interface ICalculateAxialPitchPair_BallPositions
    {
        IList<TVector3D> CalculateBallposition(double ARefHeight, ref double ADiameter, bool APitchDouble, out double APlaneAngle);
    }
}
