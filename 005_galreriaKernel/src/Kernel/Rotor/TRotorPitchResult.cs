using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    /// <summary>
    /// result structure for TRotorPitch kernel calculation
    /// </summary>
    public struct TRotorPitchResult
    { 
        /// <summary>
        /// Actual total pitch at the ball position (points difference)
        /// </summary>
        public double TotalPitchDeviation;
        /// <summary>
        /// Actual helix deviation at the ball position (points sum)
        /// </summary>
        public double Offset;
        /// <summary>
        /// Height of the ball used to measure
        /// </summary>
        public double Height;
        /// <summary>
        /// Angular position of the measurement point
        /// </summary>
        public double PolarAngle;
        /// <summary>
        /// Required for distinction of chart axis
        /// </summary>
        public double SplineParameter;
        /// <summary>
        /// Actual thickness deviation at the ball position (points sum)
        /// </summary>
        public double ThicknessDeviation;
        /// <summary>
        /// One of the measuring point for debugging or visualization
        /// </summary>
        public TMeasuringPoint FirstPoint;
        /// <summary>
        /// Number of points in the pair
        /// </summary>
        public int Pointscount;
        /// <summary>
        /// Thread index of the line
        /// </summary>
        public int Thread;
    }
}
