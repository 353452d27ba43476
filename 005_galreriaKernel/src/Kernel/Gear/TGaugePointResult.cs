/*
 * An involute point result that also records the tooth index and flank direction it belongs to.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
	public class TGaugePointResult : TInvolutePointResult
	{
		public int ToothIndex;

		/// <summary>
		/// The constructor does not set this, so a new instance starts at 0.
		/// </summary>
		public int ChangeCount;

		public TFlankDirection FlankDirection;

		public TGaugePointResult(TInvolutePointResult ASource, int AToothNo, TFlankDirection ADirection) :
			base(ASource)
		{
			this.ToothIndex = AToothNo;
			this.FlankDirection = ADirection;
		}

		public override string ToString()
		{
			// Prints the tooth index, padded to two digits, where the base ToString prints F.
			string LTemp = string.Format("AZCF:{0,12:F6};{1,12:F6};{2,12:F7};{3,12:F9};Tooth: {4,2:D2};Sts: {5}",
				this.Alpha, this.Zeta, this.CurveLengthPos, this.FN, this.ToothIndex, this.Status);
			return LTemp;
		}
	}
}
