/*
 * Converts tasks from an older gear evaluation XML layout into the newer task format, one handler
 * for each old task kind. Each handler asks EvaluationNodeHandler.CreateTaskNode for a new task
 * under the object's tasks node and stops quietly when that returns null. It then copies values
 * read from the old task's ref and option nodes into option, feature, pair or range nodes.
 * UpdateCollectOptions is the shared step that turns the old ref attributes into source,
 * attribution and transfer options, and most collect and extract handlers call it. Some handlers
 * also write nodes outside the new task: the helix ranges, extra collect tasks at the gear root,
 * and special pitch pair tasks.
 */
using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Threading.Tasks;

using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
    /// <summary>
    /// Holds only static converters. The internal handlers share one four-parameter signature
    /// (tasks node, old task, node, quality updater), and some of them ignore the last two.
    /// </summary>
    class GalreriaGearUpdater
    {
        internal static void UpdateGenerateAxialRunoutHelix(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "generate helix");
            if (newTask == null)
                return;

            // Each value defaults to an empty string. The later steps add an option only when its
            // value is not blank.
            string sDiameterOfPin = AOldTask.GetValue("ref/@diameter_of_pin", "");
            string sCountingNo = AOldTask.GetValue("ref/@thread_no", "");
            // The ref attribute wins over the option attribute, so either old layout is accepted.
            string sPitchPairId = AOldTask.GetValue("ref/@pitch_pair_id", AOldTask.GetValue("option/@pitch_pair_id", ""));
            string sLink = AOldTask.GetValue("ref/@link", "");

            // With no thread number, the next free counting number is taken from the helix tasks
            // already converted. For example, existing counting_no values 1 and 3 give 4. When no
            // such option exists, or when every value attribute is missing (read as -1), the
            // number is 1.
            if (string.IsNullOrWhiteSpace(sCountingNo))
            {
                int no = 1;
                IList<IXMLDOMNode> lnodes = AObjectTasksNode.GetNodes("task[@type='generate helix']/option[@name='counting_no']");
                if (lnodes.Count > 0)
                {
                    IEnumerable<int> ints = from item in lnodes select item.GetAttributeValue("value", -1);
                    if (ints.Max() > -1)
                        no = ints.Max() + 1;
                }
                sCountingNo = no.ToString();
            }

            // A link missing on the task itself is looked up first on the matching pair of the old
            // "define pitch pairs" task. The pair id goes into the XPath unquoted.
            if ((!string.IsNullOrWhiteSpace(sPitchPairId)) && string.IsNullOrWhiteSpace(sLink))
                sLink = AOldTask.parentNode.GetValue("task[@type='define pitch pairs']/pair[@id=" + sPitchPairId + "]/@link", "");

            // This second fallback is tried only when the pair lookup also gave nothing, and it
            // reads the link of an old "collect axialpitch" task with the same pitch pair id.
            if ((!string.IsNullOrWhiteSpace(sPitchPairId)) && string.IsNullOrWhiteSpace(sLink))
                sLink = AOldTask.parentNode.GetValue("task[@type='collect axialpitch' and option/@pitch_pair_id='" + sPitchPairId + "']/option/@link", "");

            if (!string.IsNullOrWhiteSpace(sDiameterOfPin))
                newTask.CreateOptionNode("diameter_of_pin", sDiameterOfPin, false);

            if (!string.IsNullOrWhiteSpace(sCountingNo))
                newTask.CreateOptionNode("counting_no", sCountingNo, false);

            // Adds the shared source, attribution and transfer options, with "lead" as the path
            // used when the old task names none.
            UpdateCollectOptions(newTask, AOldTask, "lead");

            // The attribution option is looked up after UpdateCollectOptions, so the link is set
            // on the attribution that call may have created.
            IXMLDOMNode optAttribution = newTask.GetNodeExt("option[@name='attribution']", true, false);
            if (!string.IsNullOrWhiteSpace(sLink))
                optAttribution.CreateOptionNode("link", sLink, true);

            // new main lead range
            // optional range name (older files), if no name, take zu zo
            string sRangeName = AOldTask.GetValue("ref/@range", "");

            // Without a link the ranges go under the plain evaluation/helix node, so every helix
            // task without a link shares one range list.
            string xpath = "evaluation/helix";
            if (!string.IsNullOrWhiteSpace(sLink))
                xpath = xpath.AddCondition("@link='" + sLink + "'");

            // The node path starts at the document root element, so all helix ranges gather under
            // one evaluation node, wherever the tasks node sits.
            IXMLDOMNode nRanges = AObjectTasksNode.GetOwnerDocument().GetNode("/*").GetNodeExt(xpath, true, false).GetNodeExt("ranges", true, false);

            // A named range is copied from the old document's lead ranges. The name check stops a
            // second copy when several old tasks point at the same range.
            if (!string.IsNullOrWhiteSpace(sRangeName) && AOldTask != null)
            {
                IXMLDOMNode nOldRange = AOldTask.ownerDocument.GetNode("/*/evaluation/ranges[@specific='lead']/range[@name='" + sRangeName + "']");
                if (nRanges.GetNode("range[@name='" + sRangeName + "']") == null)
                    GalreriaRangesUpdater.AddRange(nRanges, nOldRange, "lead");
            }
            else
            {
                // With no range name, the old zu/zo bounds form the main range. If they are
                // unusable and give NaN, TInterval.Infinity is used instead.
                TInterval interval = new TInterval
                (
                    AOldTask.GetValue("ref/@zu", double.NaN),
                    AOldTask.GetValue("ref/@zo", double.NaN)
                );
                interval.Normalize();
                if (interval.IsNaN) interval = TInterval.Infinity;

                // The chained calls build range name="main" specific="base" with a child
                // regression mode="linear" zu zo element holding the interval bounds.
                nRanges.AddElement("range")
                    .SetAttributeValue("name", "main")
                    .SetAttributeValue("specific", "base")
                    .AddElement("regression")
                    .SetAttributeValue("mode", "linear")
                    .SetAttributeValue("zu", interval.Start)
                    .SetAttributeValue("zo", interval.End);
            }
        }
        /// <summary>
        /// One old pitch-pair definition produces two new tasks, "define pitch_pairs" and "define
        /// axial_pitch_pairs", and both carry the same pair data with right/left attributes. Each
        /// is filled only if its own creation succeeded.
        /// </summary>
        internal static void UpdateDefinePitchPairs(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "define pitch_pairs");
            if (newTask != null)
                UpdateDefinePairs(newTask, AOldTask, new string[] { "@right","@left"});

            newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "define axial_pitch_pairs");
            if (newTask != null)
                UpdateDefinePairs(newTask, AOldTask, new string[] { "@right", "@left" });
        }
        /// <summary>
        /// Circle pairs use the same pair conversion as pitch pairs, but the extra attributes
        /// copied from each pair are tip and root instead of right and left.
        /// </summary>
        internal static void UpdateDefineCirclePairs(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "define circle_pairs");
            if (newTask == null)
                return;

            UpdateDefinePairs(newTask, AOldTask, new string[] { "@tip", "@root" });
        }

        /// <summary>
        /// Builds a "calculate three_wire_measurement" task with the M3R and RM3R features. It then
        /// either points the task at an opposite axial pitch or adds two automatic axial pitch
        /// collect tasks half a turn apart.
        /// </summary>
        internal static void UpdateTaskThreeWireMeasurement(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            // When the old task names a pitch pair, it is converted only for the object whose
            // parent node carries that same pitch_pair_id. Every other object skips it.
            string sPitchPairId = AOldTask.GetValue("ref/@pitch_pair_id", "");
            if ((!string.IsNullOrEmpty(sPitchPairId)) && (AObjectTasksNode.GetParentNode().GetAttributeValue("pitch_pair_id", "") != sPitchPairId))
                return;

            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate three_wire_measurement");
            if (newTask == null)
                return;

            // The rename option changes both features together. For example, rename "X" yields
            // features X and RX from M3R and RM3R.
            string sM = "M3R";
            string sMrename = AOldTask.GetValue("option/@rename", sM);

            EvaluationNodeHandler.CreateFeatureNode(newTask, AToleranceNode, sM, sMrename, null, AQualityUpdater);
            EvaluationNodeHandler.CreateFeatureNode(newTask, AToleranceNode, "R" + sM, "R" + sMrename, null, AQualityUpdater);

            // Option : diameter of wire
            string sDiameterOfWire = AOldTask.GetValue("ref/@diameter_of_wire", "");

            // Option : link oposite axialpitch pair 
            string sOppositePitchPairId = AOldTask.GetValue("ref/@opposite_pitch_pair_id", "");
            // An explicit path takes priority over the pair id when the opposite axial pitch
            // option is built below.
            string sPath = AOldTask.GetValue("ref/@path", "");


            // Parameter diameter of wire
            newTask.CreateOptionNode("diameter_of_pin", sDiameterOfWire, false);
            // Source For axial pitch
            if ((string.IsNullOrEmpty(sPitchPairId) || string.IsNullOrEmpty(sOppositePitchPairId))&& string.IsNullOrWhiteSpace(sPath))
            {
                // Add automatically two collect axialpitch; one with normal angle, one with +180 degrees

                IXMLDOMNode nRootTask = AObjectTasksNode.GetNode("../..").GetNode("(gear|worm|rotor|linear_spline)").GetNodeExt("tasks", true, false);

                // Each collect task goes to the tasks list two levels up, under the first gear,
                // worm, rotor or linear_spline node. The first task is marked nonblocking.
                IXMLDOMNode nCollectTask1 = UpdateTaskCollectAxialPitch(nRootTask, AOldTask);
                nCollectTask1.SetAttributeValue("converter", "nonblocking");
                // Reads the angle parameter "a" that UpdateCollectOptions wrote (0 when absent)
                // and writes it back explicitly, so this task always has an angle parameter.
                double angle = nCollectTask1.GetOptionNode("source").GetParameterNode("angle").GetParameter("a", 0d);
                nCollectTask1.GetOptionNode("source").CreateParameterNode("angle", new KeyValuePair<string, object>("a", angle), true);

                IXMLDOMNode nCollectTask2 = UpdateTaskCollectAxialPitch(nRootTask, AOldTask);
                // The second task is the opposite side. The angle gets 180 degrees added and is
                // normalised in radians through CommonMath before it is turned back into degrees.
                angle += 180;
                angle = CommonMath.RadToDeg(CommonMath.NormalizeAngle(CommonMath.DegToRad(angle), false));
                nCollectTask2.GetOptionNode("source").CreateParameterNode("angle", new KeyValuePair<string, object>("a", angle), true);

            }
            else
            {
                // A direct path is used as it stands. Otherwise the path is built from the
                // opposite pair id, so id 3 gives axial_pitch_pair[@pitch_pair_id='3'].
                if (!string.IsNullOrWhiteSpace(sPath))
                {
                    newTask.CreateOptionNode("opposite_axial_pitch", new KeyValuePair<string,object>("path",sPath), false);
                }
                else
                {
                    string sOppositePath = "axial_pitch_pair[@pitch_pair_id='" + sOppositePitchPairId + "']";
                    newTask.CreateOptionNode("opposite_axial_pitch", new KeyValuePair<string, object>("path", sOppositePath), false);
                }
            }
        }


        /// <summary>
        /// The special pitch pair task is added only after the collect task was actually created. A
        /// null result stops here.
        /// </summary>
        internal static void UpdateCollectAxialPitch(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            if (UpdateTaskCollectAxialPitch(AObjectTasksNode, AOldTask) == null)
                return;

            AddSpecialPitchPair(AObjectTasksNode, AOldTask, "axial_pitch");
        }
        /// <summary>
        /// Shared by the old-task handler and the three-wire conversion. It returns the new task,
        /// or null when CreateTaskNode refuses, so callers can change it further.
        /// </summary>
        private static IXMLDOMNode UpdateTaskCollectAxialPitch(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "collect axial_pitches");
            if (newTask == null)
                return null;

            UpdateCollectOptions(newTask, AOldTask, "lead");
            return newTask;
        }
        /// <summary>
        /// An old circle collection becomes an "extract circles" task whose default source path is
        /// the transverse section.
        /// </summary>
        internal static void UpdateCollectCircle(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "extract circles");
            if (newTask == null)
                return;

            UpdateCollectOptions(newTask, AOldTask, "transverse_section");
        }
        /// <summary>
        /// Flank collection uses "profile|lead" as its default path. UpdateCollectOptions also
        /// gives this task type a fixed attribution name.
        /// </summary>
        internal static void UpdateCollectFlanks(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "collect section_composite_flanks");
            if (newTask == null)
                return;

            UpdateCollectOptions(newTask, AOldTask, "profile|lead");
        }
        /// <summary>
        /// Gauge collection differs from the other collect handlers only in its task type and its
        /// default path, which also includes flank.
        /// </summary>
        internal static void UpdateCollectGauge(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "collect gauge");
            if (newTask == null)
                return;

            UpdateCollectOptions(newTask, AOldTask, "profile|lead|flank");
        }
        /// <summary>
        /// The verb depends on the old base, or on the path when there is no base. Exactly
        /// "transverse_section" gives "extract pitches", and any other value gives "collect
        /// pitches".
        /// </summary>
        internal static void UpdateCollectPitch(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            string sExtractOrCollect = "collect";
            // The ref/@base value takes precedence over ref/@path, the same order
            // UpdateCollectOptions uses.
            string sOldType = AOldTask.GetValue("ref/@base", AOldTask.GetValue("ref/@path", ""));
            if (sOldType == "transverse_section")
                sExtractOrCollect = "extract";

            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, sExtractOrCollect + " pitches");
            if (newTask == null)
                return;

            UpdateCollectOptions(newTask, AOldTask, "transverse_section|profile|lead");

            // A pitch collection may also need its own "define pitch_pairs" task.
            // AddSpecialPitchPair decides that from the old document.
            AddSpecialPitchPair(AObjectTasksNode, AOldTask, "pitch");
        }
        /// <summary>
        /// Converts a single gap collection. The old gap_no becomes the "number" option only when
        /// it is not blank.
        /// </summary>
        internal static void UpdateCollectSingleGap(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "collect single gap");
            if (newTask == null)
                return;

            string gapNo = AOldTask.GetValue("ref/@gap_no", "");
            if (!string.IsNullOrWhiteSpace(gapNo))
                newTask.CreateOptionNode("number", gapNo, false);

            UpdateCollectOptions(newTask, AOldTask, "transverse_section");
        }
        /// <summary>
        /// Wrapper that gives the segment conversion the common handler signature and discards the
        /// created task.
        /// </summary>
        internal static void UpdateCollectTransverseSegment(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            CoreCollectTransverseSegment(AObjectTasksNode, AOldTask);
        }
        /// <summary>
        /// Creates a "post_extract transverse_segments" task and returns it, or null when creation
        /// fails. The selected old segment numbers become one semicolon-separated indexes
        /// parameter.
        /// </summary>
        private static IXMLDOMNode CoreCollectTransverseSegment(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "post_extract transverse_segments");
            if (newTask == null)
                return newTask;

            UpdateCollectOptions(newTask, AOldTask, "transverse_section");

            // convert values selected
            List<string> valuesNo = AOldTask.GetStringValues("ref/@no");
            if (!valuesNo.IsNullOrEmpty())
            {
                // The list is joined with a leading separator that is then trimmed. For example,
                // values 1, 3 and 5 give ";1;3;5", which becomes "1;3;5".
                string indexes = "";
                foreach (string value in valuesNo)
                    indexes += ";" + value;
                indexes = indexes.Trim(';');

                // If UpdateCollectOptions already wrote a source option, the indexes are added
                // inside it. Otherwise a new source option holds only the indexes.
                IXMLDOMNode nSource = newTask.GetOptionNode("source");
                if (nSource == null)
                    newTask.CreateOptionNode("source", new KeyValuePair<string, object>("indexes", indexes), false);
                else
                    nSource.CreateOptionNode("indexes", indexes, true);
            }

            SortedList<string, object> slAttribution = new SortedList<string, object>();
            if (slAttribution.Count > 0)
                newTask.CreateOptionNode("attribution", slAttribution, false);
            return newTask;
        }
        /// <summary>
        /// Transverse section collection takes "profile" as its default source path.
        /// </summary>
        internal static void UpdateCollectTransverseSection(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "collect transverse_section");
            if (newTask == null)
                return;

            UpdateCollectOptions(newTask, AOldTask, "profile");
        }
        /// <summary>
        /// Uses the same extract-or-collect choice as UpdateCollectPitch. Only an old base or path
        /// of exactly "transverse_section" turns the task into "extract profiles".
        /// </summary>
        internal static void UpdateCollectProfile(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            string sExtractOrCollect = "collect";
            string sOldType = AOldTask.GetValue("ref/@base", AOldTask.GetValue("ref/@path", ""));
            if (sOldType == "transverse_section")
                sExtractOrCollect = "extract";

            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, sExtractOrCollect + " profiles");
            if (newTask == null)
                return;

            UpdateCollectOptions(newTask, AOldTask, "transverse_section|profile|lead");
        }
        /// <summary>
        /// One old averaging task can become a profile task, a lead task, or both. An empty
        /// converted path creates both, and otherwise each object whose name appears in the path
        /// gets one. The test uses Contains, so "profile|lead" also gives both.
        /// </summary>
        internal static void UpdateCollectAverageObject(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            string sOldPath = ConverterUtilities.PathConvert(AOldTask.GetValue("ref/@path", ""));
            string[] sObjects = new string[] { "profile", "lead" };
            foreach (string sObject in sObjects)
            {
                if ((string.IsNullOrWhiteSpace(sOldPath)) || (sOldPath.Contains(sObject)))
                    UpdateCollectAverageObject(sObject, AObjectTasksNode, AOldTask);
            }
        }
        /// <summary>
        /// Creates "post_collect average_profile" or "post_collect average_lead". The counting_no
        /// option carries the old tooth_no_name and defaults to "avg".
        /// </summary>
        private static void UpdateCollectAverageObject(string AObjectType, IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "post_collect average_" + AObjectType);
            if (newTask == null)
                return;

            string sNameToothCounting = AOldTask.GetValue("option/@tooth_no_name", "avg");
            UpdateCollectOptions(newTask, AOldTask, "transverse_section|profile|lead");
            newTask.CreateOptionNode("counting_no", sNameToothCounting, false);

        }
        /// <summary>
        /// Range of setting maps to the twist calculation, once for each of profile and lead that
        /// the old path covers. The choice works as in UpdateCollectAverageObject: an empty path
        /// gives both.
        /// </summary>
        internal static void UpdateCalculateRangeOfSetting(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            string sOldPath = ConverterUtilities.PathConvert(AOldTask.GetValue("ref/@path", ""));
            string[] sObjects = new string[] { "profile", "lead" };
            foreach (string sObject in sObjects)
            {
                if ((string.IsNullOrWhiteSpace(sOldPath)) || (sOldPath.Contains(sObject)))
                    UpdateCalculateTwist(AObjectTasksNode, AOldTask, AToleranceNode, sObject, AQualityUpdater);
            }
        }

        /// <summary>
        /// The converted old path, "lead" by default, is passed on as the twist type. The tolerance
        /// node name must equal it exactly, or UpdateCalculateTwist does nothing.
        /// </summary>
        internal static void UpdateCalculateLeadTwist(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            string sOldPath = ConverterUtilities.PathConvert(AOldTask.GetValue("ref/@path", "lead"));
            UpdateCalculateTwist(AObjectTasksNode, AOldTask, AToleranceNode, sOldPath, AQualityUpdater);
        }
        /// <summary>
        /// Profile counterpart of UpdateCalculateLeadTwist, with "profile" as the default path and
        /// therefore as the twist type.
        /// </summary>
        internal static void UpdateCalculateProfileTwist(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            string sOldPath = ConverterUtilities.PathConvert(AOldTask.GetValue("ref/@path", "profile"));
            UpdateCalculateTwist(AObjectTasksNode, AOldTask, AToleranceNode, sOldPath, AQualityUpdater);
        }
        /// <summary>
        /// Builds one "calculate profile_twist" or "calculate lead_twist" task. Its feature is
        /// RHalpha or RHbeta, or the tip/root variants of it. It also gets a sign convention mode,
        /// an optional sign inversion and a source path. Before creating anything, the method
        /// checks that the tolerance node and the path fit this twist.
        /// </summary>
        private static void UpdateCalculateTwist(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, string AType, QualityUpdater AQualityUpdater = null)
        {
            // A tolerance for another object, or one marked specific="mean", belongs to a
            // different conversion and is skipped.
            if (AToleranceNode != null)
            {
                if ((AToleranceNode.GetNodeName() != AType) || (AToleranceNode.GetAttributeValue("specific", "") == "mean"))
                    return;
            }

            // Pfad suchen ohne Ergebnis-Nennung ['nominal'/'actual']...       
            string path = ConverterUtilities.PathConvert(AOldTask.GetValue("ref/@path", AType)); // Default-Wert ist der Task-Type

            // When the source is the tasks node itself rather than one old task, a twist task
            // already present with the same source path stops a duplicate.
            if (AOldTask == null || AOldTask.GetNodeName() =="tasks")
            {
                if (AObjectTasksNode.GetNode("task[@type='calculate " + AType + "_twist']/option[@name='source']/parameter[@name='path' and @value='" + path + "']") != null)
                    return;
            }


            // If the tolerance is limited to one direction and the path filters by direction, the
            // two must agree. A path with no direction filter passes. The link check below follows
            // the same rule.
            string sJustDirectionPha = AToleranceNode.GetAttributeValue("direction", "");
            if (!string.IsNullOrWhiteSpace(sJustDirectionPha))
                if (path.Contains("@direction") && (!path.Contains("@direction='" + sJustDirectionPha + "'")))
                    return;

            string sJustLinkPha = AToleranceNode.GetAttributeValue("link", "");
            if (!string.IsNullOrWhiteSpace(sJustLinkPha))
                if (path.Contains("@link") && (!path.Contains("@link='" + sJustLinkPha + "'")))
                    return;

            // The task is created only after every filter has passed. Removing the task later is
            // needed only when no feature ends up on it.
            IXMLDOMNode nNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate " + AType + "_twist");
            if (nNode == null)
                return;

            string sNameC = "RHalpha";
            if (AType == "lead")
                sNameC = "RHbeta";

            // The rename option keeps the convention suffixes, so rename "T" with the tip feature
            // gives "T_tip" for lead.
            string sNameRenameC = AOldTask.GetValue("option/@rename", sNameC);

            IXMLDOMNode fNode = EvaluationNodeHandler.CreateFeatureNode(nNode, AToleranceNode, sNameC, sNameRenameC, null, AQualityUpdater);

            // compute main mode according to convention
            string wMode = string.Empty;
            // Set only for bottom_to_top. It is written as a sign_inverse option after the mode.
            bool wSign_inverse = false;

            // The sign options are checked in a fixed order, and each later match overwrites
            // wMode. An old task with both "sign VDI2607" and "sign top_to_bottom" ends with the
            // 2018 mode. The last check, whose block removes the main feature, wins over all of
            // them.
            if (EvaluationUpdateHelper.HasOption(AOldTask, "sign VDI2607") ||
                EvaluationUpdateHelper.HasOption(AOldTask, "sign VDI2612"))
            {
                wMode = "VDI 2607:2000-02";
            }
            if (EvaluationUpdateHelper.HasOption(AOldTask, "sign VOLVO5082.81")) 
                wMode = "VOLVO 5082.81:2004-04";

            // top_to_bottom and bottom_to_top share one mode. Only the inverse flag tells them
            // apart.
            if (EvaluationUpdateHelper.HasOption(AOldTask, "sign top_to_bottom")) 
                wMode = "VDI 2612:2018-11";

            if (EvaluationUpdateHelper.HasOption(AOldTask, "sign bottom_to_top"))
            {
                wMode = "VDI 2612:2018-11";
                wSign_inverse = true;
            }

            // This convention replaces the main feature with separate tip and root features. For
            // lead the suffixes are _tip/_root, and for profile they are _top/_bottom, so lead
            // gives RHbeta_tip and RHbeta_root.
            if (EvaluationUpdateHelper.HasOption(AOldTask, "sign BOSCH F03ZY0003Z:2022-11"))
            {
                // For faceplot and tip-root, Bosch uses special feature names
                string sBSuffixTipRoot = (AType == "lead" ? "_tip" : "_top");
                string sBSuffixRootTip = (AType == "lead" ? "_root" : "_bottom");

                fNode.Remove(); // the main feature is removed; only the tip/root features are kept

                // check if tip feature exists; if yes, add it with new name
                string sNameTip = sNameC + sBSuffixTipRoot;
                // A variant feature is added only when the old task already has a feature of that
                // exact name. If neither exists, the task ends up empty and is removed below.
                if (AOldTask.GetFeatureNode(sNameTip) != null)
                    EvaluationNodeHandler.CreateFeatureNode(nNode, AToleranceNode, sNameTip, sNameRenameC + sBSuffixTipRoot, null, AQualityUpdater);

                // check if root feature exists; if yes, add it with new name
                string sNameRoot = sNameC + sBSuffixRootTip;
                if (AOldTask.GetFeatureNode(sNameRoot) != null)
                    EvaluationNodeHandler.CreateFeatureNode(nNode, AToleranceNode, sNameRoot, sNameRenameC + sBSuffixRootTip, null, AQualityUpdater);

                // set main mode for Bosch
                wMode = "BOSCH F03ZY0003Z:2022-11";
            }

            // remove task if empty
            if (nNode.GetNode("feature") == null)
            {
                // This covers both a feature that CreateFeatureNode did not add and the convention
                // branch that found no tip or root features. No options are written to a task that
                // is then removed.
                nNode.Remove();
                return;
            }

            // Options are added only for a task that kept at least one feature. The source path
            // always comes last.
            if (!string.IsNullOrWhiteSpace(wMode))
                nNode.CreateOptionNode("mode", wMode);

            if (wSign_inverse)
                nNode.CreateOptionNode("sign_inverse", wSign_inverse);

            if (!string.IsNullOrWhiteSpace(path))
                nNode.CreateOptionNode("source", new KeyValuePair<string, object>("path", path));
        }
        /// <summary>
        /// Creates the cutter valley task with the "cuttervalleys" feature, which can be renamed by
        /// the option. The old wtl value is copied as an option even when it is empty.
        /// </summary>
        internal static void UpdateCalculateCuttervalley(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate cuttervalley_parameter");
            if (newTask == null)
                return;

            string sName = "cuttervalleys";
            string sRenamed = AOldTask.GetValue("option/@rename", sName);

            EvaluationNodeHandler.CreateFeatureNode(newTask, AToleranceNode, sName, sRenamed, null, AQualityUpdater);

            string sWtl = AOldTask.GetValue("ref/@wtl", "");
            newTask.CreateOptionNode("wtl", sWtl, false);
        }
        /// <summary>
        /// One old task gives two "calculate variation_allowance" tasks, right first, then left. If
        /// creating the right one fails, the method returns before it tries left.
        /// </summary>
        internal static void UpdateTaskVariationAllowance(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            string[] sDirection = new string[] { "right", "left" };
            foreach (string sDir in sDirection)
            {
                IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate variation_allowance");
                if (newTask == null)
                    return;

                string sName = "Va";
                // The direction is appended after any rename. For example, rename "V" on the left
                // side gives feature "V_left".
                string sRenamed = AOldTask.GetValue("option/@rename", sName) + "_" + sDir;

                EvaluationNodeHandler.CreateFeatureNode(newTask, AToleranceNode, sName, sRenamed, null, AQualityUpdater);

                string[] sParamName = new string[] { "pitch", "profile", "lead" };
                // Each task points its pitch, profile and lead inputs at that side only, so the
                // right task gets paths such as pitch[@direction='right'].
                foreach (string sParam in sParamName)
                    newTask.CreateOptionNode(sParam, new KeyValuePair<string, object>("path", sParam + "[@direction='" + sDir + "']"));
            }
        }
        /// <summary>
        /// Creates "calculate Kona" with the Kona and meanH+V features under their own names, and
        /// sets ignore_settings to true.
        /// </summary>
        internal static void UpdateTaskConicity(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate Kona");
            if (newTask == null)
                return;

            EvaluationNodeHandler.CreateFeatureNode(newTask, AToleranceNode, "Kona", "Kona", null, AQualityUpdater);
            EvaluationNodeHandler.CreateFeatureNode(newTask, AToleranceNode, "meanH+V", "meanH+V", null, AQualityUpdater);
            newTask.CreateOptionNode("ignore_settings", true);
        }
        /// <summary>
        /// The conicity slope task is fixed to the main lead and to the fHbeta feature, whatever
        /// the old task's references are.
        /// </summary>
        internal static void UpdateTaskConicitySlope(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate conicity_slope");
            if (newTask == null)
                return;

            EvaluationNodeHandler.CreateFeatureNode(newTask, AToleranceNode, "conicity_slope", "conicity_slope", null, AQualityUpdater);
            newTask.CreateOptionNode("path", "lead[@specific='main']");
            newTask.CreateOptionNode("feature_name", "fHbeta");
            newTask.CreateOptionNode("ignore_settings", true);
        }
        /// <summary>
        /// Creates one mean_plus_mean task for each profile direction, left first and then right.
        /// The feature names listed in the old ref nodes become numbered feature_name options.
        /// </summary>
        internal static void UpdateTaskMeanCaPlusMeanCalpha(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            string[] sDirection = new string[] { "left", "right" };
            foreach (string sDir in sDirection)
            {
                //  old tolerance is only for one profile direction
                if (AToleranceNode != null && AToleranceNode.GetAttributeValue("direction", sDir) != sDir)
                    continue;

                IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate mean_plus_mean");
                if (newTask == null)
                    return;

                // copy the value feature_name(s)
                List<string> featureNames = AOldTask.GetStringValues("ref/@name");

                string sName = "mean_plus_mean";
                // The side name is appended to the rename, so the default gives
                // meanCaPlusmeanCalpha_left and meanCaPlusmeanCalpha_right.
                string sRenamed = AOldTask.GetValue("option/@rename", "meanCaPlusmeanCalpha_");
                EvaluationNodeHandler.CreateFeatureNode(newTask, AToleranceNode, sName, sRenamed + sDir, null, AQualityUpdater);

                newTask.CreateOptionNode("path", "profile[@direction='" + sDir + "']");

                // Numbering starts at 1 in the old ref order. For example, two names give
                // feature_name_1 and feature_name_2.
                for (int i = 0; i < featureNames.Count; i++)
                    newTask.CreateOptionNode("feature_name_" + (i + 1).ToString(), featureNames[i]);

            }
        }

        /// <summary>
        /// Reads the old task's selection attributes and writes up to three options. Source holds
        /// the path, direction, angle, diameter or height with its scope, and point index.
        /// Attribution holds the name, link, reference_to and pitch pair id. Transfer is always
        /// written. An attribute that is missing (blank, NaN or -1) adds no entry, and an option
        /// whose list stays empty is not written.
        /// </summary>
        private static void UpdateCollectOptions(IXMLDOMNode ATaskNode, IXMLDOMNode AOldTask, string APathDefault = "transverse_section|profile|lead")
        {
            // convert old task
            string sOldPath = ConverterUtilities.PathConvert(AOldTask.GetValue("ref/@base", AOldTask.GetValue("ref/@path", APathDefault)));
            // Link, name and pitch pair id are each read from ref first and then from option.
            string sOldLink = AOldTask.GetValue("ref/@link", AOldTask.GetValue("option/@link", ""));
            string sOldName = AOldTask.GetValue("ref/@name", AOldTask.GetValue("option/@name", ""));
            // Section composite flank tasks always get this fixed attribution name, and any name
            // on the old task is dropped.
            if (ATaskNode.GetAttributeValue("type","") == "collect section_composite_flanks")
                sOldName = "All profiles and leads";
            int iOldPitchPairId = AOldTask.GetValue("ref/@pitch_pair_id", AOldTask.GetValue("option/@pitch_pair_id", -1));
            // The angle is read from a child named "angle", not from a ref attribute like the
            // other values.
            double dOldAngle = AOldTask.GetValue("angle", double.NaN);
            double dOldHeight = AOldTask.GetValue("ref/@height", double.NaN);
            double dOldDiameter = AOldTask.GetValue("ref/@diameter", double.NaN);
            int iOldPointIndex = AOldTask.GetValue("ref/@pointindex", -1);
            double dOldRange = AOldTask.GetValue("ref/@range", double.NaN);
            string sOldReferenceTo = AOldTask.GetValue("ref/@reference_to", "");
            string sOldDirection = AOldTask.GetValue("ref/@direction", "");
            // An old "collect circle" whose diameter attribute did not read as a number has that
            // raw attribute text used as the direction instead.
            if ((double.IsNaN(dOldDiameter)) && (AOldTask.GetAttributeValue("type", "") == "collect circle"))
                sOldDirection = AOldTask.GetValue("ref/@diameter", "");
            // dPairValue is derived from the gear type (geartype or type) of the first basic_data
            // child in the old nominals, with external as the default. It scales the half-range
            // below and so sets the scope bounds.
            double dPairValue = InternalExternalExtension.AsDouble(InternalExternalExtension.TryConvertToIntExt(AOldTask.ownerDocument.GetNode("/*/nominals/basic_data/*[.]").GetValue("geartype|type", "external"), TInternalExternal.External));

            // apply values
            SortedList<string, object> slSource = new SortedList<string, object>();

            if (!string.IsNullOrWhiteSpace(sOldPath))
                slSource.Add("path", sOldPath);

            if (!string.IsNullOrWhiteSpace(sOldDirection))
                slSource.Add("direction", sOldDirection);

            if (!double.IsNaN(dOldAngle))
                slSource.Add("angle", new SortedList<string, object>() { { "a", dOldAngle } });

            if (!double.IsNaN(dOldDiameter))
            {
                // The scope spreads half the old range around the diameter. For example, diameter
                // 50 and range 4 give df = 50 − 2·p and da = 50 + 2·p, with p = dPairValue. A
                // missing range makes both bounds NaN, but the diameter entry is still added.
                NamedInterval scope = new NamedInterval(
                    "df", dOldDiameter - dPairValue * (dOldRange * 0.5),
                    "da", dOldDiameter + dPairValue * (dOldRange * 0.5));

                slSource.Add("diameter", new SortedList<string, object>() { { "d", dOldDiameter },{"scope",scope} });
            }
            if (!double.IsNaN(dOldHeight))
            {
                // The height scope is built the same way as the diameter scope, with bounds named
                // zu and zo around z.
                NamedInterval scope = new NamedInterval(
                    "zu", dOldHeight - dPairValue * (dOldRange * 0.5),
                    "zo", dOldHeight + dPairValue * (dOldRange * 0.5));

                slSource.Add("height", new SortedList<string, object>() { { "z", dOldHeight },{"scope",scope} });
            }

            if (iOldPointIndex >= 0)
                slSource.Add("pointindex", iOldPointIndex);

            SortedList<string, object> slAttribution = new SortedList<string, object>();

            if (!string.IsNullOrWhiteSpace(sOldName))
                slAttribution.Add("name", sOldName);

            if (!string.IsNullOrWhiteSpace(sOldLink))
                slAttribution.Add("link", sOldLink);

            if (!string.IsNullOrWhiteSpace(sOldReferenceTo))
                slAttribution.Add("reference_to", sOldReferenceTo);

            // -1 marks a missing pitch pair id, so a real id of -1 would be dropped as well.
            if (iOldPitchPairId != -1)
                slAttribution.Add("pitch_pair_id", iOldPitchPairId);

            // Every collect-type task gets measposition set to always, so the transfer check below
            // always passes.
            SortedList<string, object> slTransfer = new SortedList<string, object>()
            {
                { "measposition", "always" }
            };

            if (slSource.Count > 0)
                ATaskNode.CreateOptionNode("source", slSource);

            if (slAttribution.Count > 0)
                ATaskNode.CreateOptionNode("attribution", slAttribution);

            if (slTransfer.Count > 0)
                ATaskNode.CreateOptionNode("transfer", slTransfer);
        }
        /// <summary>
        /// Fills a define-pairs task. Static mode copies each active old pair with an id, together
        /// with id, link, comment and the extra attributes given. Automatic mode writes only a sort
        /// by incoming sequence in ascending order. Both modes get the same transfer options.
        /// </summary>
        private static void UpdateDefinePairs(IXMLDOMNode ANewTask, IXMLDOMNode AOldTask, string[] AAdditionalValues, string ACondition = "")
        {
            List<string> sValues = new List<string>() { "@id", "@link", "@comment" };
            sValues.AddRange(AAdditionalValues);

            if (EvaluationUpdateHelper.HasOption(AOldTask, "static"))
            {
                ANewTask.CreateOptionNode("mode", "static");
                string xpath = "pair[@id]";
                // ACondition narrows which pairs are copied. None of the callers here pass one, so
                // every active pair with an id is copied.
                if (!string.IsNullOrWhiteSpace(ACondition))
                    xpath = xpath.AddCondition(ACondition);
               // The list is materialised before the loop, so AddElement on the new task cannot
               // change the sequence being walked.
               IList<IXMLDOMNode> nodes = EvaluationNodeHandler.GetActiveNodes(AOldTask, xpath).ToList();
               foreach (IXMLDOMNode node in nodes)
                {
                    IXMLDOMElement newNode = ANewTask.AddElement("pair");
                    foreach (string path in sValues)
                        newNode.TransferValue(node, path);                        
                }
            }
            else
            {
                ANewTask.CreateOptionNode("mode", "automatic");
                ANewTask.CreateOptionNode("sort", new Dictionary<string, object>() {
                    { "mode", "incoming_sequence" },
                    { "order", "ascending" }
                });
            }

            SortedList<string, object> slTransfer = new SortedList<string, object>()
            {
                { "name", "always" },
                { "link", "always" },
                { "pitch_pair_id", "always" }
            };
            ANewTask.CreateOptionNode("transfer", slTransfer);
        }
        /// <summary>
        /// Adds a nonblocking "define pitch_pairs" or "define axial_pitch_pairs" task. It selects
        /// the objects collected by this old task through their link and pitch pair id. This
        /// happens only when the old document's "define pitch pairs" task is static and this task
        /// has a pitch pair id.
        /// </summary>
        private static void AddSpecialPitchPair(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, string AType)
        {
            //-- Special task is needed only if the task is done after the general pitch_pair tasks

            if (!EvaluationUpdateHelper.HasOption(AOldTask.ownerDocument.GetNode("//evaluation/tasks/task[@type='define pitch pairs']"), "static"))
            {
                // that's the case for enough methods that one should skip this part completely
                return;
            }

            //-- 1. without a pitch pair number no special task is created

            int iNo = AOldTask.GetValue("option/@pitch_pair_id", AOldTask.GetValue("ref/@pitch_pair_id", -1));
            if (iNo == -1)
                return;


            //-- 2. create an additional special pair task

            IXMLDOMNode newTask = AObjectTasksNode.AddElement("task").
                SetAttributeValue("type","define " + AType + "_pairs");

            if (newTask == null)
                return;

            // The path starts from the object name ("pitch" or "axial_pitch"), and AddCondition
            // appends the link filter when one exists and then the pitch pair id.
            string sObject = AType;
            string sOldLink = AOldTask.GetValue("option/@link", "");
            if (!string.IsNullOrWhiteSpace(sOldLink))
                sObject = sObject.AddCondition("@link='"+ sOldLink + "'");

            if (iNo != -1)
                sObject = sObject.AddCondition("@pitch_pair_id='" + iNo + "'");

            // support conversion by nonblocking
            newTask.SetAttributeValue("converter", "nonblocking");
            newTask.CreateOptionNode("mode", "automatic");
            newTask.CreateOptionNode("source", new KeyValuePair<string,object>("path", sObject ));

            // Same transfer set as in UpdateDefinePairs, so special and general pair tasks pass
            // name, link and pitch pair id on in the same way.
            SortedList<string, object> slTransfer = new SortedList<string, object>()
            {
                { "name", "always" },
                { "link", "always" },
                { "pitch_pair_id", "always" }
            };

            newTask.CreateOptionNode("transfer", slTransfer);
        }

        /// <summary>
        /// Creates a "calculate measurement_parameter" task with one feature for each old ref node.
        /// Each feature's type is the ref's name, and its name is that name plus a 1-based running
        /// number, so two refs named "W" give W_1 and W_2.
        /// </summary>
        internal static void UpdateMeasurementParameter(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QualityUpdater _1 = null)
        {
            IXMLDOMNode newTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate measurement_parameter");
            if (newTask == null)
                return;

            IList<IXMLDOMNode> nodes = AOldTask.GetNodes("ref");
            int count = 1;
            foreach (IXMLDOMNode node in nodes)
            {
                IXMLDOMElement feature = newTask.AddElement("feature");
                feature
                    .SetAttributeValue("type", node.GetAttributeValue("name", ""))
                    .SetAttributeValue("name", node.GetAttributeValue("name", "") + "_" + count);

                string value = node.GetAttributeValue("diameter_of_contact", "");
                if (!value.IsNullOrEmpty())
                    feature.CreateOptionNode("diameter_of_contact", value, false);

                // diameter_of_pin and diameter both map to the option "diameter". When a ref
                // carries both, the diameter attribute is written second.
                value = node.GetAttributeValue("diameter_of_pin", "");
                if (!value.IsNullOrEmpty())
                    feature.CreateOptionNode("diameter", value, false);

                value = node.GetAttributeValue("diameter", "");
                if (!value.IsNullOrEmpty())
                    feature.CreateOptionNode("diameter", value, false);

                value = node.GetAttributeValue("height", "");
                if (!value.IsNullOrEmpty())
                    feature.CreateOptionNode("height", value, false);

                value = node.GetAttributeValue("no_of_teeth", "");
                if (!value.IsNullOrEmpty())
                    feature.CreateOptionNode("no_of_teeth", value, false);

                // The old option text is mapped to a deviation direction. The three known phrases
                // become normal, transverse or axial, and any other non-empty text falls back to
                // normal.
                value = node.GetAttributeValue("option", "");
                if (!value.IsNullOrEmpty())
                {
                    string sValue = "normal";
                    switch (value)
                    {
                        case "normal direction":
                            sValue = "normal";
                            break;

                        case "transverse direction":
                            sValue = "transverse";
                            break;

                        case "axial direction":
                            sValue = "axial";
                            break;
                    }
                    feature.CreateOptionNode("deviation_direction", sValue, false);
                }
                // The counter grows once for each ref, so feature numbers follow the old ref order
                // with no gaps.
                count++;
            }
        }
    }
}
