using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public static partial class KernelMath2
    {
        // normal modules of DIN 780 (series 1 and 2)
        private static readonly double[] DIN780Modules =
        {
            0.05, 0.055, 0.06, 0.07, 0.08, 0.09, 0.1, 0.11, 0.12, 0.14, 0.15, 0.16, 0.18, 0.2, 0.22, 0.25, 0.28, 0.3, 0.35, 0.4, 0.45, 0.5,
            0.55, 0.6, 0.65, 0.7, 0.75, 0.8, 0.85, 0.9, 0.95, 1, 1.125, 1.25, 1.375, 1.5, 1.75, 2, 2.25, 2.5, 2.75, 3, 3.5, 4, 4.5, 5, 5.5,
            6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 25, 28, 32, 36, 40, 45, 50, 55, 60, 70,
        };

        /// <summary>
        /// Number of teeth from the angular steps between neighbouring pitch points: each step spans a whole number of pitches,
        /// counted in the smallest step. -1 where there is no step.
        /// </summary>
        public static int ZZBerechnung(List<double> AAngles)
        {
            var steps = AAngles.Where(a => a > 1e-4).ToList();
            if (steps.Count == 0)
                return -1;
            double smallest = steps.Min();
            double pitch = steps.Sum() / steps.Sum(a => Math.Round(a / smallest));
            int teeth = (int)Math.Round(2.0 * Math.PI / pitch);
            return teeth > 0 ? teeth : -1;
        }

        /// <summary>
        /// Final nominals of a master gear from the estimated ones, each that is not fixed: the normal module rounded to ARoundingNm
        /// decimal places (the DIN 780 series for -111), the helix angle from the base helix, base circle and module, rounded to
        /// ARounding decimal places of degrees, the pressure angle from base and pitch circle, rounded to ARoundingAp decimal places
        /// (steps of 2.5° for -5, 1.25° for -4), the addendum modification from the base angles of the right and left flanks.
        /// </summary>
        public static TErrorInfo DoCalculateNominals(TMasterGearNominals ANominals, double ARightPhiB0, double ALeftPhiB0, int ARounding, int ARoundingNm, int ARoundingAp)
        {
            Func<double, double, double> round = (AValue, AStep) => Math.Round(AValue / AStep) * AStep;
            var n = ANominals;
            if (!(n.Zz > 0) || double.IsNaN(n.Rb) || double.IsNaN(n.Betabn) || double.IsNaN(n.Mn))
                return new TErrorInfo("gear nominals cannot be calculated: teeth, base circle or module unknown", "{5B0C1E7A-3D4F-4C2B-9A8E-6F1D2C3B4A50}");
            if (n.Mn_State != NominalState.Fixed)
            {
                n.Mn = ARoundingNm == -111 ? DIN780Modules.OrderBy(m => Math.Abs(m - n.Mn)).First() : round(n.Mn, Math.Pow(10, -ARoundingNm));
                n.Mn_State = NominalState.Final;
            }
            if (n.Beta0_State != NominalState.Fixed)
            {
                n.Beta0n = round(Math.Asin(n.Mn * n.Zz * Math.Tan(n.Betabn) / (2.0 * n.Rb)).RadToDeg(), Math.Pow(10, -ARounding)).DegToRad();
                n.Beta0_State = NominalState.Final;
            }
            if (n.HelixDir_State != NominalState.Fixed)
                n.HelixDir_State = NominalState.Final;
            n.R0 = 0.5 * n.Mn * n.Zz / Math.Cos(n.Beta0n);
            if (n.Alpha0_State != NominalState.Fixed)
            {
                double alpha = Math.Atan(Math.Tan(Math.Acos(n.Rb / n.R0)) * Math.Cos(n.Beta0n)).RadToDeg();
                n.Alpha0n = round(alpha, ARoundingAp == -5 ? 2.5 : ARoundingAp == -4 ? 1.25 : Math.Pow(10, -ARoundingAp)).DegToRad();
                n.Alpha0_State = NominalState.Final;
            }
            n.Alpha0t = Math.Atan(Math.Tan(n.Alpha0n) / Math.Cos(n.Beta0n));
            n.Rb = n.R0 * Math.Cos(n.Alpha0t);
            n.Betabn = Math.Atan(n.Rb / n.R0 * Math.Tan(n.Beta0n));
            if (n.Mod_State != NominalState.Fixed && !double.IsNaN(ARightPhiB0) && !double.IsNaN(ALeftPhiB0))
            {
                // angular tooth thickness at the pitch circle: base angle difference less the involutes, within one pitch (the operation
                // collects the left flanks' base angles as ARightPhiB0, the right flanks' as ALeftPhiB0)
                double thickness = (ARightPhiB0 - ALeftPhiB0 - 2.0 * InvoluteMath.Evolvence(n.Alpha0t)).Mod(n.Pitch);
                n.Xn = round(n.InternalExternal.AsDouble() * (thickness - 0.5 * n.Pitch) * n.R0 / 2.0 / n.Mn / Math.Tan(n.Alpha0t), Math.Pow(10, -ARounding));
                n.Mod_State = NominalState.Final;
            }
            n.TransverseToothThicknessR0 = n.R0 * ((Math.PI + 4 * n.Xn * Math.Tan(n.Alpha0n)) / n.Zz);
            if (n.Da_State == NominalState.Estimated)
                n.Da_State = NominalState.Final;
            if (n.Df_State == NominalState.Estimated)
                n.Df_State = NominalState.Final;
            return null;
        }
    }
}
