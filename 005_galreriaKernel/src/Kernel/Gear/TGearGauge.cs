using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
	public partial class TGearGauge
	{
		protected TGearNominals Nominals { get; private set; }

		/// <summary>
		/// the objects (profile, lead...) whose points are fitted together as one gauge
		/// </summary>
		protected IEnumerable<TCommonRootObject> SourcePOs { get; private set; }

		public TGaugeFit GaugeFitMode { get; protected set; }

		public TGaugeFitOption GaugeFitOptions { get; protected set; }

		public double ToothAngle { get; protected set; }

		public TMatrix3x3 FitRotation { get; protected set; }

		public TVector3D FitCenter { get; protected set; }

		public double Z00 { get; protected set; }

		protected TTransformationInfo AxisTransformationInfo { get; set; }

		/// <summary>
		/// bearing curve: material ratio (x) over the depth (y)
		/// </summary>
		protected TVector2D[] BearingCurve;

		public TGearGauge(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TGearNominals ANominals, string AName = "gauge", IEnumerable<TCommonRootObject> ASourceObjects = null)
			: base(AWorkpiece, AObjectManager, AName)
		{
			Nominals = ANominals;
			// The sources are taken into a new list, and null gives an empty list.
			SourcePOs = ASourceObjects?.ToList() ?? new List<TCommonRootObject>();
			// Starts as an empty array so it is never null.
			BearingCurve = new TVector2D[0];
		}
	}
}
