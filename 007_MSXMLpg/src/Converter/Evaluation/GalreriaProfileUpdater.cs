namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Common;

	#region class GalreriaProfileUpdater

	/// <summary>
	/// This Converter converts the profile evaluations of the old GALRERIA 
	/// into quality elements.
	/// </summary>
	internal class GalreriaProfileUpdater
	{
		#region Profile Evaluations

		/// <summary>
		/// Converts to "calculate Falpha" with a single feature, one range option that carries the
		/// crowning and slope flags, and one exclude option per old exclude element.
		/// </summary>
		internal static void UpdateTaskFalpha(MSXML2.IXMLDOMNode AObjectTasksNode, MSXML2.IXMLDOMNode AOldTask, MSXML2.IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			MSXML2.IXMLDOMNode newTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate Falpha");
			if (newTaskNode == null)
				return;

			string Falpha = "Falpha"; // Assume the Falpha task has no option rename
			string Falpha_newName = AOldTask.GetValue("option/@rename", Falpha); // Possibly changed name by renaming
			
			// Create feature node "Falpha"
			EvaluationNodeHandler.CreateFeatureNode(newTaskNode, AToleranceNode, Falpha, Falpha_newName, null, AQualityUpdater);

			bool ignoreModification = EvaluationUpdateHelper.HasOption(AOldTask, "without modification");
			bool ignoreSlopeDeviation = EvaluationUpdateHelper.HasOption(AOldTask, "without slope modification");
						
			// Read excludes to transform into fGa option later
			// when creating option node exclude
			var excludes = new List<TInterval>();
			// An exclude element without df or da keeps NaN for that bound.
			foreach (MSXML2.IXMLDOMNode excludeNode in AOldTask.GetNodes("exclude"))
			{
				excludes.Add(new NamedInterval("df", excludeNode.GetAttributeValue("df", Double.NaN), "da", excludeNode.GetAttributeValue("da", Double.NaN)));
			}
			// create option node range
			var ranges = EvaluationUpdateHelper.ConvertRangesToMaterial(newTaskNode, AOldTask);
			// The flags are added only when set, so the range option never carries false entries
			// for them.
			if (ignoreModification)
				ranges.Add("ignore_crowning", ignoreModification);
			if (ignoreSlopeDeviation)
				ranges.Add("ignore_slope", ignoreSlopeDeviation);
			newTaskNode.CreateOptionNode("range", ranges);

			// create option nodes exclude
			foreach (TInterval excludeRange in excludes)
				newTaskNode.CreateOptionNode("exclude", excludeRange);
		}

		/// <summary>
		/// Same as UpdateTaskFalpha, but the task type stays "calculate Falpha" while the feature
		/// is signedFalpha and may also carry a diameter option.
		/// </summary>
		internal static void UpdateTaskSignedFalpha(MSXML2.IXMLDOMNode AObjectTasksNode, MSXML2.IXMLDOMNode AOldTask, MSXML2.IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			MSXML2.IXMLDOMNode newTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate Falpha");
			if (newTaskNode == null)
				return;
			
			string featureName = "signedFalpha";
			string featureNewName = AOldTask.GetValue("option/@rename", featureName); // Possibly changed name by renaming
			
			// Create feature node "signedFalpha"
			MSXML2.IXMLDOMNode signedFalpha = EvaluationNodeHandler.CreateFeatureNode(newTaskNode, AToleranceNode, featureName, featureNewName, null, AQualityUpdater);
			
			bool ignoreModification = EvaluationUpdateHelper.HasOption(AOldTask, "without modification");
			bool ignoreSlopeDeviation = EvaluationUpdateHelper.HasOption(AOldTask, "without slope modification");
			string diameter = AOldTask.GetValue("ref/@diameter", "");
						
			// Read excludes to transform into fGa option later
			// when creating option node exclude
			var excludes = new List<TInterval>();
			foreach (MSXML2.IXMLDOMNode excludeNode in AOldTask.GetNodes("exclude"))
			{
				excludes.Add(new NamedInterval("df", excludeNode.GetAttributeValue("df", Double.NaN), "da", excludeNode.GetAttributeValue("da", Double.NaN)));
			}
			// create option node range
			var ranges = EvaluationUpdateHelper.ConvertRangesToMaterial(newTaskNode, AOldTask);
			if (ignoreModification)
				ranges.Add("ignore_crowning", ignoreModification);
			if (ignoreSlopeDeviation)
				ranges.Add("ignore_slope", ignoreSlopeDeviation);
			newTaskNode.CreateOptionNode("range", ranges);
			
			// create option nodes exclude
			foreach (TInterval excludeRange in excludes)
				newTaskNode.CreateOptionNode("exclude", excludeRange);
			
			// The diameter is attached only when it is non-blank and the feature node was actually
			// created.
			if (!String.IsNullOrWhiteSpace(diameter) && signedFalpha != null)
				signedFalpha.CreateOptionNode("diameter", diameter);
		}

		internal static void UpdateTaskffalpha(MSXML2.IXMLDOMNode AObjectTasksNode, MSXML2.IXMLDOMNode AOldTask, MSXML2.IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			MSXML2.IXMLDOMNode newTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate ffalpha");
			if (newTaskNode == null)
				return;
			
			string featureName = AOldTask.GetValue("option/@feature", "ffalpha");
			string featureNewName = AOldTask.GetValue("option/@rename", featureName); // Possibly changed name by renaming
			bool signed = EvaluationUpdateHelper.HasOption(AOldTask, "signed");
			
			var regressions = new List<string>();
			TInterval exclude_df_da = null;
			if (AOldTask.GetAttributeValue("type", "", (XMLDOMNamespace)null) == "calculate relief")
			{
				newTaskNode.SetAttributeValue("converter", "nonblocking");
				string regression = AOldTask.GetValue("ref[@range]/@range", "");
				regressions.Add(regression);
				featureNewName = featureName + AOldTask.GetValue("option/@name", (regression == "root") ? "Cf" : "Ca");
			}
			else
				regressions.AddRange(AOldTask.GetStringValues("ref[@range]/@range"));
			
			// The task-level df/da pair is used only when both elements exist. It then replaces
			// the material conversion for every regression.
			if ((AOldTask.GetNode("da") != null) && (AOldTask.GetNode("df") != null))
			{
				exclude_df_da = new NamedInterval("df", AOldTask.GetValue("df", double.NaN), "da", AOldTask.GetValue("da", double.NaN));
			}
			
			// Create feature node "ffalpha"
			EvaluationNodeHandler.CreateFeatureNode(newTaskNode, AToleranceNode, featureName, featureNewName, null, AQualityUpdater);
			// create option node signed - indicates, that signed values are transferred
			if (signed)
				newTaskNode.CreateOptionNode("signed", signed);

			// read excludes
			var excludes = new List<TInterval>();
			foreach (MSXML2.IXMLDOMNode excludeNode in AOldTask.GetNodes("exclude"))
			{
				excludes.Add(new NamedInterval("df", excludeNode.GetAttributeValue("df", Double.NaN), "da", excludeNode.GetAttributeValue("da", Double.NaN)));
			}

			// create option node range with sub options
			foreach (string regression in regressions)
			{
				// Each regression gets its own range option.
				var range = new SortedList<string, object> { { "regression", regression } };
				if (exclude_df_da != null)
				{
					range.Add("non_material", exclude_df_da);
					range.Add("material", exclude_df_da);
				}
				else
					range.AddRange(EvaluationUpdateHelper.ConvertRangesToMaterial(newTaskNode, AOldTask, regression));
				newTaskNode.CreateOptionNode("range", range, false, false);
			}
			// With no regressions, the df/da pair alone still produces one range option. With
			// neither, no range option is written.
			if (regressions.Count == 0 && exclude_df_da != null)
				newTaskNode.CreateOptionNode("range", new SortedList<string, object> { { "non_material", exclude_df_da }, { "material", exclude_df_da } }, false, false);

			// create option nodes exclude
			foreach (TInterval excludeRange in excludes)
				newTaskNode.CreateOptionNode("exclude", excludeRange, false, false);
		}

		internal static void UpdateTaskfHalpha(MSXML2.IXMLDOMNode AObjectTasksNode, MSXML2.IXMLDOMNode AOldTask, MSXML2.IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			MSXML2.IXMLDOMNode newTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate fHalpha");
			if (newTaskNode == null)
				return;

			string fHalpha = "fHalpha"; // Assume the fHalpha task has no option rename
			string fHalpha_newName = AOldTask.GetValue("option/@rename", fHalpha); // Possibly changed name by renaming
			
			// Create feature node "fHalpha"
			EvaluationNodeHandler.CreateFeatureNode(newTaskNode, AToleranceNode, fHalpha, fHalpha_newName, null, AQualityUpdater);

			bool ignoreModification = EvaluationUpdateHelper.HasOption(AOldTask, "without modification");
			bool ignoreSlopeDeviation = EvaluationUpdateHelper.HasOption(AOldTask, "without slope modification");
			bool signInverse = EvaluationUpdateHelper.HasOption(AOldTask, "sign inverse");
			// The angle format is written only when it is non-blank.
			string format = AOldTask.GetValue("ref/@angle", String.Empty);
			// Both intervals use the df/da names. ref df/da becomes the projection, and ref
			// dxf/dxa becomes the reference.
			TInterval fHalpha_df_da = new NamedInterval("df", AOldTask.GetValue("ref/@df", double.NaN), "da", AOldTask.GetValue("ref/@da", double.NaN));
			TInterval fHalpha_dxf_dxa = new NamedInterval("df", AOldTask.GetValue("ref/@dxf", double.NaN), "da", AOldTask.GetValue("ref/@dxa", double.NaN));
			// read excludes
			var excludes = new List<NamedInterval>();
			// Unlike the other profile tasks, these excludes are not task options. They are added
			// at the end as exclude elements of the "main" range two levels above the new task.
			foreach (MSXML2.IXMLDOMNode excludeNode in AOldTask.GetNodes("exclude"))
			{
				excludes.Add(new NamedInterval("df", excludeNode.GetAttributeValue("df", Double.NaN), "da", excludeNode.GetAttributeValue("da", Double.NaN)));
			}

			// create option node sub node reference
			if (!fHalpha_dxf_dxa.IsNaN) // reference is optional, missing -> 0 -> no reference node necessary to create
				newTaskNode.CreateOptionNode("reference", fHalpha_dxf_dxa);
			// create option node sub node projection
			if (!fHalpha_df_da.IsNaN) // projection is optional if lower/upper tip diameter are used, missing -> current root to tip @ 0.15 and 0.85 radius
				newTaskNode.CreateOptionNode("projection", fHalpha_df_da);
			// create option node ignore_crowning
			if (ignoreModification)
				newTaskNode.CreateOptionNode("ignore_crowning", ignoreModification);
			// create option node ignore_slope
			if (ignoreSlopeDeviation)
				newTaskNode.CreateOptionNode("ignore_slope", ignoreSlopeDeviation);
			// create option node sub node sign_inverse
			if (signInverse)
				newTaskNode.CreateOptionNode("sign_inverse", true);
			// create option node sub node format
			if (!String.IsNullOrWhiteSpace(format))
				newTaskNode.CreateOptionNode("format", format);

			// create option nodes sub node exclude
			foreach (NamedInterval exludeRange in excludes)
				newTaskNode.GetParentNode().GetParentNode().GetNode("ranges/range[@name='main']").AddElement("exclude").SetAttributeValue(exludeRange.StartName, exludeRange.Start).SetAttributeValue(exludeRange.EndName, exludeRange.End);
		}

		/// <summary>
		/// The whole task is skipped when CheckForCrowning fails. It writes Calpha, fCalpha and dC,
		/// with "f" prefixed to the renamed name as well, so a rename "C1" gives "fC1".
		/// </summary>
		internal static void UpdateTaskCalpha(MSXML2.IXMLDOMNode AObjectTasksNode, MSXML2.IXMLDOMNode AOldTask, MSXML2.IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			if (!EvaluationUpdateHelper.CheckForCrowning(AObjectTasksNode, AOldTask))
				return;

			MSXML2.IXMLDOMNode newTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate Calpha");
			// nothing to do for missing task
			if (newTaskNode == null)
				return;

			string calpha = "Calpha"; // Assume the Calpha task has no option rename
			string calpha_newName = AOldTask.GetValue("option/@rename", calpha); // Possibly changed name by renaming
			
			// Create feature node "Calpha"
			EvaluationNodeHandler.CreateFeatureNode(newTaskNode, AToleranceNode, calpha, calpha_newName, null, AQualityUpdater);
			// Create feature node "fCalpha"
			EvaluationNodeHandler.CreateFeatureNode(newTaskNode, AToleranceNode, "f" + calpha, "f" + calpha_newName, null, AQualityUpdater);

			string path = AOldTask.GetValue("ref/@path", "").PathConvert();
			// The flag is taken from the active dC task whose converted ref path equals this
			// task's. When none matches, FirstOrDefault yields null.
			bool dCaccordingToSlpe = EvaluationUpdateHelper.HasOption(EvaluationNodeHandler.GetActiveNodes(AOldTask, "../task[@type='calculate dC']").FirstOrDefault(n => n.GetValue("ref/@path", "").PathConvert() == path), "dC according to slope");
			EvaluationNodeHandler.CreateFeatureNode(newTaskNode,
													AToleranceNode,
													"dC",
													"dC", 
													new SortedList<string, object> { { "according_to_slope", dCaccordingToSlpe } },
													AQualityUpdater);
			// The reference option is always written, even when both diameters are NaN.
			var profileDiameters = new NamedInterval("df", AOldTask.GetValue("ref/@df", double.NaN), "da", AOldTask.GetValue("ref/@da", double.NaN));
			// create option node sub node reference
			newTaskNode.CreateOptionNode("reference", profileDiameters);
		}

		internal static void UpdateTaskProfileHump(MSXML2.IXMLDOMNode AObjectTasksNode, MSXML2.IXMLDOMNode AOldTask, MSXML2.IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			MSXML2.IXMLDOMNode newTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate profile_hump");
			// nothing to do for missing task
			if (newTaskNode == null)
				return;

			string hump_h = "hump_h"; // Assume the hump_h task has no option name
			string hump_h_newName = AOldTask.GetValue("option/@name", hump_h); // Possibly changed name by renaming
			string hump_dh_newName = (hump_h_newName == hump_h) ? "hump_dh": "d" + hump_h_newName;
			string hump_guide_newName = (hump_h_newName == hump_h) ? "hump_guide" : "guide_" + hump_h_newName;

			// Create feature node "hump_h"
			MSXML2.IXMLDOMNode hump_h_node = EvaluationNodeHandler.CreateFeatureNode(newTaskNode, AToleranceNode, hump_h, hump_h_newName, null, AQualityUpdater);
			// Create feature node "hump_dh"
			MSXML2.IXMLDOMNode hump_dh_node = EvaluationNodeHandler.CreateFeatureNode(newTaskNode, AToleranceNode, "hump_dh", hump_dh_newName, null, AQualityUpdater);
			// Create feature node "hump_guide"
			EvaluationNodeHandler.CreateFeatureNode(newTaskNode, AToleranceNode, "hump_guide", hump_guide_newName, null, AQualityUpdater);

			// collect references, not necessary in case of default evaluation borders
			var reference = new NamedInterval("df", AOldTask.GetValue("ref/@df", double.NaN), "da", AOldTask.GetValue("ref/@da", double.NaN));
			// The peak guide's h and dh become nominal values on the hump_h and hump_dh features,
			// but only when non-blank.
			var humpNominalH = AOldTask.GetValue("guide[@name='peak']/@h", "");
			var humpNominalDH = AOldTask.GetValue("guide[@name='peak']/@dh", "");
			
			var guides = new Dictionary<string, object>();
			// Guides without a name are skipped, as are guides with neither w nor a valid df/da
			// interval. Two guides with the same name make Dictionary.Add throw ArgumentException.
			foreach (MSXML2.IXMLDOMNode node in AOldTask.GetNodes("guide"))
			{
				string name = node.GetAttributeValue("name", "");
				if (String.IsNullOrWhiteSpace(name))
					continue;
				string w = node.GetAttributeValue("w", "");
				double df = node.GetAttributeValue("df", Double.NaN);
				double da = node.GetAttributeValue("da", Double.NaN);
				var tInterval = new NamedInterval("df", df, "da", da);
				Dictionary<string, object> guideContent = new Dictionary<string, object>();
				if (!String.IsNullOrWhiteSpace(w))
					guideContent.Add("w", w);
				if (!tInterval.IsNaN)
					guideContent.Add("d", tInterval);
				if (guideContent.Count > 0)
					guides.Add(name, guideContent);
			}

			if (!String.IsNullOrWhiteSpace(humpNominalH))
				hump_h_node.GetNodeExt("nominal", true).SetAttributeValue("value", humpNominalH);
			
			if (!String.IsNullOrWhiteSpace(humpNominalDH))
				hump_dh_node.GetNodeExt("nominal", true).SetAttributeValue("value", humpNominalDH);
			
			// create option node sub node reference
			if (!reference.IsNaN) // reference is optional, missing -> 0 -> no reference node necessary to create
				newTaskNode.CreateOptionNode("reference", reference);
			
			// create option nodes sub node guide
			if (guides.Count > 0)
				newTaskNode.CreateOptionNode("guide", guides);
		}

		/// <summary>
		/// Writes the H1alpha feature, which may be renamed. The reference option is always
		/// written, even when df/da are missing.
		/// </summary>
		internal static void UpdateTaskH1alpha(MSXML2.IXMLDOMNode AObjectTasksNode, MSXML2.IXMLDOMNode AOldTask, MSXML2.IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
		{
			MSXML2.IXMLDOMNode newTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate H1alpha");
			if (newTaskNode == null)
				return;

			string H1alpha = "H1alpha"; 
			string H1alpha_newName = AOldTask.GetValue("option/@rename", H1alpha); // Possibly changed name by renaming
			
			// Create feature node "H1alpha"
			EvaluationNodeHandler.CreateFeatureNode(newTaskNode, AToleranceNode, H1alpha, H1alpha_newName, null, AQualityUpdater);

			// collect references, not necessary in case of default evaluation borders
			var reference = new NamedInterval("df", AOldTask.GetValue("ref/@df", double.NaN), "da", AOldTask.GetValue("ref/@da", double.NaN));
			
			newTaskNode.CreateOptionNode("reference", reference);
		}

		internal static void UpdateProfileAOI(MSXML2.IXMLDOMNode AObjectTasksNode, MSXML2.IXMLDOMNode AOldTask, MSXML2.IXMLDOMNode newTaskNode, QualityUpdater AQualityUpdater = null)
		{
			// The aoi option goes on the options of the tasks node's parent, built from the old
			// start and end diameters.
			MSXML2.IXMLDOMNode optionsNode = AObjectTasksNode.GetParentNode().GetNodeExt("options", true);
			var evaluationArea = new NamedInterval("df", AOldTask.GetValue("start_diameter", Double.NaN), "da", AOldTask.GetValue("end_diameter", Double.NaN));
			// An existing aoi option is removed only when the old task has a link attribute.
			if (AOldTask.HasAttribute("link"))
				optionsNode.DeleteNode("option[@name='aoi']");
			optionsNode.CreateOptionNode("aoi", evaluationArea);
		}

		internal static void UpdateDynamicZoneEvaluation(MSXML2.IXMLDOMNode AObjectTasksNode, MSXML2.IXMLDOMNode AOldTask, MSXML2.IXMLDOMNode newTaskNode, QualityUpdater AQualityUpdater)
		{
			// The old task is copied unchanged into the tasks node, apart from its ref children.
			MSXML2.IXMLDOMNode clonedTask = AObjectTasksNode.AddCloneChild(AOldTask);
			DOMDocumentExtension.DeleteNodes(clonedTask, "ref");
		}
		#endregion
	}
	#endregion
}
