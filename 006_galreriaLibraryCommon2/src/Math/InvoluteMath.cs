using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Geometry of the involute: a point at diameter d of an involute of base diameter db has the roll length
    /// ρ = ½√(d² − db²) and the pressure angle α with tan α = 2ρ / db.
    /// </summary>
    public static class InvoluteMath
    {
        public static double DiameterToRho(this double ADiameter, double ABaseDiameter) => 0.5 * Math.Sqrt(ADiameter * ADiameter - ABaseDiameter * ABaseDiameter);

        public static double RhoToDiameter(this double ARho, double ABaseDiameter) => Math.Sqrt(ABaseDiameter * ABaseDiameter + 4.0 * ARho * ARho);

        public static double DiameterToTanalfa(this double ADiameter, double ABaseDiameter) => 2.0 * ADiameter.DiameterToRho(ABaseDiameter) / ABaseDiameter;

        public static double TanalfaToDiameter(this double ATanAlfa, double ABaseDiameter) => ABaseDiameter * Math.Sqrt(1.0 + ATanAlfa * ATanAlfa);

        /// <summary>
        /// The involute function inv α = tan α − α.
        /// </summary>
        public static double Evolvence(double AAlpha) => Math.Tan(AAlpha) - AAlpha;
    }
}
