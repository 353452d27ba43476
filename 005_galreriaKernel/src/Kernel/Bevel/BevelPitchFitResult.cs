/*
 * Extends the pitch fit result with an original point, which the copy constructor carries over
 * after the base copy.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel {
	public class TBevelPitchFitResult : TPitchFitResult {
		public TVector3D Originalpoint;

		public TBevelPitchFitResult() { }

		public TBevelPitchFitResult(TBevelPitchFitResult ASource)
			: base(ASource) {
			Originalpoint = ASource.Originalpoint;
		}
	}
}
