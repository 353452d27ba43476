/*
 * Builds the object child elements of a new evaluation node from an old evaluation and its
 * tolerances, then returns every child element of the new node. CollectObjectNodes runs the steps
 * in a fixed order: the model type from the nominals, objects implied by tasks, by ranges carrying
 * a "specific" attribute, by each tolerance child, and finally fallback types. Most objects go
 * through GetObjectNode, which reuses the first matching child before appending a new one, so
 * repeated requests for the same type, direction and link share one element. Pitch-pair elements
 * are instead appended directly by CreateNewPitchPairs. The new evaluation node is the shared
 * state that every step mutates.
 */
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
    internal static class EvaluationObjectCollector
    {
        /// <summary>
        /// The returned list is read with "*" after all steps, so it holds every child element of
        /// the new evaluation, including any that existed before this call. Fallback types are
        /// requested last, after the specific steps have had their chance to create those types
        /// with a direction or link.
        /// </summary>
        internal static IList<MSXML2.IXMLDOMNode> CollectObjectNodes(this MSXML2.IXMLDOMNode ANewEvaluation, MSXML2.IXMLDOMNode AOldEvaluation, MSXML2.IXMLDOMNode AOldTolerances)
        {
            List<MSXML2.IXMLDOMNode> result = new List<MSXML2.IXMLDOMNode>();

            // The type comes from the nominals of the old evaluation's parent, with ModelType.None
            // as the default when conversion fails. The node returned below is not used; the call
            // only makes sure such an object exists.
            string type = AOldEvaluation.GetParentNode().GetValue("nominals/@type").ConvertToModelType(ModelType.None).ConvertToString();
            ANewEvaluation.GetObjectNode(type, "", "");
            
            ANewEvaluation.CollectObjectNodesFromTasks(AOldEvaluation);

            ANewEvaluation.CollectObjectNodesFromRanges(AOldEvaluation);

            ANewEvaluation.CollectObjectNodesFromTolerances(AOldTolerances);

            ANewEvaluation.CollectFallbackNodes();

            result.AddRange(ANewEvaluation.GetNodes("*"));

            return result;
        }

        /// <summary>
        /// Each direct child of the tolerances element is handled with its element name as the
        /// object type, so a "lead" tolerance child goes through the "lead" mapping in
        /// CollectSpecificObjectNodes.
        /// </summary>
        private static void CollectObjectNodesFromTolerances(this MSXML2.IXMLDOMNode ANewEvaluation, MSXML2.IXMLDOMNode AOldTolerances)
        {
            foreach (MSXML2.IXMLDOMNode oldRange in AOldTolerances.GetNodes("*"))
            {
                ANewEvaluation.CollectSpecificObjectNodes(oldRange, oldRange.GetNodeName());
            }
        }

        /// <summary>
        /// Only ranges whose "specific" attribute is non-blank contribute, and that attribute's
        /// value becomes the object type.
        /// </summary>
        private static void CollectObjectNodesFromRanges(this MSXML2.IXMLDOMNode ANewEvaluation, MSXML2.IXMLDOMNode AOldEvaluation)
        {
            foreach (MSXML2.IXMLDOMNode oldRange in AOldEvaluation.GetNodes("ranges"))
            {
                string specific = oldRange.GetAttributeValue("specific");
                if (!string.IsNullOrWhiteSpace(specific))
                {
                    ANewEvaluation.CollectSpecificObjectNodes(oldRange, specific);
                }
            }
        }

        /// <summary>
        /// Each kind of old task that GetActiveNode or GetActiveNodes finds is mapped to the object
        /// types it needs in the new evaluation.
        /// </summary>
        private static void CollectObjectNodesFromTasks(this MSXML2.IXMLDOMNode ANewEvaluation, MSXML2.IXMLDOMNode AOldEvaluation)
        {
            MSXML2.IXMLDOMNode oldTask = EvaluationNodeHandler.GetActiveNode(AOldEvaluation, "tasks/task[@type='evaluate cylinder']");
            if (oldTask != null)
            {
                // The "keep" marker is set on whichever node GetObjectNode returns, so an existing
                // cylinder object gets it too.
                ANewEvaluation.GetObjectNode("cylinder", "", "").SetAttributeValue("converter", "keep");
            }

            oldTask = EvaluationNodeHandler.GetActiveNode(AOldEvaluation, "(tasks/task[@type='calculate cuttervalley_deviations'])|(tasks/task[@type='calculate single_section_info'])");
            if (oldTask != null)
            {
                ANewEvaluation.GetObjectNode("transverse_segment", "", "");
            }

            oldTask = EvaluationNodeHandler.GetActiveNode(AOldEvaluation, "tasks/task[@type='collect flanks']");
            if (oldTask != null)
            {
                ANewEvaluation.GetObjectNode("section_composite_flank", "", "");
            }

            // One section_composite_flank is requested per task, keyed by the direction of its
            // source option and the link of its attribution option.
            foreach (MSXML2.IXMLDOMNode oldSectionFlanks in EvaluationNodeHandler.GetActiveNodes(AOldEvaluation, "tasks/task[@type='collect section_composite_flanks']"))
            {
                string direction = oldSectionFlanks.GetOptionNode("source").GetParameter("direction", "");
                string link = oldSectionFlanks.GetOptionNode("attribution").GetParameter("link", "");
                ANewEvaluation.GetObjectNode("section_composite_flank", direction, link);
            }

            oldTask = EvaluationNodeHandler.GetActiveNode(AOldEvaluation, "tasks/task[@type='calculate side_fit']");
            if (oldTask != null)
            {
                ANewEvaluation.GetObjectNode("gauge", "", "");
            }

            oldTask = EvaluationNodeHandler.GetActiveNode(AOldEvaluation, "tasks/task[@type='calculate gauge']");
            if (oldTask != null)
            {
                // Unlike the side_fit case above, this gauge carries the task's link, so both
                // gauges can exist side by side when both tasks are present.
                ANewEvaluation.GetObjectNode("gauge", "", oldTask.GetLinkFromTask(""));
            }

            oldTask = EvaluationNodeHandler.GetActiveNode(AOldEvaluation, "tasks/task[@type='determine gear nominals']");
            if (oldTask != null)
            {
                ANewEvaluation.GetObjectNode("master_gear", "", "");
            }

            oldTask = EvaluationNodeHandler.GetActiveNode(AOldEvaluation, "tasks/task[@type='calculate pairing']");
            if (oldTask != null)
            {
                ANewEvaluation.GetObjectNode("main", "", "");
                ANewEvaluation.GetObjectNode("transverse_section_pair", "", "");
            }

            foreach (MSXML2.IXMLDOMNode oldAxialRunout in EvaluationNodeHandler.GetActiveNodes(AOldEvaluation, "tasks/task[@type='calculate axial runout']"))
            {
                // The link is resolved in three steps: ref/@link, then the link of the pair with
                // this id in a "define pitch pairs" task, then the option link of a "collect
                // axialpitch" task with this id. For example, pitch_pair_id "2" with no ref link
                // and a pair id "2" with link "B" gives a gap helix with link "B". Without a pair
                // id the ref link is used as it stands, even when blank.
                string pair_id = oldAxialRunout.GetValue("ref/@pitch_pair_id");
                string link = oldAxialRunout.GetValue("ref/@link");
                if (!string.IsNullOrWhiteSpace(pair_id) && string.IsNullOrWhiteSpace(link))
                {
                    link = AOldEvaluation.GetValue($"tasks/task[@type='define pitch pairs']/pair[@id='{pair_id}']/@link");
                }

                if (!string.IsNullOrWhiteSpace(pair_id) && string.IsNullOrWhiteSpace(link))
                {
                    link = AOldEvaluation.GetValue($"tasks/task[@type='collect axialpitch' and option/@pitch_pair_id='{pair_id}']/option/@link");
                }

                ANewEvaluation.GetObjectNode("helix", "gap", link);
            }

            // Explicit pitch pairs are created only when the ids and opposite ids together hold
            // more than one distinct value; ids "1", "1", "2" give two, so pairs are created.
            if (AOldEvaluation.GetStringValues("(tasks/task/ref/@pitch_pair_id|tasks/task/ref/@opposite_pitch_pair_id)").Distinct().Count() > 1)
            {
                ANewEvaluation.CreatePitchPairsWithID(AOldEvaluation);
            }
        }

        private static void CreatePitchPairsWithID(this MSXML2.IXMLDOMNode ANewEvaluation, MSXML2.IXMLDOMNode AOldEvaluation)
        {
            // The empty string is appended so that the loop also handles pairs that carry no link
            // attribute.
            List<string> links = AOldEvaluation.GetStringValues("tasks/task[@type='define pitch pairs' and (@enabled='yes' or not(@enabled))]/pair/@link").Distinct().ToList();
            links.Add(string.Empty);

            foreach (string link in links)
            {
                string linkCondition = GetLinkCondition(link);
                List<string> pitchPairIDs = AOldEvaluation.GetStringValues($"tasks/task[@type='define pitch pairs' and (@enabled='yes' or not(@enabled))]/pair[{linkCondition}]/@id");
                // A link group holding a single pair id creates nothing here.
                if (pitchPairIDs.Count > 1)
                {
                    CreateNewPitchPairs(ANewEvaluation, link, pitchPairIDs, new string[] { "axial_pitch_pair" });
                }
            }

            // Links from enabled collect pitch and collect axialpitch tasks that the
            // define-pitch-pairs pass already covered are removed below; because the covered list
            // includes the empty string, an empty link value is removed as well.
            List<string> foundLinks = AOldEvaluation.GetStringValues("tasks/task[@type='collect pitch' and (@enabled='yes' or not(@enabled))]/ref/@link");
            foundLinks.AddRange(AOldEvaluation.GetStringValues("tasks/task[@type='collect axialpitch' and (@enabled='yes' or not(@enabled))]/ref/@link"));
            foundLinks = foundLinks.Distinct().ToList();
            foreach (string link in links)
            {
                if (foundLinks.Contains(link))
                {
                    foundLinks.Remove(link);
                }
            }
            
            foreach (string link in foundLinks)
            {
                string linkCondition = GetLinkCondition(link);
                List<string> pointObjectTypes = new List<string>();
                // Enabled state is filtered here with WhereIsEnabled, rather than with the XPath
                // enabled predicate used above.
                List<MSXML2.IXMLDOMNode> pitchPairNodes = AOldEvaluation.GetNodes($"tasks/task[@type='collect pitch' and (ref/{linkCondition})]").WhereIsEnabled().ToList();
                if (pitchPairNodes.Count > 0)
                {
                    pointObjectTypes.Add("pitch_pair");
                }

                var axialNodes = AOldEvaluation.GetNodes($"tasks/task[@type='collect axialpitch' and (ref/{linkCondition})]").WhereIsEnabled();
                if (axialNodes.Count() > 0)
                {
                    pointObjectTypes.Add("axial_pitch_pair");
                }

                pitchPairNodes.AddRange(axialNodes);
                // Each id is taken from ref/@pitch_pair_id, with option/@pitch_pair_id given as
                // the second argument to GetValue. Blank ids are dropped and duplicates are
                // removed. For ids "1" and "2" with both point types, four elements are appended.
                var pitchPairIDs = pitchPairNodes.Select(node => node.GetValue("ref/@pitch_pair_id", node.GetValue("option/@pitch_pair_id"))).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct();
                CreateNewPitchPairs(ANewEvaluation, link, pitchPairIDs, pointObjectTypes);
            }
        }

        private static string GetLinkCondition(string ALink)
        {
            if (string.IsNullOrWhiteSpace(ALink))
            {
                return "not(@link)";
            }
            return $"@link='{ALink}'";
        }

        /// <summary>
        /// Elements are appended directly, without GetObjectNode's reuse lookup, one for each
        /// combination of id and point type; the link attribute is set only when non-blank.
        /// </summary>
        private static void CreateNewPitchPairs(MSXML2.IXMLDOMNode ANewEvaluation, string ALink, IEnumerable<string> APitchPairIDs, IEnumerable<string> APointObjectTypes)
        {
            foreach (var pitchPairID in APitchPairIDs)
            {
                foreach (var pointObjectType in APointObjectTypes)
                {
                    var pitchPairNode = ANewEvaluation.AddElement(pointObjectType, null);
                    if (!string.IsNullOrWhiteSpace(ALink))
                    {
                        pitchPairNode.SetAttributeValue("link", ALink);
                    }

                    pitchPairNode.SetAttributeValue("pitch_pair_id", pitchPairID);
                }
            }
        }
        
        private static void CollectFallbackNodes(this MSXML2.IXMLDOMNode ANewEvaluation)
        {
            // Each fallback type is requested with a blank direction and link, so an element is
            // created only when GetMatchingObjectNodes returns no match for it.
            foreach (string type in new[] { "pitch", "pitch_pair", "axial_pitch_pair", "circle" })
            {
                ANewEvaluation.GetObjectNode(type, "", "");
            }
        }

        /// <summary>
        /// The tolerance or range type is first mapped to object types, then each type is requested
        /// for the source node's direction and link. For example, "gear" maps to pitch_pair and
        /// axial_pitch_pair, and "lead" with direction "tip" maps to helix.
        /// </summary>
        private static void CollectSpecificObjectNodes(this MSXML2.IXMLDOMNode ANewEvaluation, MSXML2.IXMLDOMNode ASourceNode, string AType)
        {
            string direction = ASourceNode.GetAttributeValue("direction");
            string link = ASourceNode.GetAttributeValue("link");

            List<string> types = new List<string>();
            switch (AType)
            {
                case "gear":
                    types.Add("pitch_pair");
                    types.Add("axial_pitch_pair");
                    break;
                case "pitch":
                    types.Add(AType);
                    types.Add("axial_pitch");
                    break;
                case "helix_circle":
                    types.Add("helix");
                    break;
                case "lead":
                    if (direction == "tip" || direction == "root")
                    {
                        types.Add("helix");
                    }
                    else
                    {
                        types.Add(AType);
                    }
                    break;
                case "transverse_section":
                    types.Add(AType);
                    // Transverse sections are requested without a direction, whatever the source
                    // says.
                    direction = "";
                    break;
                default:
                    types.Add(AType);
                    break;
            }

            // multi direction tolerances 
            foreach (string type in types)
            {
                // A direction of "all" is expanded: circle and helix become tip and root, and
                // every other type becomes left and right.
                if (direction == "all")
                {
                    switch (type)
                    {
                        case "circle":
                            ANewEvaluation.GetObjectNode(type, "tip", link);
                            ANewEvaluation.GetObjectNode(type, "root", link);
                            break;
                        case "helix":
                            ANewEvaluation.GetObjectNode(type, "tip", link);
                            ANewEvaluation.GetObjectNode(type, "root", link);
                            break;
                        default:
                            // The lookup runs among the source node's siblings in the old tree,
                            // using the mapped type name. A match ends the whole method, so types
                            // later in the list are skipped as well; for "gear", a match on
                            // pitch_pair means axial_pitch_pair is never requested.
                            if (ASourceNode.parentNode.GetNode($"{type}[not(@direction='all') and @link='{link}']") != null)
                            {
                                // we already have a more specific link ... nothing to do here!
                                return;
                            }
                            ANewEvaluation.GetObjectNode(type, "left", link);
                            ANewEvaluation.GetObjectNode(type, "right", link);
                            break;
                    }
                }
                else
                {
                    ANewEvaluation.GetObjectNode(type, direction, link);
                }
            }
        }

        /// <summary>
        /// Returns null for a null evaluation or a blank type. Otherwise it reuses the first node
        /// from GetMatchingObjectNodes, or appends a new element whose direction, link and name
        /// attributes are set only when non-blank.
        /// </summary>
        private static MSXML2.IXMLDOMNode GetObjectNode(this MSXML2.IXMLDOMNode ANewEvaluation, string AType, string ADirection, string ALink, string AName = "")
        {
            if (ANewEvaluation == null || string.IsNullOrWhiteSpace(AType))
            {
                return null;
            }

            // The null-conditional operator also covers a null result from the matcher, which then
            // leads to a new element.
            MSXML2.IXMLDOMNode result = EvaluationNodeHandler.GetMatchingObjectNodes(ANewEvaluation, AType, ADirection, ALink)?.FirstOrDefault();
            if (result != null)
            {
                return result;
            }

            result = ANewEvaluation.AddElement(AType, null);
            if (!string.IsNullOrWhiteSpace(ADirection))
            {
                result.SetAttributeValue("direction", ADirection);
            }
            if (!string.IsNullOrWhiteSpace(ALink))
            {
                result.SetAttributeValue("link", ALink);
            }

            if (!string.IsNullOrWhiteSpace(AName))
            {
                result.SetAttributeValue("name", AName);
            }

            return result;
        }
    }
}
