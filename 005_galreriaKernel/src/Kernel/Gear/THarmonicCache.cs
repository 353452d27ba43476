/*
 * Holds harmonic results per flank. A pair returns the cache for the right or left flank, and each
 * cache carries one result for the radius base and one for the beta base.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{

	public class THarmonicPair
	{
		public TGearHarmonicCache this[TFlankDirection AFlankDirection]
		{
			get
			{
				if (AFlankDirection == TFlankDirection.Right) return _Right;
				if (AFlankDirection == TFlankDirection.Left) return _Left;
				// Any direction other than Right or Left yields null rather than an error.
				return null;
			}
		}

		private readonly TGearHarmonicCache _Right;
		private readonly TGearHarmonicCache _Left;

		public THarmonicPair(TGearHarmonicCache AHarmonicRight, TGearHarmonicCache AHarmonicLeft)
		{
			_Right = AHarmonicRight;
			_Left = AHarmonicLeft;
		}
	}

	public class TGearHarmonicCache
	{
		public THarmonicResult Harmonics_RadiusBase;
		public THarmonicResult Harmonics_BetaBase;

		public TGearHarmonicCache(THarmonicResult AHarmonics_RadiusBase, THarmonicResult AHarmonics_BetaBase)
		{
			Harmonics_RadiusBase = AHarmonics_RadiusBase;
			Harmonics_BetaBase = AHarmonics_BetaBase;
		}
	}

}
