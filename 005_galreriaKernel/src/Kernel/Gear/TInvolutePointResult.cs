/*
 * A point result extended by the angles Alpha and Zeta. It can be copied from another result,
 * built from a measuring point, or created empty. ToString writes Alpha, Zeta, CurveLengthPos, FN,
 * F and Status in fixed-width columns.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
	public class TInvolutePointResult : TPointResult, IInvolutePointResult
	{
		public double Alpha { get; set; }
		public double Zeta { get; set; }

		public override string ToString()
		{
			string LTemp = string.Format("AZCF:{0,12:F6};{1,12:F6};{2,12:F7};{3,12:F9};{4,12:F9} Sts:{5}",
				this.Alpha, this.Zeta, this.CurveLengthPos, this.FN, this.F, this.Status);
			return LTemp;
		}

		public TInvolutePointResult(TInvolutePointResult ASource) : base(ASource)
		{
			this.Alpha = ASource.Alpha;
			this.Zeta = ASource.Zeta;

			// F, CurveLengthPos and Status are set here as well as whatever the base copy
			// constructor already sets.
			this.F = ASource.F;

			this.CurveLengthPos = ASource.CurveLengthPos;
			this.Status = ASource.Status;
		}

		public TInvolutePointResult(TMeasuringPoint ASource) : base(ASource)
		{
			// Computed values stay NaN until an evaluation fills them, and only the status comes
			// from the measurement.
			this.Alpha = double.NaN;
			this.Zeta = double.NaN;
			this.F = double.NaN;
			this.CurveLengthPos = double.NaN;
			this.Status = ASource.Status;
		}

		/// <summary>
		/// Status is left as the base constructor sets it.
		/// </summary>
		public TInvolutePointResult() : base()
		{
			this.Alpha = double.NaN;
			this.Zeta = double.NaN;
			this.F = double.NaN;
			this.CurveLengthPos = double.NaN;
		}

	}
}
