using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
	/// <summary>
	/// Converts old pitch-pair tasks into new task nodes with features and options. Each method
	/// stops when CreateTaskNode returns null.
	/// </summary>
	internal class GalreriaPitchPairUpdater
	{
		internal static void UpdateTaskToothThickness(
			IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate tooth_thickness");
			if (taskNode == null) { return; }

			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "Ss", "Ss", null, AQualityUpdater);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "Rs", "Rs", null, AQualityUpdater);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "As", "As", null, AQualityUpdater);

			TDeviationDirection directionDefault = TDeviationDirection.Transverse;
			// The deviation direction defaults to axial only under axial_pitch_pair; the old
			// task's own direction is still applied over this default.
			if (AObjectTasksNode.GetParentNode().GetNodeName() == "axial_pitch_pair")
			{ directionDefault = TDeviationDirection.Axial; }
			AddToothThicknessOptions(taskNode, AOldTask, directionDefault);
		}

		internal static void UpdateTaskGapThickness(
			IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate gap_thickness");
			if (taskNode == null) { return; }

			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "Es", "Es", null, AQualityUpdater);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "Re", "Re", null, AQualityUpdater);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "AEs", "AEs", null, AQualityUpdater);

			TDeviationDirection directionDefault = TDeviationDirection.Transverse;
			if (AObjectTasksNode.GetParentNode().GetNodeName() == "axial_pitch_pair")
			{ directionDefault = TDeviationDirection.Axial; }
			AddToothThicknessOptions(taskNode, AOldTask, directionDefault);
		}

		internal static void UpdateTaskRunout(
			IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate runout");
			if (taskNode == null) { return; }

			string name = "Fr";
			var rename = AOldTask.GetValue("option/@rename", name);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, name, rename, null, AQualityUpdater);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "fe", "fe", null, AQualityUpdater);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "fc", "fc", null, AQualityUpdater);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "fr", "fr", null, AQualityUpdater);

			AddRunoutOptions(taskNode, AOldTask, AToleranceNode);
		}

		internal static void UpdateTaskSingleBall(
			IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate measurement_over_ball_single");
			if (taskNode == null) { return; }

			string name = "MrK";
			var rename = AOldTask.GetValue("option/@rename", name);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, name, rename, null, AQualityUpdater);
			// The R feature follows the rename: rename "M1" gives "RM1".
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "R" + name, "R" + rename, null, AQualityUpdater);

			AddRunoutOptions(taskNode, AOldTask, AToleranceNode);
		}

		internal static void UpdateTaskDoubleBall(
			IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate measurement_over_ball_double");
			if (taskNode == null) { return; }

			string name = "MdK";
			var rename = AOldTask.GetValue("option/@rename", name);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, name, rename, null, AQualityUpdater);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "R" + name, "R" + rename, null, AQualityUpdater);

			AddRunoutOptions(taskNode, AOldTask, AToleranceNode);

			var forceValue = string.Empty;
			if (EvaluationUpdateHelper.HasOption(AOldTask, "force from measurement_over_ball_single"))
			{ forceValue = "from measurement_over_ball_single"; }
			// This is checked last, so when both force options exist the double one wins.
			if (EvaluationUpdateHelper.HasOption(AOldTask, "force from double measurement_over_ball_single"))
			{ forceValue = "from double measurement_over_ball_single"; }
			if (!string.IsNullOrWhiteSpace(forceValue))
			{ taskNode.CreateOptionNode("force", forceValue); }
		}

		internal static void UpdateTaskDoublePin(
			IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate measurement_over_pins_double");
			if (taskNode == null) { return; }

			string name = "MdR";
			var rename = AOldTask.GetValue("option/@rename", name);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, name, rename, null, AQualityUpdater);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "R" + name, "R" + rename, null, AQualityUpdater);

			AddRunoutOptions(taskNode, AOldTask, AToleranceNode);

			if (EvaluationUpdateHelper.HasOption(AOldTask, "ISO-TR-10064-2"))
			{ taskNode.CreateOptionNode("calculation", "ISO-TR-10064-2"); }
		}

		internal static void UpdateTaskBaseTangentLength(
			IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate base_tangent_length");
			if (taskNode == null) { return; }

			string name = "Wk";
			var rename = AOldTask.GetValue("option/@rename", name);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, name, rename, null, AQualityUpdater);
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "Rw", "Rw", null, AQualityUpdater);

			// Number of teeth comes from the ref attribute, then from the tolerance's
			// base_tangent_length, then -1. The value is written even when it is -1.
			var numberOfTeeth = AOldTask.GetValue("ref[@no_of_teeth]/@no_of_teeth", AToleranceNode.GetValue("base_tangent_length/no_of_teeth", -1));
			var height = AOldTask.GetValue("ref[@height]/@height", "");

			var useMicroBased = EvaluationNodeHandler.GetActiveNode(AOldTask, "option[@calculate='micrometer based']") != null;
			var microBasedPath = ConverterUtilities.PathConvert(AOldTask.GetValue("option[@calculate='micrometer based']/@path", ""));

			var refTooth = AOldTask.GetValue("ref/@teeth", -1);
			var force = string.Empty;
			if (EvaluationUpdateHelper.HasOption(AOldTask, "force from gaps")) { force = "from_gaps"; }
			// This is checked last, so "from_teeth" wins when both force options exist.
			if (EvaluationUpdateHelper.HasOption(AOldTask, "force from teeth")) { force = "from_teeth"; }

			taskNode.CreateOptionNode("no_of_teeth", numberOfTeeth);
			taskNode.CreateOptionNode("allow_virtual_contact_points", true);
			if (!string.IsNullOrWhiteSpace(height)) { taskNode.CreateOptionNode("height", height); }
			if (!string.IsNullOrWhiteSpace(force)) { taskNode.CreateOptionNode("force", force); }
			// Without a path, micrometer_based is a plain flag; with one, it carries the converted
			// path.
			if (useMicroBased && string.IsNullOrWhiteSpace(microBasedPath)) { taskNode.CreateOptionNode("micrometer_based", true); }
			else if (useMicroBased) { taskNode.CreateOptionNode("micrometer_based", new KeyValuePair<string, object>("path", microBasedPath)); }
			// The default -1 and zero skip ref_tooth; only positive tooth numbers are written.
			if (refTooth > 0) { taskNode.CreateOptionNode("ref_tooth", refTooth); }
		}

		internal static void UpdateCalculateRunoutAxis(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _ = null)
		{
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "make axis");
			if (taskNode == null) { return; }

			// find runout axis task
			var path = AOldTask.GetValue("ref/@path", "pitch_pair");
			IXMLDOMNode pitchPairNode = null;
			string pitchPairId = string.Empty;
			var pitchPairPath = "//tolerances/gear";
			// This expects a sibling "define pitch pairs" task; its option/@name chooses how the
			// runout task is found.
			var definePitchPairTask = AOldTask.parentNode.GetNode("task[@type='define pitch pairs']");
			var pitchPairOption = definePitchPairTask.GetValue("option/@name", "");
			switch (pitchPairOption)
			{
				case "static":
					// Static mode takes the first runout task whose pitch_pair_id is a defined
					// pair id. Its link comes from the runout ref, else from that pair. If none
					// matches, pitchPairNode stays null.
					var activePitchPairIds = definePitchPairTask.GetStringValues("pair/@id");
					foreach (IXMLDOMNode runoutTaskNode in AOldTask.parentNode.GetNodes("task[@type='calculate runout']"))
					{
						var tmpId = runoutTaskNode.GetValue("ref/@pitch_pair_id", string.Empty);
						if (activePitchPairIds.Contains(tmpId))
						{
							pitchPairNode = runoutTaskNode;
							pitchPairId = pitchPairNode.GetValue("ref/@link", definePitchPairTask.GetValue($"pair[@id='{tmpId}']/@link", ""));
							break;
						}
					}
					break;
				case "automatic":
				default:
					// Automatic and unknown modes take the first sibling runout task.
					pitchPairNode = AOldTask.parentNode.GetNode("task[@type='calculate runout']");
					pitchPairId = pitchPairNode.GetValue("ref/@link", "");
					break;
			}
			// A link narrows the gear tolerance lookup. Link "A" gives //tolerances/gear with
			// @link='A'.
			if (!string.IsNullOrWhiteSpace(pitchPairId)) { pitchPairPath = pitchPairPath.AddCondition($"@link='{pitchPairId}'"); }
			var pitchPairRefNode = ((IXMLDOMNode)AOldTask.ownerDocument).GetNode(pitchPairPath);

			// get diameter of pin
			var diameter = pitchPairNode.GetValue("ref/@diameter_of_pin", pitchPairRefNode.GetValue("runout/diameter_of_measuring_pin", 0.0));
			var height = pitchPairNode.GetValue("ref[@height]/@height", "");

			// check if there is a double measurement
			var hasDouble = EvaluationNodeHandler.GetActiveNode(pitchPairNode, "option[@calculate='based on pitch double']") != null;

			// reset pin diameter or fall back to ball
			if (hasDouble == false && diameter <= 0) { diameter = EvaluationNodeHandler.GetActiveNode(pitchPairRefNode, "measurement_over_ball_single").GetValue("diameter_of_measuring_pin", CalculatePinFallback(AOldTask)); }
			// Pin fallback order: runout ref, runout tolerance, active ball-single pin, computed
			// pin, ball-single pin read through GetNode, then 0.
			if (double.IsNaN(diameter)) { diameter = pitchPairRefNode.GetNode("measurement_over_ball_single").GetValue("diameter_of_measuring_pin", 0.0); }

			// write points node
			var newOptionNodeAttributes = new SortedList<string, object>();
			newOptionNodeAttributes.Add("path", path);
			// With a pitch double measurement no pin diameter is written.
			if (!hasDouble) { newOptionNodeAttributes.Add("diameter_of_pin", diameter); }
			if (!string.IsNullOrWhiteSpace(height)) { newOptionNodeAttributes.Add("height", height); }
			var optionNode = taskNode.CreateOptionNode("axis_points", new KeyValuePair<string, object>("runout_center_points", newOptionNodeAttributes));

			var cRunoutCenterNode = optionNode.GetNode("*");
			var cNewRunoutCenterNode = optionNode.AddElement("runout_center_points");
			// ToList takes a snapshot first, because appendChild moves each node out of the live
			// childNodes list and would otherwise skip entries.
			foreach (IXMLDOMNode childNode in cRunoutCenterNode.childNodes.Cast<IXMLDOMNode>().ToList())
			{
				cNewRunoutCenterNode.appendChild(childNode);
			}
			cRunoutCenterNode.Remove();
		}

		private static void AddToothThicknessOptions(
			IXMLDOMNode ANewTask, IXMLDOMNode AOldTask, TDeviationDirection ADeviationDirection)
		{
			var diameter = AOldTask.GetValue("ref[@diameter]/@diameter", "");
			var height = AOldTask.GetValue("ref[@height]/@height", "");
			var deviationDirection = EvaluationUpdateHelper.ConvertDeviationDirection(AOldTask, ADeviationDirection);

			var fromNeighbor = EvaluationUpdateHelper.HasOption(AOldTask, "force from neighbouring index");

			var correctEccentricity = AOldTask.GetValue("ref/@correct_eccentricity", false);
			var convertToChord = AOldTask.GetValue("ref/@convert_to_chord", false);

			// Inside axial_pitch_pair, correct_eccentricity is never written, even when the old
			// task sets it.
			var isPartOfTop = ANewTask.GetNode("../..").GetNodeName() == "axial_pitch_pair";

			ANewTask.CreateOptionNode("deviation_direction", deviationDirection);
			if (!string.IsNullOrWhiteSpace(diameter)) { ANewTask.CreateOptionNode("diameter", diameter); }
			if (!string.IsNullOrWhiteSpace(height)) { ANewTask.CreateOptionNode("height", height); }
			if (correctEccentricity && !isPartOfTop) { ANewTask.CreateOptionNode("correct_eccentricity", correctEccentricity); }
			if (fromNeighbor) { ANewTask.CreateOptionNode("force", "from neighbor"); }
			if (convertToChord) { ANewTask.CreateOptionNode("length_type", "chord"); }
		}

		private static void AddRunoutOptions(
			IXMLDOMNode ANewTask, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode)
		{
			var diameterOfPin = AOldTask.GetValue("ref/@diameter_of_pin", AToleranceNode.GetValue("runout/diameter_of_measuring_pin", 0.0));
			var height = AOldTask.GetValue("ref[@height]/@height", "");
			var pitchDouble = EvaluationNodeHandler.GetActiveNode(AOldTask, "option[@calculate='based on pitch double']") != null;
			var correctEccentricity = AOldTask.GetValue("ref/@correct_eccentricity", false);

			// Pitch double replaces the pin diameter; the two options are never written together.
			if (pitchDouble)
			{ ANewTask.CreateOptionNode("pitch_double", pitchDouble); }
			else if (diameterOfPin <= 0)
			{
				diameterOfPin = EvaluationNodeHandler.GetActiveNode(AToleranceNode, "measurement_over_ball_single").GetValue("diameter_of_measuring_pin", CalculatePinFallback(AOldTask));
				if (double.IsNaN(diameterOfPin)) { diameterOfPin = AToleranceNode.GetNode("measurement_over_ball_single").GetValue("diameter_of_measuring_pin", 0.0); }
				ANewTask.CreateOptionNode("diameter_of_pin", diameterOfPin);
			}
			else
			{ ANewTask.CreateOptionNode("diameter_of_pin", diameterOfPin); }

			if (!string.IsNullOrWhiteSpace(height)) { ANewTask.CreateOptionNode("height", height); }
			if (correctEccentricity) { ANewTask.CreateOptionNode("correct_eccentricity", correctEccentricity); }
		}

		/// <summary>
		/// Estimates a pin diameter from the gear's basic data. Missing values stay NaN and go into
		/// the calculation unchanged. Angles are read in degrees and converted to radians.
		/// </summary>
		private static double CalculatePinFallback(IXMLDOMNode AOldTask)
		{
			var basicDataNode = ((IXMLDOMNode)AOldTask.ownerDocument).GetNode("/*/nominals/basic_data");
			var module = basicDataNode.GetValue("normal_module", double.NaN);
			var z = basicDataNode.GetValue("number_of_teeth", double.NaN);
			var beta = basicDataNode.GetValue("helix_angle", double.NaN).DegToRad();
			var alphat = basicDataNode.GetValue("pressure_angle", double.NaN).DegToRad();
			var x = basicDataNode.GetValue("addendum_modification", double.NaN);
			var type = basicDataNode.GetValue("geartype", "external");
			// An empty geartype falls back to "type"; if both are blank, the result is NaN.
			if (string.IsNullOrWhiteSpace(type)) { type = basicDataNode.GetValue("type", "external"); }

			if (string.IsNullOrWhiteSpace(type)) { return double.NaN; }
			return InvoluteMath.Calculate_Dm(module, z, beta, alphat, x, type.TryConvertToIntExt(TInternalExternal.External));
		}
	}
}
