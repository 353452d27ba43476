/*
 * A pitch fit result that adds base helix angle, base radius, height and an original point. Every
 * double field starts as NaN, so a value never computed reads as NaN.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
	public class TGearPitchFitResult : Kernel.Common.TPitchFitResult
	{
		public TGearPitchFitResult() : base()
		{
			this.BetaBase = double.NaN;
			this.RadiusBase = double.NaN;
			this.PhiBase = double.NaN;
			this.PhiP = double.NaN;
			this.PhiP = double.NaN;
			this.TransverseAngularDeviation = double.NaN;
			this.AxialPitchDeviation = double.NaN;
			this.Height = double.NaN;
		}

		public TGearPitchFitResult(TGearPitchFitResult ASource) : base(ASource)
		{
			// With no source, the doubles fall back to NaN as in the default constructor, and
			// Originalpoint keeps its default.
			if (ASource == null)
			{
				this.BetaBase = double.NaN;
				this.RadiusBase = double.NaN;
				this.PhiBase = double.NaN;
				this.PhiP = double.NaN;
				this.TransverseAngularDeviation = double.NaN;
				this.AxialPitchDeviation = double.NaN;
				this.Height = double.NaN;
				return;
			}

			this.BetaBase = ASource.BetaBase;
			this.RadiusBase = ASource.RadiusBase;
			this.PhiBase = ASource.PhiBase;
			this.PhiP = ASource.PhiP;
			this.TransverseAngularDeviation = ASource.TransverseAngularDeviation;
			this.AxialPitchDeviation = ASource.AxialPitchDeviation;
			this.Height = ASource.Height;
			// Originalpoint is assigned from the source, not rebuilt.
			this.Originalpoint = ASource.Originalpoint;
		}

		public double BetaBase;
		public double RadiusBase;
		public double Height;
		public Zenlelio.DortaRa.InvoluteNX.Common.TVector3D Originalpoint;
	}
}
