/*
 * Converts an old pitch evaluation task into a new "calculate pitch" or "calculate
 * base_pitch_variation" task under an object's tasks node, copying its features and options.
 * UpdateTaskPitch does most of the work: it creates the task, reads flag options from the old
 * task, adds the Fp, fp, Rfp, fu, fum and Fpk features from the tolerance node, then writes the
 * direction, harmonic, eccentricity, missing-index and tooth-pairing options. UpdateTaskAxialPitch
 * runs it first and then swaps the direction to axial. Sibling tasks of the old task are found
 * through "../task[...]" paths.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation;

using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using MSXML2;

internal class GalreriaPitchUpdater
{
	internal static void UpdateTaskAxialPitch(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
	{
		UpdateTaskPitch(AObjectTasksNode, AOldTask, AToleranceNode, AQualityUpdater);
		// Must follow UpdateTaskPitch: the direction it wrote is deleted before the axial value is
		// set.
		AObjectTasksNode.DeleteNode("task[@type='calculate pitch']/option[@name='deviation_direction']");
		DOMDatastore.CreateOptionNode(AObjectTasksNode.GetNode("task[@type='calculate pitch']"), "deviation_direction", "axial");
	}

	internal static void UpdateTaskPitch(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
	{
		var calcPitchTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate pitch");
		// With no task node, nothing else is converted: no features and no options.
		if (calcPitchTask == null)
		{
			return;
		}
		// True for a "no harmonic analysis" option or an axial_pitch parent; it suppresses the
		// harmonic_correction option below.
		var axialPitch = EvaluationUpdateHelper.HasOption(AOldTask, "no harmonic analysis") || AObjectTasksNode.GetParentNode().GetNodeName() == "axial_pitch";
		var combinedPitch = EvaluationUpdateHelper.HasOption(AOldTask, "tooth_pairing");
		var fpMaximalOverrun = EvaluationUpdateHelper.HasOption(AOldTask, "fp maximal tolerance overrun");
		var shareMissingIndices = EvaluationUpdateHelper.HasOption(AOldTask, "share to missing indices");
		var ignoreMissingIndices = EvaluationUpdateHelper.HasOption(AOldTask, "ignore missing indices");
		// The old task's ref attribute wins; otherwise the tolerance node's attribute, else false.
		var correctEccentricity = AOldTask.GetValue("ref/@correct_eccentricity",
			AToleranceNode.GetAttributeValue("correct_eccentricity", false));
		var signFu = EvaluationUpdateHelper.HasOption(AOldTask, "force sign fu");
		var signFp = EvaluationUpdateHelper.HasOption(AOldTask, "force sign fp");

		EvaluationNodeHandler.CreateFeatureNode(calcPitchTask, AToleranceNode, "Fp", AOldTask.GetPitchFeatureName("Fp"), null, AQualityUpdater);
		// A forced sign makes fp signed and passes "symmetric" instead of "plain"; fu below
		// follows the same rule.
		EvaluationNodeHandler.CreateFeatureNode(calcPitchTask, AToleranceNode, "fp", AOldTask.GetPitchFeatureName("fp"), new SortedList<string, object>
		{
			{"signed", signFp},
			{"maximal_overrun", fpMaximalOverrun},
		}, AQualityUpdater, signFp ? "symmetric" : "plain");
		EvaluationNodeHandler.CreateFeatureNode(calcPitchTask, AToleranceNode, "Rfp", AOldTask.GetPitchFeatureName("Rfp"), null, AQualityUpdater);
		EvaluationNodeHandler.CreateFeatureNode(calcPitchTask, AToleranceNode, "fu", AOldTask.GetPitchFeatureName("fu"), new SortedList<string, object>
		{
			{"signed", signFu},
		}, AQualityUpdater, signFu ? "symmetric" : "plain");
		EvaluationNodeHandler.CreateFeatureNode(calcPitchTask, AToleranceNode, "fum", AOldTask.GetPitchFeatureName("fum"), null, AQualityUpdater);
		// A missing number_of_teeth gives -1, which fails the teeth > 0 test.
		var teeth = AToleranceNode.GetNode("Fpk[not(@specific)]").GetAttributeValue("number_of_teeth", -1);
		var teethMaximumOverSpan = AToleranceNode.GetNode("Fpk[not(@specific)]").GetAttributeValue("calculation", "") == "maximum_over_span";
		var fpks = AOldTask.GetNodes("feature[@type='Fpk']");
		// Without old Fpk features and with teeth > 0, one default Fpk is built; without old
		// features and teeth <= 0, the loop is empty and no Fpk is created.
		if (fpks.IsNullOrEmpty() && teeth > 0) //Fpk from calculation mustn't appear in evaluation reference -> old report compatibility!
		{
			EvaluationNodeHandler.CreateFeatureNode(calcPitchTask, AToleranceNode, "Fpk", "Fpk", new SortedList<string, object>
			   {
				   {"teeth", teeth},
				   { "maximum_over_span", teethMaximumOverSpan },
			   }, AQualityUpdater);
		}
		else
		{
			foreach (var oldFpk in fpks)
			{
				var nameFpk = oldFpk.GetAttributeValue("name", "Fpk");
				// The old feature's name, with not(@specific) added, picks the tolerance element
				// that supplies this Fpk's teeth and calculation.
				teeth = AToleranceNode.GetNode(nameFpk.AddCondition("not(@specific)")).GetAttributeValue("number_of_teeth", -1);
				teethMaximumOverSpan = AToleranceNode.GetNode(nameFpk.AddCondition("not(@specific)")).GetAttributeValue("calculation", "") == "maximum_over_span";
				EvaluationNodeHandler.CreateFeatureNode(calcPitchTask, AToleranceNode, "Fpk", nameFpk, new SortedList<string, object>
				   {
					   {"teeth", teeth},
					   { "maximum_over_span", teethMaximumOverSpan },
				   }, AQualityUpdater);
			}
		}
		// Takes the first active deviation task whose ref path, after removing "axialpitch", is
		// blank or contains "pitch"; e.g. "axialpitch" becomes "" and matches.
		var evalTask = EvaluationNodeHandler.GetActiveNodes(AOldTask, "../task[@type='calculate deviations']");
		IXMLDOMNode evalTaskPitch = null;
		foreach (var task in evalTask)
		{
			var path = task.GetValue("ref/@path", "");
			path = path.Replace("axialpitch", "");
			if (string.IsNullOrWhiteSpace(path) || path.Contains("pitch"))
			{
				evalTaskPitch = task;
				break;
			}
		}
		// If no deviation task matched, evalTaskPitch is null and the Transverse default is
		// passed.
		DOMDatastore.CreateOptionNode(calcPitchTask, "deviation_direction", EvaluationUpdateHelper.ConvertDeviationDirection(evalTaskPitch, TDeviationDirection.Transverse));
		if (!axialPitch) //combine pitch of axial pitch has other harmonic value
		{
			// Written to the options node two levels above the task, not to the task itself.
			DOMDatastore.CreateOptionNode(calcPitchTask.GetNodeExt("../../options", true),
				"harmonic_correction",
				GetHarmonicDiameter(AOldTask));
		}
		DOMDatastore.CreateOptionNode(calcPitchTask, "correct_eccentricity", correctEccentricity);
		// "ignore" wins when both options are set; with neither, no missing_indices option is
		// written.
		if (shareMissingIndices && !ignoreMissingIndices)
		{
			DOMDatastore.CreateOptionNode(calcPitchTask, "missing_indices", "share");
		}
		else if (ignoreMissingIndices)
		{
			DOMDatastore.CreateOptionNode(calcPitchTask, "missing_indices", "ignore");
		}
		if (combinedPitch)
		{
			// Tooth pairing goes to the options of the tasks node's parent.
			DOMDatastore.CreateOptionNode(AObjectTasksNode.GetParentNode().GetNodeExt("options", true),
				"tooth_pairing",
				"yes");
		}
	}

	internal static void UpdateTaskBasePitchVariation(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
	{
		// Builds one fpe feature, renamed by the old option/@rename, plus diameter and direction
		// options; an empty diameter is still written.
		var basePitchVar = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate base_pitch_variation");
		if (basePitchVar == null)
		{
			return;
		}
		var name = "fpe";
		var rename = AOldTask.GetValue("option/@rename", name);
		EvaluationNodeHandler.CreateFeatureNode(basePitchVar, AToleranceNode, name, rename, null, AQualityUpdater);
		var diameter = AOldTask.GetValue("ref/@diameter", "");
		DOMDatastore.CreateOptionNode(basePitchVar, "diameter", diameter);
		DOMDatastore.CreateOptionNode(basePitchVar, "deviation_direction", EvaluationUpdateHelper.ConvertDeviationDirection(
			EvaluationNodeHandler.GetActiveNode(AOldTask, "../task[@type='calculate deviations']"), TDeviationDirection.Transverse));
	}

	private static string GetHarmonicDiameter(IXMLDOMNode AOldTask)
	{
		// Uses the sibling tooth-thickness task's reference diameter, defaulting to
		// "pitch_diameter".
		return AOldTask.GetNode("../task[@type='calculate tooth_thickness']").GetValue("ref/@diameter", "pitch_diameter");
	}
}
