/*
 * Converts old-style helix and lead tasks into new-style task nodes, one static method per task
 * type. Each method takes the object's tasks node, the old task and a tolerance node, and asks
 * EvaluationNodeHandler.CreateTaskNode for a new task. When that returns null, the method stops.
 * Otherwise it adds feature nodes, which take their tolerances from the tolerance node and the
 * optional QualityUpdater. It then turns the old task's ref attributes, option names and exclude
 * children into option nodes. Depending on the method, these go on the new task, on the object's
 * options node or on the object's main range. UpdateTaskChelix first requires
 * EvaluationUpdateHelper.CheckForCrowning to pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
    /// <summary>
    /// xml converter 2022 // helper class // quality node updater // helix
    /// </summary>
    internal class GalreriaHelixUpdater
    {
        #region axial runout ; proof Rx
        /// <summary>
        /// Updates a task to calculate axial runout.
        /// </summary>
        /// <param name="AObjectTasksNode">The task node.</param>
        /// <param name="AOldTask">The old task.</param>
        /// <param name="AToleranceNode">The tolerance node.</param>
        internal static void UpdateTaskAxialRunout(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            // A null result means no new task was made, so no features or options are written.
            IXMLDOMNode vTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate axial_runout");

            if (vTaskNode == null) { return; }

            // The three features keep the same name in old and new form, so no rename lookup is
            // done.
            EvaluationNodeHandler.CreateFeatureNode(vTaskNode, AToleranceNode, "Frx", "Frx", AQualityUpdater: AQualityUpdater);
            EvaluationNodeHandler.CreateFeatureNode(vTaskNode, AToleranceNode, "fe", "fe", AQualityUpdater: AQualityUpdater);
            EvaluationNodeHandler.CreateFeatureNode(vTaskNode, AToleranceNode, "fc", "fc", AQualityUpdater: AQualityUpdater);

            // A missing attribute reads as false, so the option is always written, either true or
            // false. It goes to the options node under the tasks node's parent, not onto the new
            // task.
            bool vCorrectEccentricity = AOldTask.GetValue("ref/@correct_eccentricity", false);
            AObjectTasksNode.GetParentNode().GetNodeExt("options", true).CreateOptionNode("correct_eccentricity", vCorrectEccentricity);
        }
        #endregion

        #region calculate Fhelix
        /// <summary>
        /// Updates the task Fhelix in XML task format. Used to convert old task style to new task syle datablocks.
        /// </summary>
        /// <param name="AObjectTasksNode">The calculation node.</param>
        /// <param name="AOldTask">The old task to be converted.</param>
        /// <param name="AToleranceNode">The tolerance node to use.</param>
        internal static void UpdateTaskFhelix(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            IXMLDOMNode vNewTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate Fhelix");
            if (vNewTaskNode == null)
            {
                return;
            }

            string vNewName = "Fhelix";
            // An option/@rename value names the old feature to read; without it the old name
            // equals "Fhelix".
            string vOldName = AOldTask.GetValue("option/@rename", vNewName);
            // Old names spelled with "beta" are mapped to the "helix" spelling, for example
            // "Fbeta" becomes "Fhelix", before the feature lookup.
            if (vOldName.Contains("beta")) { vOldName = vOldName.Replace("beta", "helix"); }

            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, vNewName, vOldName, AQualityUpdater: AQualityUpdater);

            // Both flags are found by option name on the old task and later go into the range
            // option only when true.
            bool lIgnoreCrowning = EvaluationUpdateHelper.HasOption(AOldTask, "without modification");
            bool lIgnoreSlope = EvaluationUpdateHelper.HasOption(AOldTask, "without slope modification");

            // exclude
            List<TInterval> lExcludeRanges = new List<TInterval>();
            // Each exclude child becomes a zu/zo interval; a missing bound becomes NaN rather than
            // being dropped.
            foreach (IXMLDOMNode vExcludeNode in AOldTask.GetNodes("exclude"))
            {
                lExcludeRanges.Add(new NamedInterval("zu", vExcludeNode.GetAttributeValue("zu", double.NaN)
                                                     , "zo", vExcludeNode.GetAttributeValue("zo", double.NaN)));
            }

            // An empty range name is passed, so one range list covers the whole task; the flags
            // below are added to this list.
            SortedList<string, object> lRange = EvaluationUpdateHelper.ConvertRangesToMaterial(vNewTaskNode, AOldTask, "");

            // SortedList.Add throws if the key is already present, so these keys must not already
            // come back from ConvertRangesToMaterial.
            if (lIgnoreCrowning) { lRange.Add("ignore_crowning", lIgnoreCrowning); }
            if (lIgnoreSlope) { lRange.Add("ignore_slope", lIgnoreSlope); }

            // The range is written before the excludes, so the option order on the new task is
            // range first, then one exclude option per interval.
            vNewTaskNode.CreateOptionNode("range", lRange);

            foreach (TInterval lExclude in lExcludeRanges)
            {
                vNewTaskNode.CreateOptionNode("exclude", lExclude);
            }
        }
        #endregion


        #region calculate ffhelix
        /// <summary>
        /// Updates the task ffhelix in XML task format. Used to convert old task style to new task syle datablocks.
        /// </summary>
        /// <param name="AObjectTasksNode">The calculation node.</param>
        /// <param name="AOldTask">The old task to be converted.</param>
        /// <param name="AToleranceNode">The tolerance node to use.</param>
        internal static void UpdateTaskffhelix(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            IXMLDOMNode vNewTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate ffhelix");
            if (vNewTaskNode == null)
            {
                return;
            }

            string vNewName = "ffhelix";
            string vOldName = AOldTask.GetValue("option/@rename", vNewName);
            if (vOldName.Contains("beta")) { vOldName = vOldName.Replace("beta", "helix"); }

            List<string> vRangesList = new List<string>();



            // A "calculate relief" old task is mapped onto ffhelix: the new task gets
            // converter="nonblocking" and a single range taken from the first ref with a range.
            // The old feature name is then rebuilt, which discards any rename read above. The
            // suffix comes from option/@name, or else "Cu" for range "bottom" and "Co" for any
            // other range. For example, range "top" with no name gives "ffhelixCo".
            if (AOldTask.GetAttributeValue("type", "") == "calculate relief")
            {
                vNewTaskNode.SetAttributeValue("converter", "nonblocking");
                string vRange = AOldTask.GetValue("ref[@range]/@range", "");
                vRangesList.Add(vRange);
                vOldName = vNewName + AOldTask.GetValue("option/@name", vRange == "bottom" ? "Cu" : "Co");
            }
            else
            {
                // For any other task type, every ref range value is collected, so each yields its
                // own range option below.
                vRangesList.AddRange(AOldTask.GetStringValues("ref[@range]/@range"));
            }

            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, vNewName, vOldName, AQualityUpdater: AQualityUpdater);

            // exclude
            List<TInterval> lExcludeRanges = new List<TInterval>();
            foreach (IXMLDOMNode vExcludeNode in AOldTask.GetNodes("exclude"))
            {
                lExcludeRanges.Add(new NamedInterval("zu", vExcludeNode.GetAttributeValue("zu", double.NaN)
                                                     , "zo", vExcludeNode.GetAttributeValue("zo", double.NaN)));
            }


            // Each range is converted on its own and tagged with a "regression" key holding the
            // range name. An empty list writes no range option, while a relief task missing its
            // range attribute writes one range with an empty name.
            foreach (string vRange in vRangesList)
            {
                SortedList<string, object> lRange = EvaluationUpdateHelper.ConvertRangesToMaterial(vNewTaskNode, AOldTask, vRange);
                lRange.Add("regression", vRange);
                vNewTaskNode.CreateOptionNode("range", lRange);
            }

            // Excludes are written after all range options, one option node per interval.
            foreach (TInterval lExclude in lExcludeRanges)
            {
                vNewTaskNode.CreateOptionNode("exclude", lExclude);
            }
        }
        #endregion

        #region calculate fHhelix
        /// <summary>
        /// Updates the task fHhelix in XML task format. Used to convert old task style to new task syle datablocks.
        /// </summary>
        /// <param name="AObjectTasksNode">The calculation node.</param>
        /// <param name="AOldTask">The old task to be converted.</param>
        /// <param name="AToleranceNode">The tolerance node to use.</param>
        internal static void UpdateTaskfHhelix(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            IXMLDOMNode vNewTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate fHhelix");
            if (vNewTaskNode == null)
            {
                return;
            }

            string vNewName = "fHhelix";
            string vOldName = AOldTask.GetValue("option/@rename", vNewName);
            if (vOldName.Contains("beta")) { vOldName = vOldName.Replace("beta", "helix"); }

            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, vNewName, vOldName, AQualityUpdater: AQualityUpdater);

            bool lIgnoreCrowning = EvaluationUpdateHelper.HasOption(AOldTask, "without modification");
            bool lIgnoreSlope = EvaluationUpdateHelper.HasOption(AOldTask, "without slope modification");

            // Angle and length are kept as raw strings; empty values later suppress the format and
            // projection options.
            string vAngle = AOldTask.GetValue("ref/@angle", string.Empty);
            string vLength = AOldTask.GetValue("ref/@length", string.Empty);
            // The old "facewidth" spelling is renamed to "face_width"; any other length passes
            // through unchanged.
            vLength = vLength == "facewidth" ? "face_width" : vLength;
            // active range
            NamedInterval vRange = new NamedInterval("zu", AOldTask.GetValue("ref/@zxu", double.NaN)
                                  , "zo", AOldTask.GetValue("ref/@zxo", double.NaN));

            // exclude
            List<NamedInterval> lExcludeRanges = new List<NamedInterval>();
            // Excludes for this task go into the object's main range rather than becoming options
            // on the task.
            foreach (IXMLDOMNode vExcludeNode in AOldTask.GetNodes("exclude"))
            {
                lExcludeRanges.Add(new NamedInterval("zu", vExcludeNode.GetAttributeValue("zu", double.NaN)
                                                   , "zo", vExcludeNode.GetAttributeValue("zo", double.NaN)));
            }


            // The sign defaults to "material-oriented". The first option name, other than "without
            // slope modification", that UpdateSignOption maps to a non-blank value replaces it,
            // and the loop stops there.
            string vSign = "material-oriented";
            foreach (string vAttr in AOldTask.GetStringValues("option[not(@name='without slope modification')]/@name"))
            {
                string vNewSign = EvaluationUpdateHelper.UpdateSignOption(vAttr);
                if (!string.IsNullOrWhiteSpace(vNewSign)) { vSign = vNewSign; break; }
            }


            // The reference interval, read from ref/@zxu and ref/@zxo, is written only when IsNaN
            // is false. Projection, crowning, slope and format options are likewise conditional,
            // while sign is always written.
            if (!vRange.IsNaN) { vNewTaskNode.CreateOptionNode("reference", vRange); }
            if (!string.IsNullOrWhiteSpace(vLength)) { vNewTaskNode.CreateOptionNode("projection", vLength); }
            if (lIgnoreCrowning) { vNewTaskNode.CreateOptionNode("ignore_crowning", lIgnoreCrowning); }
            if (lIgnoreSlope) { vNewTaskNode.CreateOptionNode("ignore_slope", lIgnoreSlope); }
            vNewTaskNode.CreateOptionNode("sign", vSign);
            if (!string.IsNullOrWhiteSpace(vAngle)) { vNewTaskNode.CreateOptionNode("format", vAngle); }
            foreach (NamedInterval vExcludeRange in lExcludeRanges)
            {
                // The path climbs from the task node to the object node and adds one exclude
                // element with zu and zo attributes per interval to the range named "main".
                vNewTaskNode
                    .GetParentNode().GetParentNode()
                    .GetNode("ranges/range[@name='main']")
                    .AddElement("exclude")
                    .SetAttributeValue(vExcludeRange.StartName, vExcludeRange.Start)
                    .SetAttributeValue(vExcludeRange.EndName, vExcludeRange.End);
            }
        }
        #endregion

        #region calculate Chelix
        /// <summary>
        /// Updates the task Chelix in XML task format. Used to convert old task style to new task syle datablocks.
        /// </summary>
        /// <param name="AObjectTasksNode">The calculation node.</param>
        /// <param name="AOldTask">The old task to be converted.</param>
        /// <param name="AToleranceNode">The tolerance node to use.</param>
        internal static void UpdateTaskChelix(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            // The whole conversion depends on CheckForCrowning; when it fails, no Chelix task is
            // created at all.
            if (!EvaluationUpdateHelper.CheckForCrowning(AObjectTasksNode, AOldTask)) { return; }

            IXMLDOMNode vNewTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate Chelix");
            if (vNewTaskNode == null)
            {
                return;
            }

            
            // The new feature is named "Cbeta" and, unlike the other methods here, the old name
            // gets no beta-to-helix rewrite.
            string vNewName = "Cbeta";
            string vOldName = AOldTask.GetValue("option/@rename", vNewName);

            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, vNewName, vOldName, AQualityUpdater: AQualityUpdater);
            // A second feature carries the "f" prefix on both names. For example, a rename "Cx"
            // gives the new name "fCbeta" and the old name "fCx".
            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, "f" + vNewName, "f" + vOldName, AQualityUpdater: AQualityUpdater);

            // The zC flag comes from the first active sibling "calculate zC" task whose converted
            // ref path equals this task's converted path. When no sibling matches, FirstOrDefault
            // hands null to HasOption.
            string vProfilePath = ConverterUtilities.PathConvert(AOldTask.GetValue("ref/@path", ""));
            bool vZcAccordingToSlope = EvaluationUpdateHelper.HasOption(
                EvaluationNodeHandler.GetActiveNodes(AOldTask, "../task[@type='calculate zC']").FirstOrDefault(n => ConverterUtilities.PathConvert(n.GetValue("ref/@path", "")) == vProfilePath),
                "zC according to slope"
                );
            // The zC feature carries the flag as an "according_to_slope" option.
            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode,
                                                    "zC", "zC", AQualityUpdater: AQualityUpdater,
                                                    AOptions: new SortedList<string, object> { { "according_to_slope", vZcAccordingToSlope } });

            // The reference interval from ref/@zu and ref/@zo is written even when both bounds are
            // NaN.
            NamedInterval vRange = new NamedInterval("zu", AOldTask.GetValue("ref/@zu", double.NaN)
                                   , "zo", AOldTask.GetValue("ref/@zo", double.NaN));
            vNewTaskNode.CreateOptionNode("reference", vRange);
        }
        #endregion

        #region calculate diameter
        /// <summary>
        /// Updates the task Diameter in XML task format. Used to convert old task style to new task syle datablocks.
        /// </summary>
        /// <param name="AObjectTasksNode">The calculation node.</param>
        /// <param name="AOldTask">The old task to be converted.</param>
        /// <param name="AToleranceNode">The tolerance node to use.</param>
        internal static void UpdateTaskDiameter(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater)
        {
            // Here AQualityUpdater has no default, so every caller must pass one.
            IXMLDOMNode vNewTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate diameter");
            if (vNewTaskNode == null)
            {
                return;
            }

            string vNewName = "D";
            string vOldName = AOldTask.GetValue("option/@rename", vNewName);

            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, vNewName, vOldName, AQualityUpdater: AQualityUpdater);
            // The "R" companion mirrors any rename: with rename "D1", the features are D/D1 and
            // RD/RD1.
            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, "R" + vNewName, "R" + vOldName, AQualityUpdater: AQualityUpdater);
        }
        #endregion
    }
}
