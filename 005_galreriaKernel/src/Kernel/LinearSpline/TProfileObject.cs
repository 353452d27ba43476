/*
 * Serves as the abstract base for a linear-spline flank object. It reads options from the
 * evaluation XML, fits its measured points to the nominal model, then filters and sorts them.
 * Results go to the results node. DoBasicEvaluation gets bounds from the subclass and calls
 * LinearSplineflaeche2021, optionally together with the points of a paired opposite flank so tooth
 * thickness and offset are fitted too. After that it lets the subclass assign curve positions and
 * runs the optional gap, filter and outlier marking before fitting again. Finally it derives
 * per-point deviations, the counting number and the offset. The offset is written back into the
 * shared Nominals. DoInit_ReadEvaluationInfo must run first, since it sets the pairing option used
 * here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline
{
	public abstract class
	TLinearSplinePointObject : TLinearSplineFlankPointResultObject,
							   IGetFlankPoints
	{
		protected bool _RegressionWithWeight;
		/// <summary>
		/// An empty value disables pairing, "group" pairs by the group attribute, and any other
		/// non-empty value pairs by counting number.
		/// </summary>
		protected string _ToothPairOption;

		/// <summary>
		/// The subclass assigns CurveLengthPos to the points here; it is called after the first fit
		/// and before sorting.
		/// </summary>
		protected abstract void DoSetBogen();

		/// <summary>
		/// Supplies the radius and zeta bounds for every fit, and any result other than NoError
		/// aborts evaluation.
		/// </summary>
		protected abstract WorkpieceResult DoGetActiveTestRange(out TInterval radius, out TInterval zeta);

		public int ToothIndex { get; protected set; }

		protected
		TLinearSplinePointObject(TCommonRootWorkpiece AWorkpiece,
								  TObjectManager<TCommonRootObject> AObjectManager,
								  TLinearSplineNominals ANominals,
								  String AName)
			: base(AWorkpiece, AObjectManager, ANominals, AName)
		{
			 _Points = null;
			 _RegressionWithWeight = false;
			 ToothIndex = -1;
			 _ToothPairOption = "";
		}

		protected
		TLinearSplinePointObject(TLinearSplinePointObject ASourceObject)
			: base(ASourceObject)
		{
			 // The points, tooth index and pairing option are not taken from the source;
			 // evaluation fills them again.
			 _Points = null;
			 _RegressionWithWeight = ASourceObject._RegressionWithWeight;
			 ToothIndex = -1;
			 _ToothPairOption = "";
		}

		protected override WorkpieceResult DoInit_ReadEvaluationInfo()
		{
			WorkpieceResult skw=base.DoInit_ReadEvaluationInfo();

			if (skw.IsNotOK())
				return skw;

			IXMLDOMNode node = EvaluationNode.GetNode("options");

			// An unrecognised value falls back to Transverse and logs a warning.
			DeviationDirection
			  =node.GetOption("deviation_direction", "transverse")
				   .TryConvertToDeviationDirection(TDeviationDirection.Transverse,
									item => Workpiece.Logger?.Warn(
"invalid value: '" + item + "' for options.option.deviation_direction. fallback to: '" + "transverse" + "'"));
			_ToothPairOption = node.GetOption("tooth_pairing", "");

			return skw;
		}


		protected
		override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
		{
			TErrorInfo				errorInfo;
			WorkpieceResult			result				=
				DoGetActiveTestRange(out TInterval actboundsR
					,
						 out TInterval actboundsZ);

			if (result!=WorkpieceResult.NoError)
				return result;
			actboundsR.Normalize();
			actboundsZ.Normalize();

			TRotorFitResult  rotation  =new TRotorFitResult();
			// The fit starts with FitLead only, and pairing adds tooth thickness and offset for
			// one fit.
			RotorEvaluationMask rotorFlags =RotorEvaluationMask.FitLead; //  assert all nominal coordinates are correct, no calculations necessary

			if (_Points !=null){
				// Points with neither Left nor Right direction take this object's flank direction.
				foreach (TLinearSplinePointResult pt in _Points){
					TFlankDirection direction   =pt.FlankDirection;
					if (direction !=TFlankDirection.Left && direction !=TFlankDirection.Right)
						pt.FlankDirection=FlankDirection;
				}
			}
			_Points.ResetStatus();

			if (CommonMath.IsNaN(rotation.Offset)){
				rotation.Offset =Nominals.Offset;
				rotation.Status =RotorEvaluationMask.FitLead;
			}
			if (_ToothPairOption.Length > 0){
				TLinearSplinePointObject pObj=null;
				List <TLinearSplinePointResult> pList =new List <TLinearSplinePointResult>();
				List <TLinearSplinePointObject> objOthers =null;
				if (_ToothPairOption=="group"){
					// find other flank with same group attrebute
					int grp =ResultsNode.GetAttributeValue("group", -1);
					if (grp>=0)
						objOthers =Workpiece.SelectObjects(ResultsNode.nodeName + "[@group='" + grp + "']")
											.Select(obj => obj as TLinearSplinePointObject)
											.ToList();
				}
				else
					// find flank with different sign ("counting_no")
					objOthers =Workpiece.SelectObjects(ResultsNode.nodeName + "[@counting_no='" +
						   (Nominals.DoShiftIndex(ToothIndex
									, Nominals.TeethCountingGaps == TCountingType.Gaps
									, AShiftBackwards:false) +1) + "']")
						   .Select(obj => obj as TLinearSplinePointObject)
						   .ToList();

				if (objOthers !=null){
					// Each candidate other than this one is initialised. The last one whose flank
					// direction has the opposite sign, giving a negative product, becomes the
					// partner.
					foreach (TLinearSplinePointObject pt in objOthers){
						if (pt !=this)
							pt.DoInitEvaluation();
						if (pt.FlankDirection.AsInteger()*FlankDirection.AsInteger() < 0)
							pObj=pt;
					}
				}

				if (pObj !=null){
					// The partner's raw measuring points become fresh results, with NaN values and
					// the partner's flank direction, and are fitted together with this object's
					// points.
					pList =pObj.MeasuringPoints.Select(pt => new TLinearSplinePointResult(pt)).ToList();
					foreach (TLinearSplinePointResult pt in pList)
						pt.FlankDirection=pObj.FlankDirection;

					rotorFlags|=RotorEvaluationMask.Tooththickness|RotorEvaluationMask.Offset;
					errorInfo
						=LinearSplineMath.LinearSplineflaeche2021(Nominals,
										   rotorFlags,
										   _Points.Union(pList)
											  .ToArray(),
										   rotation,
										   actboundsR,
										   actboundsZ);
					// A warning is logged when the thickness deviation exceeds 10% of
					// ToothThicknessR0, e.g. 0.2 for a value of 2.0.
					if (Math.Abs(rotation.DTooth) >0.1*Nominals.ToothThicknessR0)
						Workpiece?.Logger.Warn("ID: " + ID
												+ " - Deviation of actual tooththickness or gapwidth to nominal model {3C37DBDD-D3A4-43F8-B9CB-C98759610A58}");
					// The extra flags are cleared so that the refit after filtering fits lead
					// only, while rotation keeps the offset and DTooth found here.
					rotorFlags&=~(RotorEvaluationMask.Tooththickness|RotorEvaluationMask.Offset);
				}
				else{
					errorInfo
						=LinearSplineMath.LinearSplineflaeche2021(Nominals, rotorFlags, _Points, rotation, actboundsR, actboundsZ);
				}
			}
			else{
				errorInfo
					=LinearSplineMath.LinearSplineflaeche2021(Nominals, rotorFlags, _Points, rotation, actboundsR, actboundsZ);
			}

			if (errorInfo !=null){
				return ResultsNode.SetErrorInfo(Workpiece?.Logger, errorInfo.Message, errorInfo.GUID, errorInfo.WorkpieceResult);
			}

			// Curve positions are needed before DoSortPoints orders the points.
			DoSetBogen();

			IXMLDOMNode filter =EvaluationNode.GetNode("options/option[@name='sort_and_filter']")
										  .WhereIsEnabled();

			if (filter !=null){
				IXMLDOMNode options  =filter.GetNode("parameter[@name='filter']").WhereIsEnabled();
				IXMLDOMNode eliminate=filter.GetNode("parameter[@name='eliminate_outliers']").WhereIsEnabled();

				DoSortPoints();

				if (options  !=null
					|| eliminate!=null
				){
					// Gap, filter and outlier details are written under a new "filter" element.
					IXMLDOMElement fltnode=ResultsNode.AddElement("filter");

					errorInfo=GalreriaCommon.DoMarkGaps(_Points, options, fltnode);
					if (errorInfo==null)
						errorInfo =GalreriaCommon.DoFilterAndOutlier(_Points, options, eliminate, fltnode);

					if (errorInfo !=null){
						ResultsNode.SetErrorInfo(Workpiece?.Logger,
												  errorInfo.Message,
												  errorInfo.GUID,
												  errorInfo.WorkpieceResult);

						// NotEnoughPoints is recorded but does not stop evaluation; the count
						// check below decides instead.
						if (errorInfo.WorkpieceResult !=WorkpieceResult.NotEnoughPoints)
							return errorInfo.WorkpieceResult;
					}
					// At least one point must remain that is not flagged Inaccessible, Outlier or
					// Gap.
					if (_Points.Where(item => !item.Status.TestOneFlag(StatusMask.Inaccessible
																		| StatusMask.Outlier
																		| StatusMask.Gap))
							   .Count() < 1)
						// at least one not automatically filtered point is necessary
						return WorkpieceResult.NotEnoughPoints;
				}
				else
					_Points.MarkGaps(0);

				// The second fit uses the sorted points with the flags just set.
				errorInfo=LinearSplineMath.LinearSplineflaeche2021(Nominals,
										rotorFlags,
										_Points,
										rotation,
										actboundsR,
										actboundsZ);

				if (errorInfo !=null)
					return ResultsNode.SetErrorInfo(Workpiece?.Logger,
							errorInfo.Message,
							errorInfo.GUID,
							errorInfo.WorkpieceResult);
			}
			// Without sort_and_filter, gaps are marked with 0, the same as in the branch without
			// filter parameters.
			if (filter==null)
				_Points.MarkGaps(0);

			ResultsNode.SetValue("measuring_points/@validpointscount", rotation.ValidPoints);

			// A copy of each point is projected with the final rotation, and only its FN is kept
			// as FN_unfiltered, so the point itself is unchanged.
			for (int i=0; i < _Points.Length; i++){
				TLinearSplinePointResult tmp =new TLinearSplinePointResult(_Points[i]);
				TLinearSplinePointResult fll =LinearSplineMath.Footpoint(Nominals, tmp, rotation);
				_Points[i].FN_unfiltered=fll.FN;
			}

			_Points.Set_F_InDeviationDirection(DeviationDirection);

			int counting;
			counting=ResultsNode.GetAttributeValue("counting_no", -1);
			// The one-based attribute is made zero-based, shifted backwards and made one-based
			// again. The value -1, meaning absent, is passed unchanged.
			if (counting !=-1){
				counting=Nominals.DoShiftIndex(counting - 1
									  , Nominals.TeethCountingGaps == TCountingType.Gaps
									  , AShiftBackwards:true) +1;
			}

			Nominals.DoCalculateRelativeAngle(rotation, counting);

			// The tooth index comes from the middle point, e.g. index 4 of 9, using its nominal
			// polar angle and z.
			int pos=_Points.Length/2;
			this.ToothIndex=Nominals.CalculateCountingIndex(_Points[pos].NominalXYZ.PolarAngle, _Points[pos].NominalXYZ[2]);
			ResultsNode.SetValue("counting_no"
							   , Nominals.DoShiftIndex(this.ToothIndex
									 , Nominals.TeethCountingGaps == TCountingType.Gaps
									 , AShiftBackwards:false) +1);
			ResultsNode.SetValue("offset", rotation.Offset);
			Nominals.Offset=rotation.Offset;
			// The pairwise deviation is written only when a paired fit produced a nonzero value.
			if (rotation.DTooth!=0)
				ResultsNode.SetValue("pairwise_tooth_thickness_deviation", rotation.DTooth); // addition for DIN 3990-8

			return WorkpieceResult.NoError;
		}

		protected
		WorkpieceResult DoSortPoints()
		{
			_Points.SortPoints();
			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Needed by <see cref="IGetFlankPoints"/>
		/// </summary>
		CommonResult IGetFlankPoints.GetFlankPoints(int           ACounting,
													TFlankDirection AFlankDirection,
													out IPointResultsNX ACollectPointsNX,
													TInterval         ADiameterRange,
													TInterval         AHeightRange)
		{
			new TMeasuringPointSet();
			ACollectPointsNX=null;
			// With no points, GeneralError is returned and the output stays null.
			if (_Points==null || (_Points.Count()==0))
				return CommonResult.GeneralError;
			double dist=_Points.First()
							   .TasterRadius;
			// When the first point's TasterRadius is below 0.1, the acceptance distance falls back
			// to TipRadius*Pitch/5.
			if (dist<0.1)
				dist=Nominals.TipRadius*Nominals.Pitch/5;
			// The selection keeps points on the requested flank whose one-based tooth number
			// ToothIndex+1 equals ACounting and whose |FN| is under the distance. If none match,
			// NoError is returned with a null output.
			var due=_Points.Where(item => item.FlankDirection.AsDouble()==AFlankDirection.AsDouble()
											&& ((item.ToothIndex+1)==ACounting)
											&& Math.Abs(item.FN)<dist);
			if (due.Count()>0)
				ACollectPointsNX =due.GetPoints(ADiameterRange, AHeightRange);
			return CommonResult.NoError;
		}
	}
}
