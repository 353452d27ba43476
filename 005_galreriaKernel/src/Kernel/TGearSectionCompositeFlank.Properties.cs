using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
	public partial class TGearSectionCompositeFlank
	{
		public TGearNominals Nominals { get; private set; }

		public TFlankDirection FlankDirection { get; private set; }

		public int CountingNo { get; private set; }

		/// <summary>
		/// evaluation mode of the involute fit over all sections
		/// </summary>
		public EvalMode FlankEvalMode { get; private set; }

		/// <summary>
		/// Component in which F is expressed; it also selects the 1/sin or 1/cos scaling used in
		/// the waviness and ffsigma evaluation.
		/// </summary>
		public TDeviationDirection DeviationDirection { get; private set; }

		/// <summary>
		/// Only "linear" in the regression node selects slope subtraction; anything else gives
		/// parabolic.
		/// </summary>
		public CompositeMode RegressionMode { get; private set; }

		/// <summary>
		/// regression and extension window of the base range (diameter and height)
		/// </summary>
		public TInterval2D Regression { get; private set; }

		public TInterval2D Extension { get; private set; }

		/// <summary>
		/// Points with none of the masked status flags set; DoBasicEvaluation recomputes it after
		/// filtering and again after the final fit.
		/// </summary>
		public int ValidPoints { get; private set; }

		/// <summary>
		/// root mean square of the deviations in deviation direction
		/// </summary>
		public double SigmaDevDirection { get; private set; }

		/// <summary>
		/// coefficients of the plane and of the quadric fitted over the flank (see <see cref="CommonMath.RegressionFunc3D"/>)
		/// </summary>
		public double[] PlanarFit_2D { get; private set; }

		public double[] ParabolicFit_2D { get; private set; }

		/// <summary>
		/// the deviation lines (one per section) for the waviness analysis
		/// </summary>
		public List<TFlankDeviationInfo> WavinessLines { get; private set; }

		public List<int> SourceIDList { get; private set; }
	}
}
