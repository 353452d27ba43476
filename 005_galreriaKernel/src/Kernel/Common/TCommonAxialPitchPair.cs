/*
 * Evaluates extra gear features on a pair of right and left axial pitch objects: tooth thickness,
 * gap thickness, measurement over a single ball, base tangent length and a three-wire (M3R)
 * measurement, each read as enabled tasks from the evaluation XML. The first four are handed to
 * GalreriaAxialPitchPair helpers. M3R is computed here by matching this pair's ball centres with
 * those of a pair lying opposite across the axis. Ball centres come from CalculateBallposition,
 * which passes the two virtual hooks as delegates so derived modules supply the flank geometry.
 * When no opposite pair fits, temporary axial pitch objects and a pair are built from the selected
 * objects' points, evaluated, and removed again in a finally block.
 */
using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
	public abstract class TCommonAxialPitchPair<PitchType, NominalsType, PointResultType> : TCommonPitchPair<PitchType, NominalsType, PointResultType>, ICalculateAxialPitchPair_BallPositions
	where PitchType : TCommonRootPointResultsObject<PointResultType>, IGetPitchParameter
	where NominalsType : TCylindricNominals
	where PointResultType : IFitPoint
	{
		protected TCommonAxialPitchPair(TCommonRootWorkpiece AWorkpiece,
			TObjectManager<TCommonRootObject> AObjectManager,
		NominalsType ANominals,
		int AGeneratedbyTaskID,
		PitchType APitchObjectRight,
		PitchType APitchObjectLeft) : base(AWorkpiece, AObjectManager, ANominals, AGeneratedbyTaskID, APitchObjectRight, APitchObjectLeft, "axial_pitch_pair") { }

		/// <summary>
		/// center of a ball of the given diameter touching the right and left flank measured at the indexes, at the height AZ00;
		/// a module without that geometry has none
		/// </summary>
		protected virtual TVector3D DoCalculateBallPosition(int ARightIndex, int ALeftIndex, double ABallDiameter, double AZ00)
		{
			return TVector3D.NaN;
		}

		/// <summary>
		/// center and diameter of the probe ball that measured the right and left flank at the indexes in one touch; none by default
		/// </summary>
		protected virtual TVector3D DoCalculateBallPositionByProbe(int ARightIndex, int ALeftIndex, out double ABallDiameter)
		{
			ABallDiameter = double.NaN;
			return TVector3D.NaN;
		}

		/// <summary>
		/// Runs every enabled task of each kind in a fixed order. It returns NoError whatever the
		/// individual task calls return.
		/// </summary>
		protected override WorkpieceResult DoAdditionalEvaluations()
		{
			// Every task below needs both flanks, so a pair missing either one is skipped without
			// an error.
			if (Pitch.Left == null || Pitch.Right == null)
				return WorkpieceResult.NoError;
			foreach (var task in EvaluationNode.GetNodes("tasks/task[@type='calculate tooth_thickness']").WhereIsEnabled())
				GalreriaAxialPitchPair.DoCalculateTooththickness(task, this, Nominals, Pitch.Left, Pitch.Right);
			foreach (var task in EvaluationNode.GetNodes("tasks/task[@type='calculate gap_thickness']").WhereIsEnabled())
				GalreriaAxialPitchPair.DoCalculateGapthickness(task, this, Nominals, Pitch.Left, Pitch.Right);
			foreach (var task in EvaluationNode.GetNodes("tasks/task[@type='calculate measurement_over_ball_single']").WhereIsEnabled())
				GalreriaAxialPitchPair.DoCalculateMeasurementOverBallSingle(task, this, Nominals, Pitch.Left, Pitch.Right, new GalreriaAxialPitchPair.BallPosition(DoCalculateBallPosition), new GalreriaAxialPitchPair.BallPositionByProbe(DoCalculateBallPositionByProbe));
			foreach (var task in EvaluationNode.GetNodes("tasks/task[@type='calculate base_tangent_length']").WhereIsEnabled())
				GalreriaAxialPitchPair.DoCalculateBaseTangentLength(task, this, Nominals, Pitch.Left, Pitch.Right);
			foreach (var task in EvaluationNode.GetNodes("tasks/task[@type='calculate three_wire_measurement']").WhereIsEnabled())
				DoCalculateM3R(Workpiece, task, Nominals);

			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Writes the per-ball three-wire measures under the M3R feature and their spread (max
		/// minus min) under RM3R. Failures are written as error info on the M3R feature node.
		/// </summary>
		protected WorkpieceResult DoCalculateM3R(TCommonRootWorkpiece ARootWorkpiece, IXMLDOMNode ATaskNode, NominalsType ANominals)
		{
			// Declared outside the try so the finally block can remove whatever temporary objects
			// were created before an early return.
			IObjectNX PairObject0 = null;
			IObjectNX PairObject1 = null;
			IObjectNX OppositePair = null;
			bool BackPairCreated = false;

			try
			{
				IXMLDOMNode FeatureNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, this.ResultsNode,DOMDatastore.GetFeatureNode(ATaskNode, "M3R"));
				IXMLDOMNode DeltaFeatureNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, this.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "RM3R"));

				// Nothing is computed when neither feature is requested by the task.
				if (FeatureNode == null && DeltaFeatureNode == null)
					return WorkpieceResult.NoError;

				// With pitch_double set, the pin diameter may stay NaN, because it is passed by
				// ref into the ball position calculation and written out as
				// diameter_of_measuring_pin. Without it, a positive diameter is required.
				bool APitchDouble = DOMDatastore.GetOption(ATaskNode, "pitch_double", false);
				double ADiameter = DOMDatastore.GetOption(ATaskNode, "diameter_of_pin", Double.NaN);
				var OppositePitchOptionNode = DOMDatastore.GetOptionNode(ATaskNode, "opposite_axial_pitch");
				var PairPath = DOMDatastore.GetParameter(OppositePitchOptionNode, "path", "axial_pitch_pair|lead");
				var HeightRange = GalreriaCommon.GetParameterHeightIntervall(
					OppositePitchOptionNode,
					"height_range",
					TInterval.Infinity);

				if (!APitchDouble)
				{
					if (Double.IsNaN(ADiameter) || ADiameter <= 0)
						return DOMDatastore.SetErrorInfo(FeatureNode, ARootWorkpiece, "invalid nominal_data(ball diameter)", "{8464C681-58AC-4ED0-AAAD-D4988D41AC2F}", ATaskNode, WorkpieceResult.GeneralError);
				}

				// Own pair excluded; materialised now so later enumerations see only these
				// objects, not the temporary ones added further down.
				IEnumerable<TCommonRootObject> BackPairs = ARootWorkpiece.SelectObjects(PairPath).Where(po => po.ID != this.ID).ToArray();
				IList<TVector3D> CurBallPositions = CalculateBallposition(Double.NaN, ref ADiameter, APitchDouble, out double CurPlaneAngle);

				double[] CurRaiuses = CurBallPositions.Select(item => item.Radius).ToArray();

				IList<TVector3D> BackBallPositions = null;
				double BackPlaneAngle = Double.NaN;
				int BackPairId = 0;
				// Only a candidate whose plane angle lies within pi/10 (18°) of exactly opposite
				// is accepted, and the closest wins. Example: current 0.2 rad, candidate 3.3 rad
				// gives |3.1 - pi| ≈ 0.042, below 0.314, so it qualifies.
				double BackPairDelta = Math.PI / 10;
				bool HasLeadAxis = false;
				foreach (var BackPair in BackPairs)
				{
					if (BackPair is ICalculateAxialPitchPair_BallPositions ABackPair)
					{
						// Each candidate works on its own copy of the diameter, since the call may
						// change it; only the chosen candidate's value is kept.
						double BackPairDiameter = ADiameter;
						var BackPairBallPositions = ABackPair.CalculateBallposition(Double.NaN, ref BackPairDiameter, APitchDouble, out double BackPairPlaneAngle);
						var RadDelta = Math.Abs(CommonMath.NormalizeAngle(BackPairPlaneAngle - CurPlaneAngle, false) - Math.PI);
						if (BackPairDelta > RadDelta)
						{
							BackPairDelta = RadDelta;
							BackPairId = BackPair.ID;
							BackBallPositions = BackPairBallPositions;
							BackPlaneAngle = BackPairPlaneAngle;
							ADiameter = BackPairDiameter;
						}
					}
					else
						HasLeadAxis = true;
				}
				// An opposite pair is built only when no existing pair qualified and such point
				// sources exist.
				if (BackPairId <= 0 && HasLeadAxis)
				{
					// generate opposite axial pitch pair
					BackPairCreated = true;
					double BackPlaneAngle_2 = CommonMath.NormalizeAngle(CurPlaneAngle + Math.PI, false);
					// Despite its name, this is an angular window of ±0.05·pi (±9°) around the
					// opposite plane angle, used to pick points.
					var BackHeightInterval = new TInterval(BackPlaneAngle_2 - 0.05 * Math.PI, BackPlaneAngle_2 + 0.05 * Math.PI);

					var DiameterInterval = new TInterval(2 * ANominals.RootRadius, 2 * ANominals.TipRadius);

					PairObject0 = ARootWorkpiece.AddObject("axial_pitch");
					PairObject0.ResultsNode.SetAttributeValue("direction", "right");
					// Only right-direction objects feed the right temporary pitch; the left one
					// below is filled the same way from left-direction objects.
					IEnumerable<TCommonRootObject> BackPointObjects = BackPairs.Where(po => po.ResultsNode.GetAttributeValue("direction", "") == "right");
					PointObjectCollector.DoCollectAxialPitchPoints(ANominals.Axialpitch,
						PairObject0 as IMeasuringPointsNX,
						BackPointObjects,
						2 * ANominals.ReferenceRadius,
						DiameterInterval,
						HeightRange,
						BackPlaneAngle_2,
						BackHeightInterval);

					// Evaluates just the new object, selected by its generated id.
					if (ARootWorkpiece.DoEvaluateObjectList(ARootWorkpiece.SelectObjects($"axial_pitch[@id='{PairObject0.ID.ToString()}']"), EvaluationStage.Full, "evaluation.additionals") != WorkpieceResult.NoError)
						return DOMDatastore.SetErrorInfo(FeatureNode, ARootWorkpiece, "right axial_pitch 180° not generated!", "{18ECEFDD-1C37-4DAE-BEE0-1E3B1BBA9487}", ATaskNode, WorkpieceResult.EvaluationError);

					PairObject1 = ARootWorkpiece.AddObject("axial_pitch");
					PairObject1.ResultsNode.SetAttributeValue("direction", "left");
					BackPointObjects = BackPairs.Where(po => po.ResultsNode.GetAttributeValue("direction", "") == "left");
					PointObjectCollector.DoCollectAxialPitchPoints(ANominals.Axialpitch,
						PairObject1 as IMeasuringPointsNX,
						BackPointObjects,
						2 * ANominals.ReferenceRadius,
						DiameterInterval,
						HeightRange,
						BackPlaneAngle_2,
						BackHeightInterval);

					if (ARootWorkpiece.DoEvaluateObjectList(ARootWorkpiece.SelectObjects($"axial_pitch[@id='{PairObject1.ID.ToString()}']"), EvaluationStage.Full, "evaluation.additionals") != WorkpieceResult.NoError)
						return DOMDatastore.SetErrorInfo(FeatureNode, ARootWorkpiece, "left axial_pitch 180° not generated!", "{862D6A0C-CB7E-4919-BA5A-DCF7E28BD323}", ATaskNode, WorkpieceResult.EvaluationError);

					OppositePair = ARootWorkpiece.AddPair("axial_pitch_pair",
						PairObject1,
						PairObject0);

					// If the created pair is not of this generic type, the back positions stay
					// null and the check below reports the error.
					if (OppositePair is TCommonAxialPitchPair<PitchType, NominalsType, PointResultType> AOppositePair)
					{
						BackBallPositions = AOppositePair.CalculateBallposition(Double.NaN, ref ADiameter, false, out BackPlaneAngle);
					}
					if (BackBallPositions.IsNullOrEmpty())
						return DOMDatastore.SetErrorInfo(FeatureNode, ARootWorkpiece, "ball positions axial_pitch 180° not calculated!", "{24AFD15A-F9DC-4014-BFEB-508DEAEED7ED}", ATaskNode, WorkpieceResult.EvaluationError);
				}

				if (CurBallPositions.IsNullOrEmpty() || BackBallPositions.IsNullOrEmpty())
					return DOMDatastore.SetErrorInfo(FeatureNode, ARootWorkpiece, "ball positions M3R not calculated!", "{8DC0DA23-4458-4003-BA3E-42117247176B}", ATaskNode, WorkpieceResult.EvaluationError);

				double[] OBackheights = BackBallPositions.Select(item => item.Radius).ToArray();
				// Deviation of the back plane from exactly opposite, converted to an axial shift
				// of the back heights. Example: deviation 0.01 rad, helix 1, Zz 2, Mx 3 gives
				// z_diff = 0.03.
				double DeltaPlaneAngle = CommonMath.NormalizeAngle(BackPlaneAngle - CurPlaneAngle - Math.PI, true);
				double z_diff = 0.5 * DeltaPlaneAngle * ANominals.HelixDirection.AsDouble() * ANominals.Zz * ANominals.Mx;

				double ZDelta = 0;
				// For an even Zz the search window is shifted by half of pi·Mx. Example:
				// AngularDirection 1, helix 1, Mx 2 gives ZDelta = -pi.
				if ((ANominals.Zz % 2) == 0)
					ZDelta = -ANominals.AngularDirection * ANominals.HelixDirection.AsDouble() * ANominals.Mx * Math.PI * 0.5;

				double[] OBackheightsZ = BackBallPositions.Select(item => item[2] + z_diff).ToArray();

				// Finds the first current ball whose axial window of length pi·Mx contains a
				// shifted back height. CmpIdx is then the index offset between the two sequences;
				// Int32.MaxValue means no match.
				int CmpIdx = Int32.MaxValue;
				for (int CurIdx = 0; CurIdx < CurBallPositions.Count; CurIdx++)
				{
					// Depending on the sign product of AngularDirection and HelixDirection, the
					// second bound can lie below the first.
					TInterval ZTestInterval = new TInterval(CurBallPositions[CurIdx].Z + ZDelta, CurBallPositions[CurIdx].Z + ZDelta - ANominals.AngularDirection * ANominals.HelixDirection.AsDouble() * Math.PI * ANominals.Mx);
					ZTestInterval.Normalize();

					for (int BackIdx = 0; BackIdx < BackBallPositions.Count; BackIdx++)
					{
						if (OBackheightsZ[BackIdx].IsInInterval(ZTestInterval))
						{
							CmpIdx = BackIdx - CurIdx;
							break;
						}
					}
					if (CmpIdx < Int32.MaxValue) break;
				}

				if (CmpIdx == Int32.MaxValue)
					return DOMDatastore.SetErrorInfo(FeatureNode, ARootWorkpiece, "ball positions not in joint height interval", "{0FF0EC5A-E43E-410E-9172-849A0B43A741}", ATaskNode, WorkpieceResult.EvaluationError);

				List<double> AResults = new List<double>();
				// Pairs each current ball with back ball CurIdx+CmpIdx and skips indexes outside
				// the back list.
				for (int CurIdx = 0; CurIdx < CurBallPositions.Count; CurIdx++)
				{
					double Measure = Double.NaN;

					// The else branch reads CurIdx+1, so with a non-positive offset the last
					// current ball cannot be used.
					if (CmpIdx <= 0 && CurIdx + 1 >= CurBallPositions.Count)
						break;

					if ((CurIdx + CmpIdx) >= 0 && (CurIdx + CmpIdx) < BackBallPositions.Count)
					{
						double Angle;
						int BackIdx = CurIdx + CmpIdx;
						// With a positive offset, BackIdx is at least 1, so BackIdx-1 exists. The
						// back radius is interpolated at the current ball's height and the current
						// radius added. Example: CmpIdx 1, CurIdx 0 interpolates between back
						// balls 0 and 1.
						if (CmpIdx > 0)
						{
							Measure = CommonMath.Interpolate(CurBallPositions[CurIdx].Z, new TVector2D(OBackheightsZ[BackIdx - 1], OBackheights[BackIdx - 1]), new TVector2D(OBackheightsZ[BackIdx], OBackheights[BackIdx]), true);
							Measure += CurRaiuses[CurIdx];

							// The slope of the interpolated segment is passed to Math.Cos below to
							// tilt the radius sum.
							Angle = (OBackheights[BackIdx - 1] - OBackheights[BackIdx]) / (OBackheightsZ[BackIdx - 1] - OBackheightsZ[BackIdx]);
						}
						else
						{
							Measure = CommonMath.Interpolate(OBackheightsZ[BackIdx], new TVector2D(CurBallPositions[CurIdx].Z, CurRaiuses[CurIdx]), new TVector2D(CurBallPositions[CurIdx + 1].Z, CurRaiuses[CurIdx + 1]), true);
							Measure += OBackheights[BackIdx];

							Angle = (CurRaiuses[CurIdx] - CurRaiuses[CurIdx + 1]) / (CurBallPositions[CurIdx].Z - CurBallPositions[CurIdx + 1].Z);
						}
						Measure *= Math.Cos(Angle);
						// Adds or subtracts the pin diameter according to the InternalExternal
						// sign.
						Measure += ANominals.InternalExternal.AsDouble() * ADiameter;

						AResults.Add(Measure);
					}
				}

				// refine angles
				CurPlaneAngle = CommonMath.NormalizeAngle(CurPlaneAngle, false);
				// Both angles are normalised before being written in degrees.
				BackPlaneAngle = CommonMath.NormalizeAngle(BackPlaneAngle, false);

				FeatureNode.SetAttributeValue("opposite_axial_pitch_pair_id", BackPairId);
				FeatureNode.SetAttributeValue("front_angle", CommonMath.RadToDeg(CurPlaneAngle), false);
				FeatureNode.SetAttributeValue("back_angle", CommonMath.RadToDeg(BackPlaneAngle), false);

				// The source id is read from the temporary right pitch object.
				if (BackPairCreated)
					FeatureNode.SetValue("backpair_source_id", PairObject0.ResultsNode.GetAttributeValue("datasource", -1));

				if (APitchDouble)
					FeatureNode.SetAttributeValue("diameter_of_measuring_pin", ADiameter, false);

				GalreriaWorkpiece.DoStoreResults(FeatureNode.AddElement("values"), AResults);

				// The spread is written only when MinMaxIndex reports indexes for the results.
				if (AResults.MinMaxIndex(out int AMinIndex, out int AMaxIndex))
				{
					DeltaFeatureNode.SetAttributeValue("value", AResults[AMaxIndex] - AResults[AMinIndex], false);
				}

				return WorkpieceResult.NoError;
			}
			finally
			{
				// Runs on every exit, including error returns and exceptions. The temporary pair
				// is removed before the two pitch objects it was built from.
				if (OppositePair != null)
					ARootWorkpiece.RemoveObject(OppositePair);
				if (PairObject0 != null)
					ARootWorkpiece.RemoveObject(PairObject0);
				if (PairObject1 != null)
					ARootWorkpiece.RemoveObject(PairObject1);
			}
		}

		/// <summary>
		/// Entry point used for this pair and for opposite pairs alike. It passes the left pitch
		/// before the right one, may update ADiameter, and returns in PlaneAngle the angular
		/// position that the M3R matching compares.
		/// </summary>
		public IList<TVector3D> CalculateBallposition(double ARefHeight, ref double ADiameter, bool APitchDouble, out double PlaneAngle)
		{
			return GalreriaAxialPitchPair.BallPositionList(Nominals,
				Pitch.Left as IGetPitchParameter,
				Pitch.Right as IGetPitchParameter,
				new GalreriaAxialPitchPair.BallPosition(DoCalculateBallPosition),
				new GalreriaAxialPitchPair.BallPositionByProbe(DoCalculateBallPositionByProbe),
				ref ADiameter,
				APitchDouble,
				ARefHeight,
				out PlaneAngle);
		}
	}
}
