/*
 * Point-based bevel flank evaluation whose subclasses supply arc setup, point sorting and a scan
 * type check. Init reads the deviation direction and seeds a flank fit from the nominal flank
 * parameters. The basic evaluation can run a sort, duplicate, gap, filter and outlier pass,
 * refitting between steps. It then runs a final fit with EvalMode and writes the fitted angle and
 * the tooth counting number to the results node. The resulting points can be stored as XML or
 * handed to callers that ask for this counting number and flank.
 */
using System;
using System.Linq;

using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
	public abstract class TBevelFlankPointobject : TBevelFlankEvaluation, IGetFlankPoints
	{
		protected TBevelFlankFitResult _FlankFit;

		protected BevelEvaluationMask EvalMode { get; set; }

		/// <summary>
		/// nominal grid point the fit is referred to
		/// </summary>
		public TBevelPointResult FitReferencePoint { get; protected set; }

		public double PhiFit { get; protected set; }

		public int CountingNo { get; protected set; }

		protected TBevelFlankPointobject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TBevelNominals ANominals, string AName)
			: base(AWorkpiece, AObjectManager, ANominals, AName)
		{
			// _Points stays null until DoCopyPoints builds it, and a transformation reset returns
			// it to null.
			this._Points = null;

			// Offset is the mask the final fit uses unless a subclass sets another.
			this.EvalMode = BevelEvaluationMask.Offset;
		}

		protected abstract void DoSetBogen();

		protected abstract WorkpieceResult DoSortPoints();

		protected abstract TErrorInfo DoCheckScanType();

		public override WorkpieceResult DoResetEvaluation(ResetEvaluation AResetEvaluation)
		{
			WorkpieceResult workpieceResult;

			if ((workpieceResult = base.DoResetEvaluation(AResetEvaluation)).IsNotOK())
				return workpieceResult;

			// Only a transformation reset discards the points and clears
			// PointTransformationStatus; other reset flags keep both.
			if (AResetEvaluation.HasFlag(ResetEvaluation.TransformationInfo))
			{
				this._Points = null;

				this.PointTransformationStatus = PointTransformationSteps.None;
			}

			return WorkpieceResult.NoError;
		}

		protected override WorkpieceResult DoInit_ReadEvaluationInfo()
		{
			WorkpieceResult workpieceResult = WorkpieceResult.NoError;
			if ((workpieceResult = base.DoInit_ReadEvaluationInfo()).IsNotOK())
				return workpieceResult;

			IXMLDOMNode options = this.EvaluationNode.GetNode("options");
			// A missing option defaults to "normal", and unrecognised text falls back to Normal
			// with a logged warning.
			this.DeviationDirection = DeviationDirectionExtension.TryConvertToDeviationDirection(DOMDatastore.GetOption(options, "deviation_direction", "normal"), TDeviationDirection.Normal, (item) =>
					{
						Workpiece.Logger?.Warn("invalid value: '" + item + "' for options.option.deviation_direction. fallback to: '" + "normal" + "'");
					}
				);
			// A flank whose nominal parameters failed cannot be fitted, so init stops with
			// InvalidNominalParameter.
			if (this.FlankNominals.NominalFlankParameter.Status == BevelEvaluationMask.NominalFailure)
				return WorkpieceResult.InvalidNominalParameter;

			this._FlankFit = new TBevelFlankFitResult(this.FlankNominals.NominalFlankParameter)
			{
				FitMode = BevelEvaluationMask.PolynomBase
			};
			return WorkpieceResult.NoError;
		}

		protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
		{
			TErrorInfo error_info;
			BevelEvaluationMask bevel_mask = BevelEvaluationMask.Offset;

			// Statuses are reset before any of the steps below set Skip or Outlier flags.
			this._Points.ResetStatus();

			// The default "-1" stands for no preset counting number.
			String counting_no = DOMDocumentExtension.GetAttributeValue(this.ResultsNode, "counting_no", "-1");

			// The whole sort and filter block runs only when the sort_and_filter option exists and
			// is enabled.
			IXMLDOMNode outlierfilter = this.EvaluationNode.GetNode("options/option[@name='sort_and_filter']").WhereIsEnabled();

			if (outlierfilter != null)
			{
				// The first fit runs on the unsorted points with the Offset mask; bevel_mask is
				// passed by ref and reused by the second fit.
				if ((error_info = BevelMath.KugelEvolventenFlaeche2015(this.FlankNominals, ref bevel_mask, this._Points, this._FlankFit, null)) != null)
					return this.ResultsNode.SetErrorInfo(this.Workpiece?.Logger, error_info.Message, error_info.GUID, error_info.WorkpieceResult);

				this.DoSortPoints();

				// The loop starts at 1 so each point has a predecessor. After sorting, a point
				// within 1e-13 of the previous point's original position is marked Skip, so only
				// the first of two coinciding neighbours stays.
				for (int i = 1, l = this._Points.Count(); i < l; i++)
				{
					if (this._Points[i].OriginalXYZ.Distance(this._Points[i - 1].OriginalXYZ) < 1e-13)
						this._Points[i].SetFlags(StatusMask.Skip);
				}

				if ((error_info = BevelMath.KugelEvolventenFlaeche2015(this.FlankNominals, ref bevel_mask, this._Points, this._FlankFit, null)) != null)
					return this.ResultsNode.SetErrorInfo(this.Workpiece?.Logger, error_info.Message, error_info.GUID, error_info.WorkpieceResult);

				var filter_node = outlierfilter.GetNode("parameter[@name='filter']").WhereIsEnabled();
				var outlier_node = outlierfilter.GetNode("parameter[@name='eliminate_outliers']").WhereIsEnabled();

				if ((filter_node != null) || (outlier_node != null))
				{
					// DoSetBogen runs only when filtering or outlier removal is enabled, before
					// gaps are marked.
					this.DoSetBogen();

					IXMLDOMElement filter_results = this.ResultsNode.AddElement("filter");
					// Filtering and outlier removal run only if gap marking returned no error.
					if ((error_info = GalreriaCommon.DoMarkGaps(this._Points, filter_node, filter_results)) == null)
						error_info = GalreriaCommon.DoFilterAndOutlier(this._Points, filter_node, outlier_node, filter_results, 0.0);

					if (error_info != null)
					{
						this.ResultsNode.SetErrorInfo(this.Workpiece?.Logger, error_info.Message, error_info.GUID, error_info.WorkpieceResult);
						// An EvaluationError is recorded but evaluation continues; any other error
						// ends it here.
						if (error_info.WorkpieceResult != WorkpieceResult.EvaluationError)
							return error_info.WorkpieceResult;
					}

					// At least one point must remain that is neither skipped nor an outlier.
					if (this._Points.Where(item => !item.Status.TestOneFlag(StatusMask.Skip | StatusMask.Outlier)).Count() < 1)
						return WorkpieceResult.EvaluationError;
				}
			}

			bevel_mask = this.EvalMode;

			// The final fit uses FitReferencePoint, unlike the earlier fits, which pass null.
			if ((error_info = BevelMath.KugelEvolventenFlaeche2015(this.FlankNominals, ref bevel_mask, this._Points, this._FlankFit, this.FitReferencePoint)) != null)
				return this.ResultsNode.SetErrorInfo(this.Workpiece?.Logger, error_info.Message, error_info.GUID, error_info.WorkpieceResult);

			// RadToDeg shows PhiFit is in radians; the results node gets the normalised angle in
			// degrees.
			this.ResultsNode.SetValue("phi_baseN", CommonMath.RadToDeg(CommonMath.NormalizeAngle(this._FlankFit.PhiFit, false)));
			this.PhiFit = this._FlankFit.PhiFit;

			this._Points.Set_F_InDeviationDirection(this.DeviationDirection);


			int counting;
			if (int.TryParse(counting_no, out counting ))
			{
				if (counting != -1)
					counting = this.Nominals.DoShiftIndex(counting-1, this.Nominals.TeethCountingGaps == TCountingType.Gaps, true) + 1;

				var feel_angle = Nominals.DoCalculateTeethCountingAngle(this.FlankDirection, this._FlankFit.PhiFit, counting);

				// The counting index comes from the flank angle, then is shifted and made 1-based.
				this.CountingNo = this.Nominals.CalculateCountingIndex(feel_angle, double.NaN);

				this.CountingNo = this.Nominals.DoShiftIndex(this.CountingNo, this.Nominals.TeethCountingGaps == TCountingType.Gaps, false) + 1;

				this.ResultsNode.SetValue("counting_no", this.CountingNo);

				// Only a positive preset that disagrees with the calculated number is warned
				// about.
				if ((counting > 0) && (counting != this.CountingNo))
					this.Workpiece.Logger?.Warn("preset counting number (" + counting + ") does not match calculated counting number (" + this.CountingNo + ")");
			}
			else
				this.ResultsNode.SetValue("counting_no", counting_no);

			return WorkpieceResult.NoError;
		}

		protected override void DoStorePoints(bool AStoreAllPoints)
		{
			Int32 points_count = this._Points.Length;

			// pointscount holds the full count even when AStoreAllPoints is false and no points
			// are written.
			IXMLDOMNode measuring_points = this.ResultsNode.AddElement("measuring_points").SetAttributeValue("pointscount", points_count);

			if (AStoreAllPoints)
			{
				for (int i = 0; i < points_count; i++)
					this._Points[i].Store(measuring_points, false);
			}
		}

		public CommonResult GetFlankPoints(int ACounting, TFlankDirection AFlankDirection, out IPointResultsNX ACollectPointsNX, TInterval ADiameterRange, TInterval AHeightRange)
		{
			// A mismatch still returns NoError, with null points, so callers must test the points
			// rather than the result.
			if ((this.CountingNo != ACounting) || (this.FlankDirection != AFlankDirection))
			{
				ACollectPointsNX = null;
				return CommonResult.NoError;
			}

			// Only points inside both the diameter and the height range are returned.
			ACollectPointsNX = this._Points.GetPoints(ADiameterRange, AHeightRange);

			return CommonResult.NoError;
		}
		
	}
}
