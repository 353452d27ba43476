/*
 * Adds "calculate common_value" tasks to an object's task list, one for each enabled feature found
 * under the profile, lead and helix elements of the document's evaluation node, and for each
 * direction. The three entry points differ only in the mode string. UpdateMeanTask uses that
 * string to name the new feature, choose its type and set its mode option. CollectFeatures does
 * the gathering: it builds a direction-specific filter path, looks up matching tolerance nodes,
 * and keeps one feature per name and direction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
    internal class GalreriaMeanUpdater
    {
        /// <summary>
        /// Variation mode puts "variation" before the feature name, prefixes the type with
        /// "variation_" and writes the mode option "range".
        /// </summary>
        internal static void UpdateTaskVariations(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            var mode = "variation";
            UpdateMeanTask(AObjectTasksNode, AOldTask, AToleranceNode, mode, AQualityUpdater);
        }

        /// <summary>
        /// The "mean" mode string is written out as the mode option "midrange".
        /// </summary>
        internal static void UpdateTaskMidranges(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            var mode = "mean";
            UpdateMeanTask(AObjectTasksNode, AOldTask, AToleranceNode, mode, AQualityUpdater);
        }

        /// <summary>
        /// The "average" mode string is written out as the mode option "arithmetic mean".
        /// </summary>
        internal static void UpdateTaskAverages(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            var mode = "average";
            UpdateMeanTask(AObjectTasksNode, AOldTask, AToleranceNode, mode, AQualityUpdater);
        }

        private static void UpdateMeanTask(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, string AMode, QualityUpdater AQualityUpdater = null)
        {
            foreach (MeanFeature feature in CollectFeatures(AObjectTasksNode, AOldTask, AToleranceNode, AMode))
            {
                // Name, mode and direction are joined with underscores, so "fHa", "average" and
                // "left" give "fHa_average_left". The variation case below reorders this to
                // "variation_fHa_left".
                var feature_name = feature.Name + "_" + AMode + "_" + feature.Direction;
                var type_value = feature.Type;
                string mode_value;

                switch (AMode)
                {
                    case "average":
                        mode_value = "arithmetic mean";
                        break;
                    case "mean":
                        mode_value = "midrange";
                        break;
                    case "variation":
                        feature_name = AMode + "_" + feature.Name + "_" + feature.Direction;
                        type_value = "variation_" + type_value;
                        mode_value = "range";
                        break;
                    default:
                        // Any other mode string is written unchanged as the mode option, and the
                        // default name and type are kept.
                        mode_value = AMode;
                        break;
                }


                // A task is skipped when a common_value task already holds a feature of this name,
                // so running the update twice adds no duplicates.
                if (AObjectTasksNode.GetNode("task[@type='calculate common_value']/feature[@name='" + feature_name + "']") == null)
                {
                    IXMLDOMNode iv_node = (AObjectTasksNode.AddElement("task")).SetAttributeValue("type", "calculate common_value");
                    // feature.ToleranceNode is null when no tolerance node matched the filter path
                    // in CollectFeatures.
                    EvaluationNodeHandler.CreateMeanFeatureNode(iv_node, feature.ToleranceNode, type_value, feature.Name, feature_name, null, null, AMode, null);
                    iv_node.CreateOptionNode("mode", mode_value, false);
                    iv_node.CreateOptionNode("path", feature.Path, false);
                }
            }
        }

        /// <summary>
        /// One gathered feature: its type, its name, its matched tolerance node (possibly null),
        /// the XPath to the feature, and its direction.
        /// </summary>
        [DebuggerDisplay("{Name} {Direction}")]
        private struct MeanFeature
        {
            internal string Type;
            internal string Name;
            internal IXMLDOMNode ToleranceNode;
            internal string Path;
            internal string Direction;
        }

        private static IList<MeanFeature> CollectFeatures(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, string AMode)
        {
            // XPath union that selects the profile, lead and helix children of the evaluation
            // node.
            string count_elements = "profile|lead|helix";

            string eval_xpath = "/*/evaluation";
            IXMLDOMNode iv_object_evaluation_tasks = AObjectTasksNode.GetOwnerDocument().GetNode(eval_xpath);
            // Tolerances come from the old task's document if there is one, otherwise from the
            // tolerance node's document. The result is null when neither is given.
            IXMLDOMNode iv_old_evaluation_node = AOldTask?.ownerDocument?.GetNode("/*/tolerances") ?? AToleranceNode?.ownerDocument?.GetNode("/*/tolerances");

            // Keyed by feature name plus direction, so the first occurrence wins and the result
            // comes back in key order.
            var features = new SortedList<string, MeanFeature>();

            foreach (IXMLDOMNode input_cell in iv_object_evaluation_tasks.GetNodes(count_elements))
            {
                string eval_type = input_cell.GetNodeName();
                if (eval_type != "profile" && eval_type != "lead" && eval_type != "helix")
                {
                    continue;
                }
                List<string> directions = new List<string>();
                string direction = input_cell.GetAttributeValue("direction", "");
                // A missing, blank or "all" direction is expanded into separate left and right
                // passes.
                if (string.IsNullOrWhiteSpace(direction) || direction == "all")
                {
                    directions.Add("left");
                    directions.Add("right");
                }
                else
                {
                    directions.Add(direction);
                }

                foreach (var dir in directions)
                {
                    string common_filter_path = "*";
                    // Main results are looked for in both the old and the current document. They
                    // only change the default filter in variation mode.
                    bool main_results_exits = AOldTask?.ownerDocument?.GetNode("//results/" + eval_type + "[@specific='main' and @direction='" + dir + "']") != null;
                    main_results_exits |= AObjectTasksNode.ownerDocument.GetNode("//results/" + eval_type + "[@specific='main' and @direction='" + dir + "']") != null;
                    string default_mode = (AMode == "variation" && main_results_exits) ? "only main-elements" : "";

                    // When the old task is an actual task rather than the "tasks" container, its
                    // ref path and option name replace the defaults.
                    if (AOldTask != null && AOldTask.GetNodeName() != "tasks")
                    {
                        common_filter_path = AOldTask.GetValue("ref/@path", "*");
                        default_mode = AOldTask.GetValue("option/@name", "");
                    }
                    // Each direction pass adds its own direction condition to the common filter,
                    // joined with "and".
                    string filter_path = common_filter_path.AddCondition("@direction='" + dir + "'", "and");
                    IList<IXMLDOMNode> nodes = EvaluationNodeHandler.GetMatchingObjectNodesByRef(iv_old_evaluation_node, filter_path, "");
                    // An empty match list gets one null entry, so the loop below still runs once
                    // and features are collected without a tolerance node.
                    if (nodes != null && nodes.Count <= 0)
                        nodes.Add(null);

                    // The filter mode narrows the path. "only main-elements" requires
                    // @specific='main', "selected elements" requires @mean='yes', and "all
                    // elements" adds nothing.
                    switch (default_mode)
                    {
                        case "only main-elements":
                            filter_path = filter_path.AddCondition("@specific='main'", "and");
                            break;
                        case "selected elements":
                            filter_path = filter_path.AddCondition("@mean='yes'", "and");
                            break;
                        case "all elements":
                            break;
                        default:
                            // With no recognised mode, elements marked main and elements without a
                            // specific attribute are both kept.
                            filter_path = filter_path.AddCondition("(@specific='main' or not(@specific))", "and");
                            break;
                    }

                    foreach (IXMLDOMNode iv_node in nodes)
                    {
                        // Features are read only for the null placeholder or for a tolerance node
                        // whose element name matches the evaluation type.
                        if (iv_node == null || eval_type == iv_node.GetNodeName())
                        {
                            // A task counts as enabled when enabled='yes' or when it has no
                            // enabled attribute.
                            foreach (IXMLDOMNode input_cell_task_node in input_cell.GetActiveNodes("tasks/task[@enabled='yes' or not(@enabled)]/feature"))
                            {
                                string feature_type = input_cell_task_node.GetAttributeValue("type");
                                string feature_name = input_cell_task_node.GetAttributeValue("name");
                                if (!IsMeanEnabled(feature_type))
                                {
                                    continue;
                                }

                                // The stored path is the converted filter path plus a predicate on
                                // this feature's type and name.
                                MeanFeature feature = new MeanFeature { Type = feature_type, Name = feature_name, ToleranceNode = iv_node, Path = ConverterUtilities.PathConvert(filter_path) + "/feature[@type='" + feature_type + "' and @name='" + feature_name + "']", Direction = dir };
                                // The key is the name and direction run together, for example
                                // "fHa" and "left" give "fHaleft". A second match for the same
                                // key, such as one from a later tolerance node, is dropped.
                                string key = feature_name + dir;
                                if (!features.ContainsKey(key))
                                {
                                    features.Add(key, feature);
                                }
                            }
                        }
                    }
                }
            }
            return features.Values;
        }

        /// <summary>
        /// Every feature type qualifies except "kchart_overrun".
        /// </summary>
        private static bool IsMeanEnabled(string feature_type)
        {
            switch (feature_type)
            {
                case "kchart_overrun":
                    return false;
            }
            return true;
        }
    }
}
