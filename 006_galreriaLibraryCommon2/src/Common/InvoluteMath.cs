using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Geometry of the involute: a point at diameter d of an involute of base diameter db has the roll length
    /// ρ = ½√(d² − db²) and the pressure angle α with tan α = 2ρ / db.
    /// </summary>
    public static class InvoluteMath
    {
        /// <summary>
        /// Roll length ρ = ½√(d² − db²). Example: d 100 and db 80 give ½·√3600 = 30. A diameter
        /// below the base diameter gives the root of a negative number, which is NaN.
        /// </summary>
        public static double DiameterToRho(this double ADiameter, double ABaseDiameter) => 0.5 * Math.Sqrt(ADiameter * ADiameter - ABaseDiameter * ABaseDiameter);

        /// <summary>
        /// Inverse of DiameterToRho. Example: ρ 30 and db 80 give √(6400 + 3600) = 100.
        /// </summary>
        public static double RhoToDiameter(this double ARho, double ABaseDiameter) => Math.Sqrt(ABaseDiameter * ABaseDiameter + 4.0 * ARho * ARho);

        /// <summary>
        /// tan α = 2ρ / db. Example: d 100 and db 80 give 2·30/80 = 0.75.
        /// </summary>
        public static double DiameterToTanalfa(this double ADiameter, double ABaseDiameter) => 2.0 * ADiameter.DiameterToRho(ABaseDiameter) / ABaseDiameter;

        /// <summary>
        /// Inverse of DiameterToTanalfa. Example: tan α 0.75 and db 80 give 80·√1.5625 = 100.
        /// </summary>
        public static double TanalfaToDiameter(this double ATanAlfa, double ABaseDiameter) => ABaseDiameter * Math.Sqrt(1.0 + ATanAlfa * ATanAlfa);

        /// <summary>
        /// The involute function inv α = tan α − α.
        /// </summary>
        public static double Evolvence(double AAlpha) => Math.Tan(AAlpha) - AAlpha;

        /// <summary>
        /// Pressure angle of the involute of base radius ARb at radius ARadius.
        /// </summary>
        public static double RadiusToAlpha(double ARadius, double ARb) => Math.Acos(Math.Min(1.0, ARb / ARadius));

        /// <summary>
        /// d = db / cos α. Example: cos α 0.8 and db 80 give 100.
        /// </summary>
        public static double AlphaToDiameter(this double AAlpha, double ABaseDiameter) => ABaseDiameter / Math.Cos(AAlpha);

        /// <summary>
        /// Angle around the axis of the flank point at radius ARadius and height AZ of the involute helicoid with base angle APhiB
        /// (the angle where the involute leaves the base circle at height 0), base radius ARb and base helix angle ABetab.
        /// The flank's involute unwinds against its side: θ = φb − σ inv α + z tan βb / rb, σ = orientation · flank direction.
        /// </summary>
        public static double GetPhiAtRadius(double ARadius, double APhiB, double ARb, double ABetab, double AZ, TFlankDirection AFlankDirection, TNominalOrientation AOrientation)
        {
            // sigma turns the involute term around between the two flank directions and
            // orientations.
            double sigma = AOrientation.AsDouble() * AFlankDirection.AsDouble();
            // The height term z tan βb / rb is the twist of the helicoid along the axis. It is 0
            // for a spur gear (βb = 0).
            return APhiB - sigma * Evolvence(RadiusToAlpha(ARadius, ARb)) + AZ * Math.Tan(ABetab) / ARb;
        }

        /// <summary>
        /// Point of the involute helicoid at height AZ and pressure angle AAlpha, with the unit normal that points out of a tooth of an external gear.
        /// </summary>
        public static TVector3D InvolutePoint(this double AZ, double AAlpha, double APhiB, double ARb, double ABetab, TFlankDirection AFlankDirection, TNominalOrientation AOrientation, out TVector3D ANormal)
        {
            double sigma = AOrientation.AsDouble() * AFlankDirection.AsDouble();
            // This is the same radius that RadiusToAlpha inverts.
            double radius = ARb / Math.Cos(AAlpha);
            double theta = APhiB - sigma * Evolvence(AAlpha) + AZ * Math.Tan(ABetab) / ARb;
            var radial = new TVector3D(Math.Cos(theta), Math.Sin(theta), 0.0);
            var tangential = new TVector3D(-Math.Sin(theta), Math.Cos(theta), 0.0);
            // The normal has unit length when sigma is ±1: cos²βb (sin²α + cos²α) + sin²βb = 1.
            ANormal = Math.Cos(ABetab) * (Math.Sin(AAlpha) * radial + sigma * Math.Cos(AAlpha) * tangential) + new TVector3D(0.0, 0.0, -sigma * Math.Sin(ABetab));
            return radius * radial + new TVector3D(0.0, 0.0, AZ);
        }

        /// <summary>
        /// Reference (pitch) diameter d = z mn / cos β.
        /// </summary>
        public static double Calculate_PitchDiameter(double AMn, double AZz, double ABeta, TInternalExternal AInternalExternal)
        {
            // The absolute value keeps the diameter positive for a negative tooth count. Example:
            // mn 2, z 30, β 0 give 60.
            return Math.Abs(AZz) * AMn / Math.Cos(ABeta);
        }

        /// <summary>
        /// Diameter of the profile shifted circle: d + 2 x mn, the shift taken toward the material of the tooth.
        /// </summary>
        public static double Calculate_OperationPitchDiameter(double AMn, double AZz, double ABeta, double AXn, TInternalExternal AInternalExternal)
        {
            // AsDouble of AInternalExternal sets the direction of the shift. Example: d 60, x 0.5,
            // mn 2 and factor 1 give 62.
            return Calculate_PitchDiameter(AMn, AZz, ABeta, AInternalExternal) + 2.0 * AInternalExternal.AsDouble() * AXn * AMn;
        }

        /// <summary>
        /// Diameter of the measuring ball whose centre lies on the reference circle when it touches both flanks of a gap
        /// (inv αMt = inv αt + DM / (mn z cos αn) - π / 2z + 2 x tan αn / z with αMt = αt; tooth count and helix cancel):
        /// DM = mn cos αn (π/2 - 2 x tan αn), the shift taken toward the material of the tooth.
        /// </summary>
        public static double Calculate_Dm(double AMn, double AZz, double ABeta, double AAlphaN, double AXn, TInternalExternal AInternalExternal)
        {
            // Example: mn 2, αn 20° and x 0 give 2·0.9397·1.5708 ≈ 2.952.
            return AMn * Math.Cos(AAlphaN) * (0.5 * Math.PI - 2.0 * AInternalExternal.AsDouble() * AXn * Math.Tan(AAlphaN));
        }
    }
}
