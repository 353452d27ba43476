// Stand-in for the measuring program's math library Zenlelio.Micro.Calypso.Math.Linear, which cannot be had:
// the two members that CoWormGeneratorNX calls from it, computing for real.

namespace Zenlelio.Micro.Calypso.Math.Linear
{
    public static class LinearExtensions
    {
        /// <summary>
        /// Shifts the value by whole periods (AUpper - ALower) into the interval (ALower, AUpper + AEpsilon].
        /// </summary>
        public static void NormalizeValue(this ref double AValue, double ALower, double AUpper, double AEpsilon)
        {
            double period = AUpper - ALower;
            AValue -= period * System.Math.Ceiling((AValue - AUpper - AEpsilon) / period);
        }

        /// <summary>
        /// Angle in degrees to radians.
        /// </summary>
        public static double DegToRad(this int ADegree) => ADegree * System.Math.PI / 180.0;
    }
}
