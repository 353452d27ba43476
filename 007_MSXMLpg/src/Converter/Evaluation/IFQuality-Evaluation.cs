/*
 * Converts old evaluation task nodes in an MSXML document into new task structures, through static
 * handlers that all take the object's tasks node, the old task, a tolerance or spare node and a
 * QualityUpdater. Most handlers ask EvaluationNodeHandler.CreateTaskNode for a task of a fixed
 * type, stop at once when it yields null, and then attach feature nodes built from the tolerance
 * node. The area-of-interest handlers instead write limits onto the interval under the aoi option
 * of the tasks node's parent. The operations handlers also set gear-nominal rounding modes,
 * section pairs and a synchronisation option derived from the drive direction.
 */
using System;
using System.Collections.Generic;

using MSXML2;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Converter;
using Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation;

using static Zenlelio.DortaRa.InvoluteNX.Common.DOMDocumentExtension;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation {

	/// <summary>
	/// Handlers for flank measurements: AOI limits for profile, lead and section, plus tasks for
	/// intersections, form deviations, Fsigma, ffsigma, waviness and section collection.
	/// </summary>
	class GalreriaFlankUpdater {

		#region profile

		/// <summary>Process masks for profiles are updated here</summary>
		internal static void UpdateProfileAOI(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n,
												QualityUpdater _) {
			//if AOldTask has attribut: flank_actual_link then aoi for section is defined, other profile has to be flank actual
			//if AOldTask has child: task[@type='section_composite_flank aoi'] then nothing to do, this is a new mask for profile fanks
			if ((AOldTask.HasAttribute("link")) || (AOldTask.GetNode("task[@type='section_composite_flank aoi']") != null)) return;

			// Skipped above when the old task carries a link attribute or already has a
			// section_composite_flank aoi child task; otherwise the path options, then
			// option[@name='aoi'], then interval is resolved from the parent of the tasks node.
			var node = AObjectTasksNode.GetParentNode().GetNodeExt("options", true, false)
									   .GetNodeExt("option[@name='aoi']", true, false)
									   .GetNodeExt("interval", true, false);


			// Profile limits are diameters: df from start_diameter and da from end_diameter, each
			// NaN when the old task lacks the value.
			node.SetAttributeValue("df", AOldTask.GetValue("start_diameter", Double.NaN));
			node.SetAttributeValue("da", AOldTask.GetValue("end_diameter",   Double.NaN));
		}

		#endregion

		#region lead

		/// <summary>Trace masks for leads are updated here</summary>
		internal static void UpdateLeadAOI(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n,
												QualityUpdater _) {
			//if AOldTask has attribut: flank_actual_link then aoi for section is defined, other trace has to be flank actual
			//if AOldTask has child: task[@type='section_composite_flank aoi'] then nothing to do, this is a new mask for trace flanks
			if ((AOldTask.HasAttribute("link")) || (AOldTask.GetNode("task[@type='section_composite_flank aoi']") != null)) return;

			var node = AObjectTasksNode.GetParentNode().GetNodeExt("options", true, false)
									   .GetNodeExt("option[@name='aoi']", true, false)
									   .GetNodeExt("interval", true, false);

			// Lead limits are heights rather than diameters: zu from start_height and zo from
			// end_height, NaN when absent.
			node.SetAttributeValue("zu", AOldTask.GetValue("start_height", Double.NaN));
			node.SetAttributeValue("zo", AOldTask.GetValue("end_height",   Double.NaN));
		}

		#endregion

		#region section flank

		/// <summary>Section masks for active sections are updated here</summary>
		internal static void UpdateSectionAOI(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n,
												QualityUpdater _) {
			// Unlike the profile and lead handlers there is no link or child-task check here, so
			// all four limits are written on every call.
			var node = AObjectTasksNode.GetParentNode().GetNodeExt("options", true, false)
									   .GetNodeExt("option[@name='aoi']", true, false)
									   .GetNodeExt("interval", true, false);
			node.SetAttributeValue("df", AOldTask.GetValue("start_diameter", Double.NaN));
			node.SetAttributeValue("da", AOldTask.GetValue("end_diameter",   Double.NaN));
			node.SetAttributeValue("zu", AOldTask.GetValue("start_height",   Double.NaN));
			node.SetAttributeValue("zo", AOldTask.GetValue("end_height",     Double.NaN));
		}
		#endregion

		#region intersections

		/// <summary>Intersections are in AOldTask under node intersections</summary>
		/// <param name="AToleranceNode">Nodestructure holds tolerance values and errorseparation</param>
		internal static void UpdateIntersections(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode,
											  QualityUpdater _) {
			// A null task node means no task was made, and no intersection_point feature is added.
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate intersections");
			if(taskNode==null) return;
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "intersections", "intersection_point");
		}

		#endregion

		#region calculate form_deviations

		internal static void UpdateCalculateFormDeviations(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode,
														   QualityUpdater _) {
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate form_deviations");
			if (taskNode == null) return;
			// Both features are read from the same tolerance node, giving one form-deviation task
			// with an ff and an Rff feature.
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "ff",  "ff");
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "Rff", "Rff");
		}

		#endregion

		#region calculate Fsigma
		internal static void UpdateCalculateFsigma(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode,
												   QualityUpdater _) {
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate Fsigma");

			if (taskNode==null) return;

			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "Fsigma", "Fsigma");
		}

		#endregion

		#region calculate ffsigma
		internal static void UpdateCalculateFlankFormDeviations(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode,
																QualityUpdater _) {
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate ffsigma");

			if (taskNode==null) return;

			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "ffsigma", "ffsigma");
		}

		#endregion

		#region waviness
		internal static void UpdateWaviness(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater) {
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate waviness");
			if (taskNode == null) return;
			//filter for previos measurements ( not from current workflow )
			if ((AOldTask == null)||(AOldTask.GetNodeName() == "tasks")) {
				// An old task that is null or is a tasks element does not come from the current
				// workflow, so an existing waviness task is searched two levels above the tasks
				// node, under profile first and then under lead; finding neither ends the method
				// with the new task left empty.
				IXMLDOMNode oldTaskNode = AObjectTasksNode.GetParentNode().GetParentNode().GetNode("profile/tasks/task[@type='calculate waviness']");
				if (oldTaskNode == null) oldTaskNode = AObjectTasksNode.GetParentNode().GetParentNode().GetNode("lead/tasks/task[@type='calculate waviness']");
				if (oldTaskNode == null) return;
				AOldTask = oldTaskNode;
			}
			//Options and features are going to clone
			foreach (IXMLDOMNode xOption in AOldTask.selectNodes("option|feature")) {
				taskNode.AddCloneChild(xOption);
			}
			var name = "betaw";
			// The direction comes from the betaw tolerance entry; when it is empty the feature is
			// created with no attribute list, otherwise with a direction attribute.
			string direction = AToleranceNode.GetNode("betaw").GetAttributeValue("direction", "");

			if (direction.IsNullOrEmpty())
				AddTolerance();
			else
				AddTolerance(new SortedList<string, object> { { "direction",direction } });
			return;
			// The local function captures taskNode and name, so both calls above build the same
			// betaw feature and differ only in the attributes.
			void AddTolerance(SortedList<string, object> AAtts = null) => EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, name, name, AAtts, AQualityUpdater);
		}
		#endregion

		#region collect section_composite_flank aoi

		//collected sections for calculatio once
		internal static void UpdateCollectSectionFlankObject(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _ = null) {

			// Only option children of the old task are cloned here; features are not.
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "collect section_composite_flanks");
			if(taskNode==null) return;


			foreach (IXMLDOMNode xAOI in AOldTask.selectNodes("option")) {
				taskNode.AddCloneChild(xAOI);
			}
		}

		#endregion
	}

	/// <summary>
	/// Handlers for gear-level operations: determining gear nominals, mate pairing, clearances and
	/// the synchronisation option.
	/// </summary>
	class GalreriaOperationsUpdater {

		#region master_gear

		/// <summary>
		/// Makes up to three tasks: determine gear_basics, determine gear_nominals and determine
		/// gear_pitches, each limited to its own list of feature types.
		/// </summary>
		internal static void UpdateMasterGear(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null) {

			UpdateDetermineGearNominals(AObjectTasksNode, AOldTask, AToleranceNode, AQualityUpdater,
				"gear_basics", new[] { "tip_diameter", "root_diameter", "face_width" });
			UpdateDetermineGearNominals(AObjectTasksNode, AOldTask, AToleranceNode, AQualityUpdater,
				"gear_nominals", new[] { "helix_angle", "pressure_angle", "normal_module" });
			UpdateDetermineGearNominals(AObjectTasksNode, AOldTask, AToleranceNode, AQualityUpdater,
				"gear_pitches", new[] { "number_of_teeth", "addendum_modification" });
		}

		internal static void UpdateDetermineGearNominals(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater, string ATaskName, IEnumerable<string> ATypes) {

			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, $"determine {ATaskName}");
			if (taskNode == null) return;
			// A type gets a feature only if it is both in ATypes and among the old task's
			// option/@determine values; features follow the order of ATypes.
			var types = AOldTask.GetStringValues("option/@determine");
			var rounding = AOldTask.GetValue("option/@rounding", "");
			foreach (var type in ATypes) {
				if (types.Contains(type)) {
					var node = EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, type, type, null, AQualityUpdater);
					// The rounding variable is not reset between types, so a value chosen for one
					// type stays in effect for the types after it in ATypes.
					if (type  == "normal_module") {
						rounding = AOldTask.GetValue("option/@modul_rounding", AOldTask.GetValue("option/@rounding", ""));
						if (rounding == "DIN 780") rounding = "DIN 780-1:1977-05";
					}
					// Pressure angle rounds to 2.5° whenever addendum_modification is also being
					// determined, whatever rounding the old task gave.
					if((type == "pressure_angle") && (types.Contains("addendum_modification"))) rounding = @"2.5°";
					if (!string.IsNullOrWhiteSpace(rounding)) {
						// A negative integer rounding such as "-2" is stored as "2"; non-integer
						// values such as "DIN 780-1:1977-05" pass unchanged.
						if ((Int32.TryParse(rounding, out var digits)) && (digits < 0)) rounding = Math.Abs(digits).ToString();
						DOMDatastore.CreateOptionNode(node, "modus", rounding);

					}
				}

			}
		}
		#endregion

		#region section_composite_tolerances

		internal static void UpdateTaskCalculatePairing(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater) {

			// The clearance features are added only when the task is created, but the pairing
			// below runs either way.
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, $"calculate global_clearances");
			if (taskNode != null) {
			EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "clearance-axial-distance", "clearance-axial-distance", null, AQualityUpdater);
				EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "clearance-normal", "clearance-normal", null, AQualityUpdater);

			}
			// Setup mate pair path
			var ltPath = AOldTask.GetValue("ref/@base_path", "");
			var rtPath = AOldTask.GetValue("ref/@path", "");
			// One define transverse_section_pairs task is shared by the object's tasks: the first
			// call creates it with mode static and each call appends one pair.
			var pairNode = AObjectTasksNode.GetNode("task[@type='define transverse_section_pairs']");
			if (pairNode == null) {
				pairNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, $"define transverse_section_pairs");
				if (pairNode == null) return;

				DOMDatastore.CreateOptionNode(pairNode, "mode", "static");
			}
			var pair = pairNode.AddElement("pair");
			pair.SetAttributeValue("male",   ExtractID(ltPath));
			pair.SetAttributeValue("female", ExtractID(rtPath));		
		}

		static string ExtractID(string APath) => APath.Replace("transverse_section[@id=\"","").Replace("\"]","");
			

		#endregion

		#region section_composite_tolerances

		/// <summary>clearances of transverse pairs or base are defined</summary>
		/// <param name="AToleranceNode">Nodestructure holds tolerance values and errorseparation</param>
		/// <param name="AQualityUpdater">Obsolete, creates node quality</param>
		internal static void UpdateTransverseSectionPairing(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode,
											  QualityUpdater AQualityUpdater) {

			// Builds base_clearance with TN and TS, then clearance with phi_delta and Fs/F_s, all
			// read from the active clearances node; a null from either CreateTaskNode ends the
			// method before the per-mark features, the synchronisation option and the
			// gap_interpolation option.
			var taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, $"calculate base_clearance");
			if (taskNode == null) return;
			EvaluationNodeHandler.CreateFeatureNode(taskNode,  EvaluationNodeHandler.GetActiveNode(AToleranceNode, "clearances"), "TN", "TN",null, AQualityUpdater);
			EvaluationNodeHandler.CreateFeatureNode(taskNode,  EvaluationNodeHandler.GetActiveNode(AToleranceNode, "clearances"), "TS", "TS", null, AQualityUpdater);
			var cltaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, $"calculate clearance");
			if (cltaskNode == null) return;
			EvaluationNodeHandler.CreateFeatureNode(cltaskNode, EvaluationNodeHandler.GetActiveNode(AToleranceNode, "clearances"), "phi_delta", "phi_delta", null, AQualityUpdater);
			EvaluationNodeHandler.CreateFeatureNode(cltaskNode, EvaluationNodeHandler.GetActiveNode(AToleranceNode, "clearances"), "Fs", "F_s", null, AQualityUpdater);
			// Setup clearance ID from tolerance_template
			foreach(var ID in AOldTask.ownerDocument.GetStringValues("//nominals/basic_data/shape/outline/point/@mark")) {
            	// Each outline point mark in the document yields one clearance feature carrying
            	// that mark, whose nominal, quality, tolerance and warning limits come from the
            	// clearance entry with the same mark under the active clearances node.
            	var atts = new SortedList<string,object>() { { "mark", ID } };
            	var node = EvaluationNodeHandler.CreateFeatureNode(cltaskNode, null, "clearance", ID, atts, AQualityUpdater);
            	var totNode = EvaluationNodeHandler.GetActiveNode(AToleranceNode, "clearances").GetNode(@"clearance[@mark='"+ID+"']");
            	EvaluationNodeHandler.CreateNominalNode(node, totNode);
            	EvaluationNodeHandler.CreateQualityNode(node, totNode, AQualityUpdater);
            	EvaluationNodeHandler.CreateToleranceNode(node, totNode);
            	EvaluationNodeHandler.CreateWarningLimitNodes(node, totNode);
			}
			// If task has feature node, create drive option with direction
			if (cltaskNode.GetNode("feature")!=null) UpdateDriveDirection(cltaskNode, AOldTask);
			// Create gap_interpolation option if not already done before
			DOMDatastore.CreateOptionNode(AObjectTasksNode.parentNode.GetNodeExt("options", true, false), "gap_interpolation", true);

		}

		private static void UpdateDriveDirection(IXMLDOMNode ATaskNode, IXMLDOMNode AOldTask) {
			var args = new SortedList<string,object>();
			var driveDir = AOldTask.GetValue("ref/@driveDirection", "");
			var helixDir = AOldTask.ownerDocument.GetValue("//nominals/basic_data/helix_angle/@direction", "");
			var modus = "direct";

			// Explicit rotation directions are also written back to the document's main_rotor
			// rotation_direction; up and down are mapped through the helix direction, e.g. up with
			// a right helix gives clockwise; with any other helix value the text up or down is
			// kept.
			switch (driveDir) {
				case "clockwise":
				case "counterclockwise":
					AOldTask.GetOwnerDocument().SetValue("//nominals/basics/data/main_rotor/@rotation_direction", driveDir);
					break;

				case "up":
					if (helixDir == "right") driveDir = "clockwise";
					if (helixDir == "left")  driveDir = "counterclockwise";
					break;

				case "down":
					if (helixDir == "right") driveDir = "counterclockwise";
					if (helixDir == "left")  driveDir = "clockwise";
					break;

				// Synchronous mode drops the rotation direction, keeps a non-blank nominal_offset,
				// and becomes contour_point when an outline point is found.
				case "synchronous":	// Delivers undecisive results for whole gear body, but correct results from AppletFlank
					modus = "symmetric";
					var nominalOffset = AOldTask.GetValue("ref/@nominal_offset", "");
					if (!string.IsNullOrWhiteSpace(nominalOffset)) args.Add("nominal_offset", nominalOffset);	// Original parameter is not used
					driveDir = "";
					var contourPoint = GetContourPoint(AOldTask);
					if (contourPoint > -1) {
						modus = "contour_point";
						args.Add("point", contourPoint);
					}
					break;


			}
			// Unmatched drive values, including empty ones, leave modus direct, and any non-blank
			// direction is passed on as main_rotor_rotation_direction.
			args.Add("modus"   , modus);
			if (!string.IsNullOrWhiteSpace(driveDir)) args.Add("main_rotor_rotation_direction", driveDir);

			DOMDatastore.CreateOptionNode(ATaskNode, "synchronisation", args);
		}


		/// <summary>
		/// Returns the no attribute of the first outline point whose status is non-empty and
		/// contains p, e.g. statuses "" and "ap" with no=4 give 4; it returns -1 when no point
		/// matches or the matching point lacks no.
		/// </summary>
		private static int GetContourPoint(IXMLDOMNode AOldTask) {
			foreach (IXMLDOMNode node in AOldTask.ownerDocument.GetNode("//nominals/basic_data/shape/outline").GetNodes("point[not(@status='')]")) {
				if (node.GetAttributeValue("status").Contains("p")) return node.GetAttributeValue("no",-1);
			}
			return -1;
		}

		#endregion
	}
}
