/*
 * Pairs a left and a right bevel flank topography into one result object that joins the evaluation
 * pipeline of its base class. The constructor records both flank IDs in the results node and takes
 * the bevel nominals from the workpiece. Basic evaluation runs each flank, then derives one shared
 * counting number. After that, enabled XML tasks compute pair-level results from both flanks'
 * results: a deviation sum and the tooth thickness values "As" and "Ss".
 */
using System;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
	/// <summary>
	/// class TBevelFlankPair
	/// </summary>
	public class TBevelFlankPair : Common.TCommonRootPair
	{
		public TBevelFlankTopography FlankRight { get; private set; }

		public TBevelFlankTopography FlankLeft { get; private set; }

		public TBevelNominals BevelNominals { get; private set; }

		public int CountingNo { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="TBevelFlankPair"/> class.
		/// </summary>
		/// <param name="AWorkpiece">The <paramref name="AWorkpiece"/>.</param>
		/// <param name="AObjectManager">The <paramref name="AObjectManager"/>.</param>
		/// <param name="AGeneratedbyTaskID">The <paramref name="AGeneratedbyTaskID"/>.</param>
		/// <param name="AFlankRight">The <paramref name="AFlankRight"/>.</param>
		/// <param name="AFlankLeft">The <paramref name="AFlankLeft"/>.</param>
		/// <param name="AName">The <paramref name="AName"/>.</param>
		public TBevelFlankPair(
			TCommonRootWorkpiece AWorkpiece,
			TObjectManager<TCommonRootObject> AObjectManager,
			int AGeneratedbyTaskID,
			TBevelFlankTopography AFlankRight,
			TBevelFlankTopography AFlankLeft,
			string AName = "flank_pair")
			: base(AWorkpiece, AObjectManager, AGeneratedbyTaskID, AName)
		{
			this.FlankRight = AFlankRight;
			this.FlankLeft = AFlankLeft;

			// A missing flank is allowed, so each ID attribute is written only for a flank that is
			// present.
			if (this.FlankRight != null)
				this.ResultsNode.SetAttributeValue("right", this.FlankRight.ID);

			if (this.FlankLeft != null)
				this.ResultsNode.SetAttributeValue("left", this.FlankLeft.ID);

			// BevelNominals is set only when the workpiece is a CoBevelNX and stays null
			// otherwise; the tooth thickness calculation reads it.
			CoBevelNX bevelWorkpiece = AWorkpiece as CoBevelNX;

			if (bevelWorkpiece != null)
				this.BevelNominals = bevelWorkpiece.Nominals;
		}

		/* protected methods */
		protected override WorkpieceResult DoInitEvaluation()
		{
			WorkpieceResult workpieceResult;

			// The base initialisation must succeed before the evaluation info is determined, and
			// its failure result is returned unchanged.
			if ((workpieceResult = base.DoInitEvaluation()).IsNotOK())
				return workpieceResult;

			workpieceResult = this.DoInit_DetermineEvaluationInfo();

			if (workpieceResult.IsNotOK())
				return workpieceResult;

			return WorkpieceResult.NoError;
		}

		protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
		{
			WorkpieceResult workpieceResult;

			if ((workpieceResult = base.DoPrepareEvaluation(AEvaluationStage)).IsNotOK())
				return workpieceResult;

			return WorkpieceResult.NoError;
		}

		protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
		{
			WorkpieceResult workpieceResult;

			if ((workpieceResult = base.DoBasicEvaluation(AEvaluationStage)).IsNotOK())
				return workpieceResult;

			// Both flanks are evaluated for the same stage before the counting number is read from
			// them.
			EvaluationSteps evaluationSteps = default(EvaluationSteps);

			this.FlankLeft?.DoEvaluation(AEvaluationStage, out evaluationSteps);

			this.FlankRight?.DoEvaluation(AEvaluationStage, out evaluationSteps);

			// The counting number comes from whichever flank is present; when both are present
			// they must agree, otherwise the stage fails and "counting_no" is not written.
			if (this.FlankLeft == null)
				this.CountingNo = FlankRight.CountingNo;

			else if (this.FlankRight == null)
				this.CountingNo = FlankLeft.CountingNo;

			else if (FlankLeft.CountingNo == FlankRight.CountingNo)
				this.CountingNo = FlankLeft.CountingNo;

			else
			{
				return WorkpieceResult.EvaluationError;
			}

			ResultsNode.SetValue("counting_no", CountingNo);

			return WorkpieceResult.NoError;
		}

		protected override WorkpieceResult DoAdditionalEvaluations()
		{

			// Every enabled deviation-sum task runs before every enabled tooth-thickness task,
			// each in document order.
			foreach (IXMLDOMNode task in this.EvaluationNode.GetNodes("tasks/task[@type='calculate deviation sum']").WhereIsEnabled())
				DoCalculateSum(task);

			foreach (IXMLDOMNode task in this.EvaluationNode.GetNodes("tasks/task[@type='calculate tooth_thickness']").WhereIsEnabled())
				DoCalculateToothThickness(task);

			return WorkpieceResult.NoError;
		}

		private void DoCalculateToothThickness(IXMLDOMNode ATaskNode)
		{
			// Tooth thickness needs the pitch results of both flanks, so a single flank produces
			// nothing.
			if ((this.FlankRight == null) || (this.FlankLeft == null))
				return;

			IXMLDOMNode result1_node = DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "As"));

			IXMLDOMNode result2_node = DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Ss"));
			// When the task asks for neither "As" nor "Ss", nothing needs to be computed.
			if ((result1_node == null) && (result2_node == null))
				return;

			// This value serves as the default when the task gives no "diameter" option.
			double diameter = 2 * this.BevelNominals.ReferenceRadius;
			if (DOMDatastore.GetOption(ATaskNode, "diameter", "") == "reference_point")
			{
				// The "reference_point" option adds the radii of the left and right reference
				// meshpoints, which gives a diameter-like length.
				diameter = this.BevelNominals.Flanks[TFlankDirection.Left].ReferenceMeshpoint.XYZ.Radius + this.BevelNominals.Flanks[TFlankDirection.Right].ReferenceMeshpoint.XYZ.Radius;
			}
			else
				diameter = DOMDatastore.GetOption(ATaskNode, "diameter", diameter);

			TDeviationDirection deviation_direction;
			deviation_direction = DeviationDirectionExtension.TryConvertToDeviationDirection(DOMDatastore.GetOption(ATaskNode, "deviation_direction", "transverse"), TDeviationDirection.Transverse, (item) =>
			{
				Parent.Logger?.Warn("invalid value: '" + item + "' for deviation_direction " + DOMDatastore.OnTaskMessage(ATaskNode) + " / {4E5589A7-5ABF-4FA2-8525-238DA4D98CD2}");
			}
			);
			// The factor converts values from the transverse direction to the requested direction,
			// at the radius half of the chosen diameter.
			double conversion_factor = this.BevelNominals.GetConversionFactor(0.5 * diameter, TDeviationDirection.Transverse, deviation_direction);

			bool use_chord_lengtht = DOMDatastore.GetOption(ATaskNode, "length_type", "arc") == "chord";

			// Gives the measured thickness deviation as an angle; adding the nominal thickness
			// angle gives the total tooth thickness angle.
			double arc_tooththickness = BevelMath.BevelToothThicknessAngle(
				this.FlankRight.PitchResult, this.BevelNominals.Flanks[TFlankDirection.Left],
				this.FlankLeft.PitchResult, this.BevelNominals.Flanks[TFlankDirection.Right]);

			double tooththickness_angle = arc_tooththickness + this.BevelNominals.ToothThicknessAngle;

			if (use_chord_lengtht)
			{
				// For chord lengths the angle becomes a chord on a unit radius; for example, 0.1
				// rad gives 2·sin(0.05) ≈ 0.09996. The deviation becomes that chord minus the
				// nominal chord.
				tooththickness_angle = 2 * Math.Sin(tooththickness_angle / 2);
				arc_tooththickness = tooththickness_angle - 2 * Math.Sin(this.BevelNominals.ToothThicknessAngle / 2);
			}

			// Results are written only when the total is finite, so a NaN pitch result leaves both
			// nodes without a value.
			if (CommonMath.IsDoubleFinite(tooththickness_angle))
			{
				// "As" receives the deviation and "Ss" the total, each scaled by the radius and
				// the conversion factor.
				if (result1_node != null)
					result1_node.SetAttributeValue("value", conversion_factor * 0.5 * diameter * arc_tooththickness, false);

				if (result2_node != null)
					result2_node.SetAttributeValue("value", conversion_factor * 0.5 * diameter * tooththickness_angle, false);
			}

		}

		private void DoCalculateSum(IXMLDOMNode ATaskNode)
		{
			if ((this.FlankRight == null) || (this.FlankLeft == null))
				return;

			// The sum is only computed when the task requests an "ff_squared" feature.
			IXMLDOMElement ff_squared_result_node = DOMDatastore.CreateResultFeatureNode(ATaskNode, this.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "ff_squared"));
			if (ff_squared_result_node == null)
				return;

			double left;
			double right;
			string nameattribute = DOMDatastore.GetOption(ATaskNode, "sum_feature_name", "");
			EvaluationSteps evaluationSteps = default(EvaluationSteps);

			// A flank whose Basic step has not run yet is evaluated now, so its "ff_squared"
			// result exists before it is read.
			if (!this.FlankLeft.EvaluationStatus.HasFlag(EvaluationSteps.Basic))
				this.FlankLeft.DoEvaluation(EvaluationStage.Basic, out evaluationSteps);

			if (!this.FlankRight.EvaluationStatus.HasFlag(EvaluationSteps.Basic))
				this.FlankRight.DoEvaluation(EvaluationStage.Basic, out evaluationSteps);

			// With no "sum_feature_name" option, the first "ff_squared" feature of each flank is
			// used; otherwise only the feature with that name is used.
			if (nameattribute.IsNullOrEmpty())
			{
				left = this.FlankLeft.ResultsNode.GetNode("feature[@type='ff_squared']").GetAttributeValue("value", double.NaN);
				right = this.FlankRight.ResultsNode.GetNode("feature[@type='ff_squared']").GetAttributeValue("value", double.NaN);
			}
			else
			{
				left = this.FlankLeft.ResultsNode.GetNode("feature[(@type='ff_squared') and (@name='" + nameattribute + "')]").GetAttributeValue("value", double.NaN);
				right = this.FlankRight.ResultsNode.GetNode("feature[(@type='ff_squared') and (@name='" + nameattribute + "')]").GetAttributeValue("value", double.NaN);
			}

			// The sum is written only when both values are finite; for example, 4.0 and 9.0 give
			// 13.0, while a NaN on either side leaves no value.
			if (CommonMath.IsDoubleFinite(left) && CommonMath.IsDoubleFinite(right))
				ff_squared_result_node.SetAttributeValue("value", left + right, false);
		}


	}
}
