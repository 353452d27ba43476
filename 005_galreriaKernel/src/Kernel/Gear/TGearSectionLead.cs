/*
 * Lead-direction section. It chooses which sort_and_filter options apply, orders points with the
 * lead sorting function, then marks gaps and filters, reporting under the parent's results
 * filter/leads node.
 */
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
	public class TGearSectionLead : TGearSection
	{
		public TGearSectionLead(TGearSectionCompositeFlank AParentTopography, TCommonRootPointResultsObject<TInvolutePointResult> ABaseObject)
			: base(AParentTopography, ABaseObject)
		{
			FlankEvalMode = EvalMode.FitLead;
		}
		protected override IXMLDOMNode getFilterNode()
		{
			IXMLDOMNode xSortOptionNode = DOMDatastore.GetOptionNode(ParentTopography.EvaluationNode.GetNode("options"), "sort_and_filter");
			// When the flank-level options set individual_filter, the section's own evaluation
			// options are used as a whole and the lead_section split below is skipped.
			if (xSortOptionNode is object && DOMDatastore.GetParameter(xSortOptionNode, "individual_filter", false))
			{
				return DOMDatastore.GetOptionNode(_BaseObject.EvaluationNode.GetNode("options"), "sort_and_filter");
			}
			// Otherwise the lead_section sub-node of the shared options applies, or the shared
			// options node itself when there is no such sub-node.
			IXMLDOMNode xTreeCrown = DOMDatastore.GetParameterNode(xSortOptionNode, "lead_section");
			if (xTreeCrown == null) xTreeCrown = xSortOptionNode;

			return xTreeCrown;
		}

		protected override void sortPoints()
		{
			Points.SortPoints(TGearLead.PointSortingAccessFunc, PointAcquisitionCharakteristic.Scanning);
		}

		protected override TErrorInfo doFilterAndOutlier(IXMLDOMNode sortOptionNode, double ARadiusbase, double ABetabase)
		{
			IXMLDOMNode xFilter = sortOptionNode.GetParameterNode("filter");
			IXMLDOMNode xEliminateOutliers = sortOptionNode.GetParameterNode("eliminate_outliers");
			IXMLDOMNode xReportResults = ParentTopography.ResultsNode.GetNodeExt("filter", createIfMissing: true, removeIfPresent: false).
								 GetNodeExt("leads", createIfMissing: true, removeIfPresent: false);
			TErrorInfo retval;

			// A filter basis of reference filters over height. Any other value, including the
			// curve_path default, filters along the projected lead.
			if (xFilter.GetParameter("basis", "curve_path") == "reference")
			{
				Points.SetBogen(FilterMode.fmFilterHeight, ARadiusbase, ABetabase);
			}
			else
			{
				Points.SetBogen(FilterMode.fmFilterProjectedLead, ARadiusbase, ABetabase);
			}
			// Filtering and outlier removal run only when gap marking returns null, so an error
			// from gap marking is returned unchanged.
			retval = Points.DoMarkGaps(xFilter, xReportResults);
			if (retval == null)
			{
				retval = Points.DoFilterAndOutlier(xFilter, xEliminateOutliers, xReportResults);
			}
			return retval;
		}
	}
}
