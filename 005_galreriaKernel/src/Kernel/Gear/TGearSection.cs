/*
 * Base class for one measured section of a gear flank, either lead or profile. The constructor
 * picks up imported deviations when the base object's results node has a non-empty mka_data
 * attribute. CopyPoints builds transformed point results from the base object's measuring points.
 * FilterPoints runs a fixed sequence, and subclasses supply the option node, the sort order and
 * the gap, filter and outlier step.
 */
using MSXML2;
using System;
using Zenlelio.DortaRa;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;


namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
	public abstract class TGearSection : TCommonSection<TInvolutePointResult>
	{
		public TGearSectionCompositeFlank ParentTopography => _ParentTopography as TGearSectionCompositeFlank;
		public EvalMode FlankEvalMode { get; protected set; }
		public TFlankDeviationInfo ImportedDeviations { get; protected set; }

		public TGearSection(TGearSectionCompositeFlank AParentTopography, TCommonRootPointResultsObject<TInvolutePointResult> ABaseObject)
			: base(AParentTopography, ABaseObject)
		{
			this.ImportedDeviations = null;
			if (!(ABaseObject.ResultsNode.GetAttributeValue("mka_data", "", null).IsNullOrEmpty()))
			{
				this.ImportedDeviations = (ABaseObject as TGearSurfacePointobject).ImportData;
			}
		}

		public override void CopyPoints(ITransformation ATransformation)
		{
			var xMeasuringPoints = _BaseObject.MeasuringPoints;
			if (xMeasuringPoints is null) return;

			// The array is resized to exactly the measuring-point count, so entries from an
			// earlier copy are dropped. When MeasuringPoints is null, the previous array is left
			// as it was.
			Array.Resize(ref _Points, xMeasuringPoints.Count);
			for (int i = 0; i < xMeasuringPoints.Count; i++)
			{
				_Points[i] = new TInvolutePointResult(xMeasuringPoints[i]);
				_Points[i].XYZ = ATransformation.Transform(_Points[i].XYZ);
				// TransformedXYZ gets its own vector, built from the already transformed XYZ.
				_Points[i].TransformedXYZ = new TVector3D(_Points[i].XYZ);
			}
		}

		protected abstract IXMLDOMNode getFilterNode();
		protected abstract void sortPoints();
		protected abstract TErrorInfo doFilterAndOutlier(IXMLDOMNode sortOptionNode, double ARadiusbase, double ABetabase);


		public override TErrorInfo FilterPoints(double ARadiusbase, double ABetabase)
		{
			IXMLDOMNode xOptionNode = getFilterNode();
			// A null option node skips sorting and filtering and returns null, the same value the
			// subclasses return on success.
			if (xOptionNode is null) return null;

			sortPoints();
			return doFilterAndOutlier(xOptionNode, ARadiusbase, ABetabase);
		}
	}
}
