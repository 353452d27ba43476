/*
 * Turns the results section of an NX datastore into the results section of a Pro datastore, both
 * held as MSXML DOM documents. DoConvert walks every child of the NX results node, DoConvertObject
 * picks or creates the matching Pro node by element name, and the attribute, property, regression
 * and tolerance writers then fill it. DoConvertGeneralData copies additional data into the Pro
 * nominals and writes the evaluation module text. Single-value features go through WriteValueNode
 * and value lists through WriteValuesNode, both keyed by pitch pair via GetPitchPairID and
 * GetPIDNode. The PID counter and the pitch-pair-prepared flag live on the instance and carry over
 * between objects.
 */
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation;
using Zenlelio.DortaRa.InvoluteNX.Converter.Names;

namespace Zenlelio.DortaRa.InvoluteNX.Converter
{
    #region ResultsWriter (internal)

    /// <summary>
    /// converts NX-results-datastore into Pro-results-datastore
    /// </summary>
    internal class ResultsWriter : BaseConverter
    {
        #region Private vars

        /// <summary>
        /// Backing counter for PID; it starts at 0, so the first read of PID yields 1, and it keeps
        /// counting across all objects converted by this instance.
        /// </summary>
        private int _PID;
        /// <summary>
        /// Set by PreparePitchPairs to whether the NX and Pro pitch-pair modes agree; while true,
        /// later pitch-pair objects skip the preparation, while false every pitch-pair object
        /// retries it.
        /// </summary>
        private bool _PitchPairPrepared;

        private readonly string _Type;

        #endregion

        #region Internal properties

        internal int PID
        {
            // Reading has a side effect: each get increments first and returns the new value, so
            // after setting PID to 5 the next two reads give 6 and 7. GetPitchPairID reads it to
            // hand out ids for new pitch pairs.
            get
            {
                _PID++;
                return _PID;
            }
            set { _PID = value; }
        }

        #endregion

        #region Constructor(s) & destructor

        internal ResultsWriter(ILoggerNX ALogger, string AType) : base(ALogger)
        {
            // Counter and flag start fresh per instance, so a new writer hands out pitch pair ids
            // from 1 again and redoes the pitch-pair preparation.
            _PID = 0;
            _PitchPairPrepared = false;
            _Type = AType;
        }
        // ResultsWriter

        #endregion

        #region Internal methods

        internal override bool DoConvert(IXMLDOMDocument AProDatastore, IXMLDOMDocument3 ANXDatastore)
        {
            // The Pro side is reached through GetNodeExt under the document root, while the NX
            // side uses a plain GetNode; a null document on either side turns the whole chain into
            // null through the ?. operator and ends in the error below.
            var proResults = AProDatastore?.GetNode("/*").GetNodeExt("results", true, false);
            var nxResults = ANXDatastore?.GetNode("/*/results");

            if ((proResults == null) || (nxResults == null))
            {
                return Report("'results'-Knoten nicht gefunden!", LoggerPriority.Error);
            }

            var success = true;
            // Each direct child element of the NX results node is one result object. The &=
            // operator does not short-circuit, so every object is still converted after a failure,
            // and the overall result is false if any one failed.
            foreach (var resultsObject in nxResults.GetNodes("*"))
            {
                success &= DoConvertObject(resultsObject, proResults);
            }

            // General data runs after all objects and re-checks both results nodes on its own,
            // since it can also be called directly.
            success &= DoConvertGeneralData(AProDatastore, ANXDatastore);

            return success;
        }
        // DoConvert

        internal bool DoConvertPointObject(IXMLDOMDocument AProDatastore, IObjectNX APointObject)
        {
            // Converts only the results node of one point object into the Pro results, using the
            // same per-object path as DoConvert but without the general data.
            var proResults = AProDatastore?.GetNode("/*").GetNodeExt("results", true, false);

            if (proResults == null)
            {
                return Report("'results'-Knoten nicht gefunden!", LoggerPriority.Error);
            }

            if (APointObject == null)
            {
                return Report("Punktobjekt für Konvertierung nicht gefunden!", LoggerPriority.Error);
            }

            try
            {
                // Any exception from the conversion is caught and reported as an error instead of
                // reaching the caller.
                return DoConvertObject(APointObject.ResultsNode, proResults);
            }
            catch
            {
                return Report("Punktobjekt-Konvertierung fehlgeschlagen!", LoggerPriority.Error);
            }
        }
        // DoConvertPointObject

        internal bool DoConvertGeneralData(IXMLDOMDocument AProDatastore, IXMLDOMDocument3 ANXDatastore)
        {
            var proResults = AProDatastore?.GetNode("/*").GetNodeExt("results", true, false);
            var nxResults = ANXDatastore?.GetNode("/*/results");

            if ((proResults == null) || (nxResults == null))
            {
                return Report("'results'-Knoten nicht gefunden!", LoggerPriority.Error);
            }

            // Additional data goes into the Pro nominals node rather than the results, so that
            // node must be reachable as well.
            var nominals = AProDatastore?.GetNode("/*").GetNodeExt("nominals", true, false);
            if (nominals == null)
            {
                return Report("'nominals'-Knoten nicht gefunden!", LoggerPriority.Error);
            }

            TransferAdditionalData(nominals, nxResults);

            // Reaching this point means both documents are non-null, because a null document would
            // have left a results node null above. The text is '<version> (nx-<name>)', so version
            // '2.1' and name 'std' give '2.1 (nx-std)'; missing attributes give empty parts such
            // as ' (nx-)'.
            var evaluation = ANXDatastore.GetValue("/*/system/evaluation_module/@version", "") + " (nx-" + ANXDatastore.GetValue("/*/system/evaluation_module/@name", "") + ")";
            AProDatastore.SetValue("/*/system/evaluation_module", evaluation);

            return true;
        }
        // DoConvertGeneralData

        #endregion

        #region private methods

        private bool DoConvertObject(IXMLDOMNode ANXResultObject, IXMLDOMNode AProResults)
        {
            var success = true;
            var objectType = ANXResultObject.GetNodeName();
            IXMLDOMNode proObject;

            switch (objectType)
            {
                // All five gear-like names write into the same Pro 'gear' node instead of per-id
                // nodes, so their pitch-pair preparation and quality data accumulate there.
                case "pitch_pair":
                case "axial_pitch_pair":
                case "rotor":
                case "worm":
                case "gear":
                    proObject = AProResults.GetNodeExt("gear");
                    success &= PreparePitchPairs(proObject, ANXResultObject);
                    success &= WriteGearQuality(proObject, ANXResultObject);
                    break;
                case "helix":
                    proObject = GetProResultObject(ANXResultObject, AProResults, "helix");
                    break;
                case "axial_pitch":
                    proObject = GetProResultObject(ANXResultObject, AProResults, "axialpitch");
                    break;
                case "gauge":
                    // A gauge without a non-blank link attribute is written as 'involute_side_fit'
                    // instead of 'gauge'; this renamed type also becomes the Pro element name.
                    if (string.IsNullOrWhiteSpace(ANXResultObject.GetAttributeValue("link", "", null)))
                    {
                        objectType = "involute_side_fit";
                    }
                    proObject = GetProResultObject(ANXResultObject, AProResults, objectType);
                    break;
                case "transverse_segment":
                    // Transverse segments add one new 'section' element per segment under the
                    // matching transverse_section; a missing source id (the int.MinValue sentinel)
                    // leaves the path without an id condition.
                    var sectionId = ANXResultObject.GetValue("source/@id", int.MinValue);
                    var nodeName = "transverse_section";
                    if (sectionId != int.MinValue)
                    {
                        nodeName = nodeName.AddCondition($"@id='{sectionId}'", "and");
                    }
                    proObject = AProResults.GetNodeExt(nodeName).GetNodeExt("section_info").AddElement("section");
                    proObject.TransferValue(ANXResultObject, "counting_no", "@no");
                    proObject.TransferValue(ANXResultObject, "*/@pointscount_on_shape", "@points");
                    // Returns early: sections get only their number, point count and tolerance
                    // features, not the attribute, property and regression writers below.
                    return WriteToleranceFeatures(proObject, ANXResultObject);
                default:
                    proObject = GetProResultObject(ANXResultObject, AProResults, objectType);
                    break;
            }

            // For every other object type the four writers run in this order on the chosen Pro
            // node, with their results combined through &=.
            success &= WriteObjectAttributes(proObject, ANXResultObject);
            success &= WriteObjectProperties(proObject, ANXResultObject);
            success &= WriteObjectRegressions(proObject, ANXResultObject);
            success &= WriteToleranceFeatures(proObject, ANXResultObject);

            return success;
        }
        // DoConvertObject

        private IXMLDOMNode GetProResultObject(IXMLDOMNode ANXResultObject, IXMLDOMNode AProResults, string AType)
        {
            // int.MinValue marks a missing id attribute; without an id the first Pro node of that
            // type is used, with one the path is narrowed to it, so a helix with id 2 targets the
            // helix whose @id is '2'.
            var Id = ANXResultObject.GetAttributeValue("id", int.MinValue);
            var nodeName = AType;

            if (Id != int.MinValue)
            {
                nodeName = nodeName.AddCondition($"@id='{Id}'", "and");
            }

            var proNode = AProResults.GetNodeExt(nodeName);
            // Clears earlier results from a reused node before rewriting, but keeps children that
            // contain a section element or are marked immutable='yes', so transverse sections and
            // protected entries survive a repeated conversion.
            proNode.DeleteNodes("*[not(section) and not(@immutable='yes')]");

            return proNode;
        }
        // GetProResultObject

        private bool PreparePitchPairs(IXMLDOMNode AProResultObject, IXMLDOMNode ANXResultObject)
        {
            // Only names ending in 'pitch_pair' (pitch_pair, axial_pitch_pair) need preparation,
            // and only until it has succeeded once; gear, rotor and worm return true here.
            if (!ANXResultObject.GetNodeName().EndsWith("pitch_pair") || _PitchPairPrepared)
            {
                return true;
            }

            //options of node 'define pitch_pairs' for NX
            var nxTasksNode = ANXResultObject.GetTaskNodeByID(ANXResultObject.GetAttributeValue("tid", int.MinValue));
            // The task is looked up by the object's tid first; without one, the first 'define
            // pitch_pairs' task under the current type is used.
            if (nxTasksNode == null)
            {
                nxTasksNode = ANXResultObject.GetNode("/*/evaluation/" + _Type + "/tasks/task[@type='define pitch_pairs']");
            }
            //options of node 'define pitch pairs' for Gear Pro
            var proTasksNode = AProResultObject.GetNode("/*/evaluation/tasks/task[@type='define pitch pairs']");

            //check option 'mode' of both nodes
            var nxMode = nxTasksNode.GetOption("mode", "automatic");
            // The NX task is named 'define pitch_pairs' with an underscore while the Pro task is
            // 'define pitch pairs' with a space. Both modes default to 'automatic', so two tasks
            // without mode options count as matching.
            _PitchPairPrepared = nxMode == proTasksNode.GetValue("option/@name", "automatic");

            // Static mode keeps the Pro pairs as they are; a mode mismatch returns false, which
            // marks the gear conversion as failed and leaves the flag false so the next pitch-pair
            // object tries again.
            if ((nxMode == "static") || (!_PitchPairPrepared))
            {
                return _PitchPairPrepared; //nothing to do
            }

            //delete all 'pair' nodes
            proTasksNode?.DeleteNodes("pair");
            return _PitchPairPrepared;
            //option 'mode' of Pro-node will automatically saved with the next write access
            //from the 'natural' argument list of the client
        }
        // PreparePitchPairs

        private bool WriteGearQuality(IXMLDOMNode AProResultObject, IXMLDOMNode ANXResultObject)
        {
            // Only profile, lead, pitch_pair and axial_pitch_pair quality groups are copied; other
            // groups are ignored, and the method always returns true.
            foreach (var nxQuality in ANXResultObject.GetNodes("quality/*"))
            {
                    //depending on the name and/or type of the quality node
                var nodeName = nxQuality.GetNodeName();
                switch (nodeName)
                {
                    case "profile":
                    case "lead":
                        foreach (var nxSubquality in nxQuality.GetNodes("quality"))
                        {
                            //get type of the subquality
                            var subqualityType = nxSubquality.GetAttributeValue("type", "");
                            // Subqualities without a type are skipped, because the type becomes
                            // the Pro element name; each typed subquality adds a new element under
                            // quality/profile or quality/lead, so repeated types produce repeated
                            // elements.
                            if (!string.IsNullOrWhiteSpace(subqualityType))
                            {
                                //write structure of the new quality node
                                                    //ProResultXml/data/<gear>/quality/<profile> or <lead>
                                var newQuality = AProResultObject.GetNodeExt("quality/" + nxQuality.GetNodeName());
                                                    //ProResultXml/data/<gear>/quality/<profile> or <lead>/<feature>
                                var newSubquality = newQuality.AddElement(subqualityType);
                                newSubquality.TransferValue(nxSubquality, "@direction");
                                newSubquality.TransferValue(nxSubquality, "@ooQ");
                                // The subquality's text is written twice, once as the @quality
                                // attribute and once as the element's own text.
                                newSubquality.TransferValue(nxSubquality, ".", "@quality");
                                newSubquality.TransferValue(nxSubquality, ".");
                                // A single quality_info per feature type holds the quality
                                // standard; it is shared by all subqualities of that type.
                                newQuality.GetNodeExt("quality_info[@feature='" + subqualityType + "']")
                                    .TransferValue(nxSubquality, "@quality_standard");
                            }
                        }
                        break;
                    case "axial_pitch_pair":
                    case "pitch_pair":
                        foreach (var subquality in nxQuality.GetNodes("quality"))
                        {
                            var type = subquality.GetAttributeValue("type", "");
                            if (!string.IsNullOrWhiteSpace(type))
                            {
                                var parentNode = AProResultObject.GetNodeExt("quality");
                                // Pitch-pair qualities go straight under 'quality' with the
                                // feature name converted by NameConverter.ConvertToOldFeatureName,
                                // and get no quality_info entry.
                                var newNode = parentNode.AddElement(NameConverter.ConvertToOldFeatureName(type));
                                newNode.TransferValue(subquality, "@direction");
                                newNode.TransferValue(subquality, "@ooQ");
                                newNode.TransferValue(subquality, ".", "@quality");
                                newNode.TransferValue(subquality, ".");

                            }
                        }
                        break;
                }
            }

            return true;
        }
        // WriteGearQuality

        private bool WriteObjectAttributes(IXMLDOMNode AProResultObject, IXMLDOMNode ANXResultObject)
        {
            // The gear node takes none of these attributes, so it returns at once.
            if (AProResultObject.GetNodeName() == "gear")
            {
                return true; //there are no attributes of this type
            }

            // Each listed attribute is copied under the same name, except counting_no, which
            // becomes tooth_no on the Pro side.
            var attributeNames = new[]{"@direction", "@link", "@specific", "@name", "@counting_no", "@nom_index", "@reference_to", "@qsSTAT_name", "@measposition", "@measdia", "@intersection"};

            foreach (var name in attributeNames)
            {
                if (name == "@counting_no")
                {
                    AProResultObject.TransferValue(ANXResultObject, name, "@tooth_no");
                }
                else
                {
                    AProResultObject.TransferValue(ANXResultObject, name);
                }
            }

            if (AProResultObject.GetNodeName() == "pitch")
            {
                // For pitch objects, harmonic_nominals is true exactly when the active
                // harmonic_correction option has a non-blank value.
                var option = ANXResultObject.GetEvaluationNode().GetActiveNode("options/option[@name='harmonic_correction']");
                var optionValue = option.GetAttributeValue("value", "");
                AProResultObject.SetAttributeValue("harmonic_nominals", !string.IsNullOrWhiteSpace(optionValue));
            }

            return true;
        }
        // WriteObjectAttributes

        private bool WriteObjectProperties(IXMLDOMNode AProResultObject, IXMLDOMNode ANXResultObject)
        {
            // A non-blank deviation_direction option d becomes the Pro option name 'd direction'.
            var deviationDirection = ANXResultObject.GetOption("deviation_direction", "");
            if (!string.IsNullOrWhiteSpace(deviationDirection))
            {
                AProResultObject.SetValue("option/@name", deviationDirection + " direction");
            }

            // Every NX probe diameter adds its own probe_diameter element, so the Pro list has one
            // entry per NX entry.
            var nxProbeDiameters = ANXResultObject.GetNodes("probe_diameters/probe_diameter");
            foreach (var item in nxProbeDiameters)
            {
                AProResultObject.GetNodeExt("probe_diameters")
                    .AddElement("probe_diameter")
                    .TransferValue(item, ".");
            }

            // Plain copies and renames: phi_base to fie_base, phi_baseN to fie_baseN, radius_base
            // to base_radius and its @rb to @rbn.
            AProResultObject.TransferValue(ANXResultObject, "r00");
            AProResultObject.TransferValue(ANXResultObject, "z00");
            AProResultObject.TransferValue(ANXResultObject, "phi_base", "fie_base");
            AProResultObject.TransferValue(ANXResultObject, "phi_baseN", "fie_baseN");
            AProResultObject.TransferValue(ANXResultObject, "beta_base");
            AProResultObject.TransferValue(ANXResultObject, "radius_base", "base_radius");
            AProResultObject.TransferValue(ANXResultObject, "radius_base/@rb", "base_radius/@rbn");
            
            // counting_no is stored as the tooth_no element here, in addition to the @tooth_no
            // attribute that WriteObjectAttributes writes for objects other than gear.
            AProResultObject.TransferValue(ANXResultObject, "counting_no", "tooth_no");

            //both (phi0 and offset) are positive in NX and must be transferred with inverted sign
            AProResultObject.SetValue("offset", -ANXResultObject.GetValue("offset", double.NaN).NormalizeAngle(true));
            AProResultObject.SetValue("phi0", -ANXResultObject.GetValue("phi0", double.NaN).NormalizeAngle(true));

            // The datasource attribute is written to two places, data_source_id and
            // data_source/@id.
            AProResultObject.TransferValue(ANXResultObject, "@datasource", "data_source_id");
            AProResultObject.TransferValue(ANXResultObject, "@datasource", "data_source/@id");

            AProResultObject.TransferValue(ANXResultObject, "filter/wtl");
            // Edge indices are read with -1 for unreadable values; the smallest becomes
            // lower_bend_index and the largest upper_bend_index, each only when not negative.
            // Indices 4, 9 and 2 give 2 and 9; indices 4 and -1 give only an upper index of 4.
            var indices = ANXResultObject.GetNodes("filter/edgeIndex")?.Select(node => node.GetValue2(-1));
            if (!indices.IsNullOrEmpty() && (indices.Min() >= 0))
            {
                AProResultObject.GetNodeExt("filter").AddElement("lower_bend_index").SetValue(indices.Min());
            }

            if (!indices.IsNullOrEmpty() && (indices.Max() >= 0))
            {
                AProResultObject.GetNodeExt("filter").AddElement("upper_bend_index").SetValue(indices.Max());
            }

            AProResultObject.TransferValue(ANXResultObject, "filter/outliers", "eliminated_outliers");

            // The transformation center becomes axis/offset; the angles are found with a
            // descendant search below transformation/axis.
            AProResultObject.TransferValue(ANXResultObject, "transformation/center/@x", "axis/offset/@x");
            AProResultObject.TransferValue(ANXResultObject, "transformation/center/@y", "axis/offset/@y");
            AProResultObject.TransferValue(ANXResultObject, "transformation/center/@z", "axis/offset/@z");
            AProResultObject.TransferValue(ANXResultObject, "transformation/axis//angles/@phi_x", "axis/angles/@phi_x");
            AProResultObject.TransferValue(ANXResultObject, "transformation/axis//angles/@psi_y", "axis/angles/@psi_y");

            return true;
        }
        // WriteObjectProperties

        private bool WriteObjectRegressions(IXMLDOMNode AProResultObject, IXMLDOMNode ANXResultObject)
        {
            // Regressions are only written for profile and lead objects, whose slope regressions
            // go under fHalpha or fHbeta; other types return true and the ranges read here go
            // unused.
            var ranges = ANXResultObject.GetStringValues("regressions/regression/@range");
            string refVal;
            var objectType = ANXResultObject.GetNodeName();

            switch (objectType)
            {
                case "profile":
                    refVal = "fHalpha";
                    break;
                case "lead":
                    refVal = "fHbeta";
                    break;
                default:
                    return true;
            }

            // Each @range value yields one Pro regression element via TransferRegressionInfo.
            foreach (var range in ranges)
            {
                TransferRegressionInfo(AProResultObject, ANXResultObject, range, refVal);   
            }

            return true;
        }
        // WriteObjectRegressions

        private bool WriteToleranceFeatures(IXMLDOMNode AProResultObject, IXMLDOMNode ANXResultObject)
        {
            // Pairs each feature with the first feature of equal type and name that has a values
            // child, and removes that match from the list so it is not paired twice.
            var success = true;
            var nxFeatures = ANXResultObject.GetNodes("feature");
            // 'feature[values]' selects a subset of 'feature', so a feature with its own values
            // child can be paired with itself.
            var nxValuesNodes = ANXResultObject.GetNodes("feature[values]");

            foreach (var nxFeature in nxFeatures)
            {
                var type = nxFeature.GetAttributeValue("type", "");
                var name = nxFeature.GetAttributeValue("name", "");
                var valuesNode = nxValuesNodes?.FirstOrDefault(v => v.GetAttributeValue("type", "") == type && v.GetAttributeValue("name", "") == name);
                nxValuesNodes.Remove(valuesNode);

                // Features without any value are skipped; with a paired values node the list
                // writer is used, otherwise the single-value writer.
                if (HasValues(nxFeature))
                {
                    if (valuesNode != null)
                    {
                        success &= WriteValuesNode(AProResultObject, valuesNode, nxFeature);
                    }
                    else
                    {
                        success &= WriteValueNode(AProResultObject, nxFeature);
                    }
                }
            }

            // Values nodes left unpaired are written on their own with no feature node, which
            // makes WriteValuesNode take the tolerance data from the values node.
            foreach (var valuesNode in nxValuesNodes)
            {
                if (HasValues(valuesNode))
                {
                    success &= WriteValuesNode(AProResultObject, valuesNode, null);
                }
            }

            return success;
        }
        // WriteToleranceFeatures

        private bool HasValues(IXMLDOMNode ANXFeature)
        {
            // True when the @value attribute or any values/value text is non-blank;
            // whitespace-only text counts as empty.
            if (!string.IsNullOrWhiteSpace(ANXFeature.GetAttributeValue("value", string.Empty)))
            {
                return true;
            }

            foreach (var node in ANXFeature.GetNodes("values/value"))
            {
                if (!string.IsNullOrWhiteSpace(node.GetValue2(string.Empty)))
                {
                    return true;
                }
            }

            return false;
        }
        // HasValues

        private bool WriteValueNode(IXMLDOMNode AProResultObject, IXMLDOMNode ANXFeatureNode)
        {
            // The NX name is mapped to the old Pro result name; a blank mapping returns false, and
            // nothing is written for the feature.
            var nxResultName = NameConverter.ConvertToOldResultName(ANXFeatureNode.GetAttributeValue("name", ""));
            if (string.IsNullOrWhiteSpace(nxResultName))
            {
                return false;
            }

            // The quality standard name is null when no standard node is found;
            // TransferToleranceStuff then writes only @ooT.
            var nxQualityStandardNode = ANXFeatureNode.GetFeatureNodeByResultNode().GetQualityStandardNode();
            var qsStName = nxQualityStandardNode?.GetAttributeValue("name", "");

            // The nominal type defaults to 'gear' and only matters for kchart, where rotor and
            // worm use a different element.
            var proType = ANXFeatureNode.GetOwnerDocument().GetValue("//nominals/@type", "gear");
            // The boolean result is ignored: for results outside a pitch pair the id stays
            // int.MinValue and the link empty, which GetPIDNode treats as no pitch pair.
            GetPitchPairID(AProResultObject, ANXFeatureNode, out var pid, out var pitchLink);

            IXMLDOMNode proFeatureNode;
            IXMLDOMNode proFeature;
            switch (nxResultName)
            {
                // Right and left variants merge into one element name, with the side kept in a
                // direction attribute taken from the name suffix.
                case "meanCaPlusmeanCalpha_right":
                case "meanCaPlusmeanCalpha_left":
                    proFeatureNode = AProResultObject.AddElement("meanCaPlusmeanCalpha");
                    TransferToleranceStuff(proFeatureNode, ANXFeatureNode, qsStName);
                    proFeatureNode.TransferValue(ANXFeatureNode, "@value", ".");
                    proFeatureNode.SetAttributeValue("direction", nxResultName.EndsWith("right") ? "right" : "left");
                    break;
                case "fr":
                    // fr, fc and the non-gauge fe all land in the same 'Fr' values node for this
                    // pitch pair, under different child names (fr, fc, eccentric).
                    GetPIDNode(AProResultObject, "Fr", pid, pitchLink).TransferValue(ANXFeatureNode, "@value", "fr");
                    break;
                case "fe":
                    // On gauges and involute side fits fe is stored with its @ooT under the axis
                    // element, like ft.
                    if ((AProResultObject.GetNodeName() == "gauge") || (AProResultObject.GetNodeName() == "involute_side_fit"))
                    {
                        proFeatureNode = AProResultObject.GetNodeExt("axis");
                        proFeatureNode.TransferValue(ANXFeatureNode, "@value", "fe");
                        proFeatureNode.TransferValue(ANXFeatureNode, "@ooT", "fe/@ooT");
                    }
                    else
                    {
                        proFeature = GetPIDNode(AProResultObject, "Fr", pid, pitchLink);
                        proFeature.TransferValue(ANXFeatureNode, "@value", "eccentric");
                        proFeature.TransferValue(ANXFeatureNode, "@x", "eccentric/@x");
                        proFeature.TransferValue(ANXFeatureNode, "@y", "eccentric/@y");
                        proFeature.TransferValue(ANXFeatureNode, "@z", "eccentric/@z");
                    }
                    break;
                case "fc":
                    GetPIDNode(AProResultObject, "Fr", pid, pitchLink).TransferValue(ANXFeatureNode, "@value", "fc");
                    break;
                case "ft":
                    proFeatureNode = AProResultObject.GetNodeExt("axis");
                    proFeatureNode.TransferValue(ANXFeatureNode, "@value", "ft");
                    proFeatureNode.TransferValue(ANXFeatureNode, "@ooT", "ft/@ooT");
                    break;
                case "D_mean":
                    // D_mean goes to the 'D' values node as the mean characteristic; when the task
                    // options' fitmode is 'condition_gauss', the same value and @ooT are also
                    // stored as the 'condition gauss' characteristic.
                    proFeature = GetPIDNode(AProResultObject, "D", pid, pitchLink);
                    proFeature.TransferValue(ANXFeatureNode, "@value", "D[@characteristic='mean']");
                    proFeature.TransferValue(ANXFeatureNode, "@ooT", "D[@characteristic='mean']/@ooT");
                    var nxTasksNode = ANXFeatureNode.GetTaskNodeByResultNode();
                    var evaluationType = nxTasksNode.GetNode("../options").GetOption("fitmode", "");

                    if (evaluationType == "condition_gauss")
                    {
                        proFeature.TransferValue(ANXFeatureNode, "@value", "D[@characteristic='condition gauss']");
                        proFeature.TransferValue(ANXFeatureNode, "@ooT", "D[@characteristic='condition gauss']/@ooT");
                    }
                    break;
                case "RD":
                case "fcD":
                    // RD and fcD are written twice on the D node, under their own name and as
                    // fluctuation.
                    proFeature = GetPIDNode(AProResultObject, "D", pid, pitchLink);
                    proFeature.TransferValue(ANXFeatureNode, "@value", nxResultName);
                    proFeature.TransferValue(ANXFeatureNode, "@ooT", nxResultName + "/@ooT");
                    proFeature.TransferValue(ANXFeatureNode, "@value", "fluctuation");
                    proFeature.TransferValue(ANXFeatureNode, "@ooT", "fluctuation/@ooT");
                    break;
                case "fxD":
                    proFeature = GetPIDNode(AProResultObject, "D", pid, pitchLink);
                    proFeature.TransferValue(ANXFeatureNode, "@value", "excenter");
                    proFeature.TransferValue(ANXFeatureNode, "@ooT", "excenter/@ooT");
                    break;
                // Each of these R-prefixed results is the fluctuation of the values node named
                // after its base feature, for example Rw goes to 'Wk' and Rfp to 'fp'.
                case "Rs":
                    GetPIDNode(AProResultObject, "Ast", pid, pitchLink).TransferValue(ANXFeatureNode, "@value", "fluctuation");
                    break;
                case "Re":
                    GetPIDNode(AProResultObject, "Gst", pid, pitchLink).TransferValue(ANXFeatureNode, "@value", "fluctuation");
                    break;
                case "Rw":
                    GetPIDNode(AProResultObject, "Wk", pid, pitchLink).TransferValue(ANXFeatureNode, "@value", "fluctuation");
                    break;
                case "RMrK":
                    GetPIDNode(AProResultObject, "MrK", pid, pitchLink).TransferValue(ANXFeatureNode, "@value", "fluctuation");
                    break;
                case "RMdK":
                    GetPIDNode(AProResultObject, "MdK", pid, pitchLink).TransferValue(ANXFeatureNode, "@value", "fluctuation");
                    break;
                case "RMdR":
                    GetPIDNode(AProResultObject, "MdR", pid, pitchLink).TransferValue(ANXFeatureNode, "@value", "fluctuation");
                    break;
                case "RM3R":
                    GetPIDNode(AProResultObject, "M3R", pid, pitchLink).TransferValue(ANXFeatureNode, "@value", "fluctuation");
                    break;
                case "Rfp":
                    GetPIDNode(AProResultObject, "fp", pid, pitchLink).TransferValue(ANXFeatureNode, "@value", "fluctuation");
                    break;
                case "Rff":
                    GetPIDNode(AProResultObject, "ff", pid, pitchLink).TransferValue(ANXFeatureNode, "@value", "fluctuation");
                    break;
                case "kchart":
                    // Rotors and worms store the kchart value as the text of a devToKChart
                    // element; other types use a kchart element with the value in @deviation.
                    if ((proType == "rotor") || (proType == "worm"))
                    {
                        proFeatureNode = AProResultObject.AddElement("devToKChart");
                        TransferToleranceStuff(proFeatureNode, ANXFeatureNode, qsStName);
                        proFeatureNode.TransferValue(ANXFeatureNode, "@value", ".");
                    }
                    else
                    {
                        proFeatureNode = AProResultObject.AddElement(nxResultName);
                        TransferToleranceStuff(proFeatureNode, ANXFeatureNode, qsStName);
                        proFeatureNode.TransferValue(ANXFeatureNode, "@value", "@deviation");
                    }
                    break;
                // fum is dropped without output.
                case "fum":
                    break;
                default :
                    // Anything else first tries the mean, range and extreme-value layout of
                    // TransferMeanValue; if that does not take it, a plain element named after the
                    // result holds the value as text.
                    if (!TransferMeanValue(AProResultObject, ANXFeatureNode))
                    {
                        proFeatureNode = AProResultObject.AddElement(nxResultName);
                        TransferToleranceStuff(proFeatureNode, ANXFeatureNode, qsStName);
                        proFeatureNode.TransferValue(ANXFeatureNode, "@value", ".");
                    }
                    break;
            }

            return true;
        }
        // WriteValueNode

        private bool WriteValuesNode(IXMLDOMNode AProResultObject, IXMLDOMNode ANXValuesNode, IXMLDOMNode ANXFeatureNode)
        {
            // ANXFeatureNode is null for values nodes that had no paired feature; the name mapping
            // and the pitch pair lookup work on the values node itself.
            var nxResultName = NameConverter.ConvertToOldResultName(ANXValuesNode.GetAttributeValue("name", ""));
            if (string.IsNullOrWhiteSpace(nxResultName))
            {
                return false;
            }

            var nxQualityStandardNode = ANXValuesNode.GetFeatureNodeByResultNode().GetQualityStandardNode();
            var qsStName = nxQualityStandardNode?.GetAttributeValue("name", "");
            
            GetPitchPairID(AProResultObject, ANXValuesNode, out var pid, out var pitchLink);

            switch (nxResultName)
            {
                // Rs and Re take value, tolerance and quality data from the feature node, stored
                // as fluctuation on the Ast and Gst values nodes.
                case "Rs":
                    var proFeature = GetPIDNode(AProResultObject, "Ast", pid, pitchLink);
                    proFeature = proFeature.TransferValue(ANXFeatureNode, "@value", "fluctuation");
                    TransferToleranceStuff(proFeature, ANXFeatureNode, qsStName);
                    return true;
                case "Re":
                    var proFeature2 = GetPIDNode(AProResultObject, "Gst", pid, pitchLink);
                    proFeature2 = proFeature2.TransferValue(ANXFeatureNode, "@value", "fluctuation");
                    TransferToleranceStuff(proFeature2, ANXFeatureNode, qsStName);
                    return true;
                case "RHalpha" :
                case "RHbeta" :
                case "RHalpha_top" :
                case "RHbeta_root" :
                case "RHbeta_tip" :
                case "RHalpha_bottom" :
                    // These six results always produce one values element for right and one for
                    // left, even when NX has no values for a side, in which case that element
                    // stays empty.
                    var directions = new[] {"right", "left"};
                    foreach (var direction in directions)
                    {
                        var nxValuesNode = ANXValuesNode.GetNode("values[@direction='" + direction + "']");

                        var proNode = AProResultObject.AddElement("values");
                        proNode.SetAttributeValue("name", nxResultName);
                        proNode.SetAttributeValue("direction", direction);

                        if (nxValuesNode != null)
                        {
                            // Only value elements carrying an @index are copied, each as an
                            // element named after the result.
                            foreach (var value in nxValuesNode.GetNodes("value[@index]"))
                            {
                                var pchNode = proNode.AddElement(nxResultName);
                                pchNode.TransferValue(value, "@index");
                                pchNode.TransferValue(value, "@ooT");
                                pchNode.TransferValue(value, ".");
                            }
                        }
                    }
                    return true;
            }

            // All remaining names share one layout: a values node found or created by GetPIDNode,
            // filled with tolerance data, task options, the single values and finally reference
            // values.
            var proValuesNode = GetPIDNode(AProResultObject, nxResultName, pid, pitchLink);

            // Tolerance data comes from the feature when one was paired, otherwise from the values
            // node.
            if (ANXFeatureNode != null)
            {
                TransferToleranceStuff(proValuesNode, ANXFeatureNode, qsStName);
            }
            else
            {
                TransferToleranceStuff(proValuesNode, ANXValuesNode, qsStName);
            }

            // The task node is found from the feature node and supplies the pin diameter, nominal,
            // eccentricity and tooth count options below.
            var nxTasksNode = ANXFeatureNode.GetTaskNodeByResultNode();

            // For M3R a positive axial_pitch_pair_id points to the axial_pitch_pair result with
            // that id, whose @link is copied, and the pin diameter becomes @diameter_of_wire. With
            // pitch_double set, the pin diameter comes from the feature's own attribute, otherwise
            // from the task's diameter_of_pin option.
            if (nxResultName == "M3R")
            {
                var link = ANXValuesNode.GetAttributeValue("axial_pitch_pair_id", -1);
                if (link > 0)
                {
                    var axialLink = ANXValuesNode.GetOwnerDocument().GetValue($"//results/axial_pitch_pair[@id='{link}']/@link", "");
                    proValuesNode.SetAttributeValue("link", axialLink);
                }
                proValuesNode.TransferValue(nxTasksNode, "option[@name='diameter_of_pin']/@value", "@diameter_of_wire");
            }
            else if (nxTasksNode.GetOption("pitch_double", false))
            {
                proValuesNode.TransferValue(ANXFeatureNode, "@diameter_of_measuring_pin");
            }
            else
            {
                proValuesNode.TransferValue(nxTasksNode, "option[@name='diameter_of_pin']/@value", "@diameter_of_measuring_pin");
            }
            // Nominal value, eccentricity correction and tooth count are read from the task's
            // option and feature definitions for this result name.
            proValuesNode.TransferValue(nxTasksNode, "feature[@name = '" + nxResultName + "']/nominal/@value", "@nominal_value");
            proValuesNode.TransferValue(nxTasksNode, "option[@name='correct_eccentricity']/@value", "@correct_eccentricity");
            proValuesNode.TransferValue(nxTasksNode, "option[@name='no_of_teeth']/@value", "@no_of_teeth");
            if (nxResultName == "intersection_point")
            {
                proValuesNode.TransferValue(ANXValuesNode, "values/@rows", "@rows");
                proValuesNode.TransferValue(ANXValuesNode, "values/@columns", "@columns");
            }
            // gradient and feed are written as child elements, though they are attributes on the
            // NX node.
            proValuesNode.TransferValue(ANXValuesNode, "@gradient", "gradient");
            proValuesNode.TransferValue(ANXValuesNode, "@feed", "feed");

            // Cutter valleys become one cuttervalley element per value, with the text moved to @z.
            if (nxResultName == "cuttervalleys")
            {
                foreach (var item in ANXValuesNode.GetNodes("values/value"))
                {
                    var valleyNode = proValuesNode.AddElement("cuttervalley");
                    valleyNode.TransferValue(item, "@iz");
                    valleyNode.TransferValue(item, ".", "@z");
                    valleyNode.TransferValue(item, "@x", "@x");
                    valleyNode.TransferValue(item, "@y", "@y");
                }
            }
            else
            {
                // When the feature's task tolerance carries a 'plain' attribute, negative values
                // lose their @ooT: -0.4 gets none, 0.4 keeps it, and a non-numeric value read as
                // NaN keeps it because NaN < 0 is false.
                var zeroIsPlain = nxTasksNode.GetNode("feature[@name = '" + nxResultName + "']/tolerance").HasAttribute("plain");
                foreach (var value in ANXValuesNode.GetNodes("values/value"))
                {
                    IXMLDOMElement proValueNode;
                    // Absolute ff values use a generic 'value' element and copy only @ooT and
                    // text, not the index, phase or tooth attributes.
                    if ((nxResultName == "ff") && (value.GetAttributeValue("characteristic", "") == "absolute"))
                    {
                        proValueNode = proValuesNode.AddElement("value");
                    }
                    else if (nxResultName == "intersection_point")
                    {
                        // Intersection points store the text as attribute fn and skip the shared
                        // @ooT and text copy below via continue.
                        proValueNode = proValuesNode.AddElement(nxResultName);
                        proValueNode.TransferValue(value, "@row");
                        proValueNode.TransferValue(value, "@column");
                        proValueNode.TransferValue(value, "@xp");
                        proValueNode.TransferValue(value, "@yp");
                        proValueNode.TransferValue(value, "@zp");
                        proValueNode.TransferValue(value, "@nx");
                        proValueNode.TransferValue(value, "@ny");
                        proValueNode.TransferValue(value, "@nz");
                        proValueNode.SetAttributeValue("fn", value.GetValue2(double.NaN), false);
                        continue; //special code for special result!
                    }
                    else if (nxResultName == "nominal_deviation")
                    {
                        // Nominal deviations keep the text both as attribute fn and, after the
                        // shared step below, as element text.
                        proValueNode = proValuesNode.AddElement(nxResultName);
                        proValueNode.TransferValue(value, "@counting_no", "@tooth");
                        proValueNode.TransferValue(value, "@nom_index");
                        proValueNode.SetAttributeValue("fn", value.GetValue2(""));
                    }
                    else
                    {
                        proValueNode = proValuesNode.AddElement(nxResultName);
                        proValueNode.TransferValue(value, "@index");
                        proValueNode.TransferValue(value, "@characteristic");
                        proValueNode.TransferValue(value, "@phase");
                        proValueNode.TransferValue(value, "@counting_no", "@tooth");
                        proValueNode.TransferValue(value, "@nom_index");
                    }

                    if (!zeroIsPlain || !(value.GetValue2(double.NaN) < 0))
                    {
                        proValueNode.TransferValue(value, "@ooT");
                    }
                    proValueNode.TransferValue(value, ".");
                }
            }

            // Feature-level data is only added when a feature was paired; ff and
            // intersection_point add nothing here.
            if (ANXFeatureNode != null)
            {
                switch (nxResultName)
                {
                    case "ff":
                        break;
                    case "intersection_point":
                        break;
                    case "Fr" :
                        // Fr keeps the feature's overall runout value as a runout child with its
                        // tolerance data.
                        var proValueNode = proValuesNode.AddElement("runout");
                        TransferToleranceStuff(proValueNode, ANXFeatureNode, qsStName);
                        proValueNode.TransferValue(ANXFeatureNode, "@value", ".");
                        break;
                    case "D":
                        // The fitmode option is written with spaces instead of underscores, so
                        // 'condition_gauss' becomes 'condition gauss'. It is read from
                        // '../../options' relative to the task node, while WriteValueNode reads
                        // '../options'.
                        var optionName = nxTasksNode.GetNode("../../options").GetOption("fitmode", "");
                        if (!string.IsNullOrWhiteSpace(optionName))
                        {
                            proValuesNode.SetValue("option/@name", optionName.Replace('_', ' '));
                        }
                        break;
                    case "F_rx":
                        // F_rx reads pitch pair id, pin diameter and gap number from the feature's
                        // parent, and the eccentric value from a sibling feature of type fe.
                        proValuesNode.TransferValue(ANXFeatureNode, "../@pitch_pair_id", "@pitch_pair_id");
                        proValuesNode.TransferValue(ANXFeatureNode, "../diameter_of_pin", "@diameter_of_measuring_pin");
                        proValuesNode.TransferValue(ANXFeatureNode, "../gap_no", "@gap");

                        proValuesNode.TransferValue(ANXFeatureNode, "../feature[@type='fe']/@value", "eccentric"); // new mandatory value (old valid value is in F_rx/eccentric)
                        proValuesNode.TransferValue(ANXFeatureNode, "@value", "runout");                // new mandatory value (old valid value is in f_rx)
                        proValuesNode.TransferValue(ANXFeatureNode, "reference/@zu", "runout/@zu");
                        proValuesNode.TransferValue(ANXFeatureNode, "reference/@zo", "runout/@zo");
                        break;
                    default:
                        // Other results add the feature's overall value with its @ooT as a 'value'
                        // child.
                        var proValFeatureNode = proValuesNode.AddElement("value");
                        proValFeatureNode.TransferValue(ANXFeatureNode, "@ooT");
                        proValFeatureNode.TransferValue(ANXFeatureNode, "@value", ".");
                        break;
                }
            }

            // Reference data (nominal, diameter, deviation direction) is added last for every
            // values node that reaches this point.
            TransferReferenceValues(proValuesNode, ANXValuesNode);
            return true;
        }
        // WriteValuesNode
        
        private IXMLDOMNode GetPIDNode(IXMLDOMNode AProResultObject, string AName, int APitchPairID = int.MinValue, string ALink = "")
        {
            // Three result types use one fixed container node regardless of pitch pair and link,
            // so all their values collect in it.
            if (AName == "cuttervalleys")
            {
                return AProResultObject.GetNodeExt(AName);
            }

            if (AName == "intersection_point")
            {
                return AProResultObject.GetNodeExt("intersection_points");
            }

            if (AName == "nominal_deviation")
            {
                return AProResultObject.GetNodeExt("nominal_deviations");
            }

            if (AName == "F_rx")
            {
                // F_rx always gets a new values element on a sibling 'gear' node of the result
                // object, so each call adds one.
                var parentNode = AProResultObject.GetNodeExt("../gear", false, false);
                return parentNode.AddElement("values").SetAttributeValue("name", AName);
            }

            // Otherwise a values node is looked up by name, narrowed by pitch pair id and link
            // when given; name 'fp' with pitch pair id 3 only matches a node whose @pitch_pair_id
            // is '3'.
            var proXPath = "values[@name='" + AName + "']";
            if (APitchPairID != int.MinValue)
            {
                proXPath = proXPath.AddCondition("@pitch_pair_id='" + APitchPairID + "'", "and");
            }
            if (!string.IsNullOrWhiteSpace(ALink))
            {
                proXPath = proXPath.AddCondition("@link='" + ALink + "'", "and");
            }

            var proValuesNode = AProResultObject.GetNode(proXPath);


            // A found node is reused only if its pitch_pair_id equals the requested id; a node
            // without that attribute reads as int.MinValue and so matches a request made without a
            // pitch pair. Otherwise a new values element is appended with name, id and link set.
            if (proValuesNode == null || proValuesNode.GetAttributeValue("pitch_pair_id", int.MinValue) != APitchPairID)
            {
                proValuesNode = AProResultObject.AddElement("values");
                proValuesNode.SetAttributeValue("name", AName);
                if (APitchPairID != int.MinValue)
                {
                    proValuesNode.SetAttributeValue("pitch_pair_id", APitchPairID);
                }
                if (!string.IsNullOrWhiteSpace(ALink))
                {
                    proValuesNode.SetAttributeValue("link", ALink);
                }
            }

            return proValuesNode;
        }
        // GetPIDNode

        /// <summary>
        /// Get the ID of the pitch-pair (and the link-name of the gauge or fit) by its left and right value from the Pro-result-datastore
        /// </summary>
        /// <param name="AProResultObject">root node of the actual Pro-result-datastore</param>
        /// <param name="ANXFeatureNode">node, of which the given left / right value is to search for</param>
        /// <param name="APitchPairID">[out]: int-ref for the ID of the pitch pair (unmodified, if no adequate pitch pair could be found, invalid ID is: int.MinValue)</param>
        /// <param name="ALink">[out]: string-ref for the link-name</param>
        /// <returns>true, if the needed data could be found, otherwise false</returns>
        private bool GetPitchPairID(IXMLDOMNode AProResultObject, IXMLDOMNode ANXFeatureNode, out int APitchPairID, out string ALink)
        {
            // Outputs are reset first, so a false return leaves int.MinValue and an empty link.
            APitchPairID = int.MinValue;
            ALink = "";
            var parentNode = ANXFeatureNode.GetParentNode();

            if (!parentNode.GetNodeName().EndsWith("pitch_pair"))
            {
                return false; //object's result has no left-right-value
            }

            //left and right ID only from NX
            var right = parentNode.GetAttributeValue("right", -1);
            // Missing right or left attributes read as -1, and that -1 then takes part literally
            // in the pair match below.
            var left = parentNode.GetAttributeValue("left", -1);

            //definition of the pitch-pair in NX
            var nxTasksNode = parentNode.GetTaskNodeByID(parentNode.GetAttributeValue("tid", -1));
            // Without a task found by tid, the first 'define pitch_pairs' task under the current
            // type is used.
            if (nxTasksNode == null)
            {
                nxTasksNode = ANXFeatureNode.GetOwnerDocument().GetNode("/*/evaluation/" + _Type + "/tasks/task[@type='define pitch_pairs']");
            }
            // The pair with the same right and left ids is selected; its id and link take
            // precedence over the Pro side.
            nxTasksNode = nxTasksNode.GetNode("pair[@right='" + right + "' and @left='" + left + "']");

            //lazy read of id and link (possible, if only the evaluation options were transferred, without the transfer of the sample)
            var id = nxTasksNode.GetAttributeValue("id", int.MinValue);
            var link = nxTasksNode.GetAttributeValue("link", "");

            // Without an NX pair id, the Pro 'define pitch pairs' task is searched for the same
            // right/left pair, keeping the NX link as the default.
            if (id == int.MinValue)
            {
                //definition of the right-left-ID and link in Pro
                var proTasksNode = AProResultObject?.GetNode("/*/evaluation/tasks/task[@type='define pitch pairs']");

                id = proTasksNode.GetValue("pair[@right='" + right + "' and @left='" + left + "']/@id", int.MinValue);
                link = proTasksNode.GetValue("pair[@right='" + right + "' and @left='" + left + "']/@link", link);
            }
            
            // Still without an id, a new pair is appended to the Pro task. Its id is the parent's
            // pitch_pair_id, or else the next PID; since the default argument is evaluated before
            // the call, PID advances even when the attribute exists.
            if (id == int.MinValue)
            {
                var proPairNode = AProResultObject?.GetNode("/*").GetNodeExt("evaluation/tasks/task[@type='define pitch pairs']").AddElement("pair");
                if (string.IsNullOrWhiteSpace(link))
                {
                    // An empty link falls back to the parent result's @link.
                    link = ANXFeatureNode.parentNode.GetAttributeValue("link", "");
                }
                if (proPairNode != null)
                {
                    id = ANXFeatureNode.parentNode.GetAttributeValue("pitch_pair_id", PID);
                    proPairNode.SetAttributeValue("id", id).SetAttributeValue("right", right).SetAttributeValue("left", left);
                    if (!string.IsNullOrWhiteSpace(link))
                    {
                        proPairNode.SetAttributeValue("link", link);
                    }
                }
            }
            
            // Returns true for every pitch-pair parent, even when no id was found or created and
            // the id stays int.MinValue.
            APitchPairID = id;
            ALink = link;
            return true;
        }
        // GetPitchPairID

        /// <summary>
        /// transfer regression info (based on range specification) from NxResult to ProResult
        /// </summary>
        /// <param name="AProResultObject">root node of Pro results</param>
        /// <param name="ANXResultObject">source (nx) object node in Pro results</param>
        /// <param name="ARegressionName">range specification for regression section transfer</param>
        /// <param name="AFeatureName">feature name (for profile and lead) for detailed data transfer</param>
        internal void TransferRegressionInfo(IXMLDOMNode AProResultObject, IXMLDOMNode ANXResultObject, string ARegressionName, string AFeatureName)
        {
            // Each call appends a new regression element, so calling twice with the same range
            // gives two.
            var nxRegressionNode = ANXResultObject.GetNode("regressions/regression[@range='" + ARegressionName + "']");
            var proRegressionNode = AProResultObject.AddElement("regression");
            proRegressionNode.SetAttributeValue("range", ARegressionName);
            ConverterUtilities.TransferRegression(nxRegressionNode, proRegressionNode);

            // The optional slope regression is stored under a child named after the feature,
            // fHalpha or fHbeta.
            var nxSlopeRegressionNode = nxRegressionNode.GetNode("slope_regression");
            if (nxSlopeRegressionNode != null)
            {
                var proSlopeRegressionNode = proRegressionNode.AddElement(AFeatureName);
                ConverterUtilities.TransferRegression(nxSlopeRegressionNode,
                    proSlopeRegressionNode);

                var start = nxSlopeRegressionNode.GetValue("@start", double.NaN);
                var end = nxSlopeRegressionNode.GetValue("@end", double.NaN);

                // For fHalpha the start and end are halved and written as ...Radius, otherwise
                // kept and written as ...Height: start 40 and end 60 give refStartRadius 20 and
                // refEndRadius 30.
                var suffix = "Height";
                if (AFeatureName == "fHalpha")
                {
                    start /= 2;
                    end /= 2;
                    suffix = "Radius";
                }
                proSlopeRegressionNode.SetValue("@refStart" + suffix, start);
                proSlopeRegressionNode.SetValue("@refEnd" + suffix, end);
            }
        }
        // TransferRegressionInfo

        private void TransferToleranceStuff(IXMLDOMNode AProNode, IXMLDOMNode ASourceNode, string AQualityStandard)
        {
            // @ooT is always copied; quality standard, @ooQ and @quality only when a non-blank
            // standard name was found.
            AProNode.TransferValue(ASourceNode, "@ooT");

            if (!string.IsNullOrWhiteSpace(AQualityStandard))
            {
                AProNode.SetAttributeValue("quality_standard", AQualityStandard);
                AProNode.TransferValue(ASourceNode, "@ooQ");
                AProNode.TransferValue(ASourceNode, "@quality");
            }
        }
        // TransferToleranceStuff

        private void TransferReferenceValues(IXMLDOMNode AProNode, IXMLDOMNode ASourceNode)
        {
            // The task and feature definitions are found from the result node itself.
            var nxTaskNode = ASourceNode.GetTaskNodeByResultNode();
            var nxFeature = ASourceNode.GetFeatureNodeByResultNode();

            var nominalDirection = nxTaskNode.GetOption("deviation_direction", "");

            // The diameter option may hold a number or a name; when it does not read as a number,
            // a non-blank string is used as a path into the additional-data node, and a failed
            // read leaves NaN so no ref/@diameter is written.
            var diameter = nxTaskNode.GetOption("diameter", double.NaN);
            if (double.IsNaN(diameter))
            {
                var diameterString = nxTaskNode.GetOption("diameter", "");
                if (!string.IsNullOrWhiteSpace(diameterString))
                {
                    diameter = ASourceNode.GetAdditionalDataNode().GetValue(diameterString, double.NaN);
                }
            }

            AProNode.TransferValue(nxFeature, "tolerance/@nominal", "ref/@nominal");

            if (!double.IsNaN(diameter))
            {
                AProNode.SetValue("ref/@diameter", diameter);
            }

            if (!string.IsNullOrWhiteSpace(nominalDirection))
            {
                AProNode.SetValue("option/@name", nominalDirection + " direction");
            }
        }
        // TransferReferenceValues

        private void TransferAdditionalData(IXMLDOMNode AProNominals, IXMLDOMNode ANXResults)
        {
            // Each basics data block under the current type fills one additional_data node in the
            // Pro nominals, chosen by its direction attribute or, without one, the undirected
            // node.
            var mObjectNode = ANXResults.GetNodes($"{_Type}/additionals/basics/data");
            foreach (var node in mObjectNode)
            {
                var direction = node.GetAttributeValue("direction", "");
                var xPath = "additional_data";
                if (!string.IsNullOrWhiteSpace(direction))
                {
                    xPath = xPath.AddCondition($"@direction='{direction}'", "and");
                }
                var proNode = AProNominals.GetNodeExt(xPath);
                if (proNode != null && node != null)
                {
                    // Every child is copied by its own name from the data block; only
                    // pitch_diameter is renamed to reference_diameter.
                    foreach (var item in node.GetNodes("*"))
                    {
                        var nodeName = item.GetNodeName();
                        if (nodeName == "pitch_diameter")
                        {
                            nodeName = "reference_diameter";
                        }

                        var nodeXPath = item.GetNodeName();
                        proNode.TransferValue(node, nodeXPath, nodeName);
                    }

                    // Measurement parameters go only into the undirected additional data node.
                    if (string.IsNullOrWhiteSpace(direction))
                    {
                        var nxNode = ANXResults.GetNode($"{_Type}/additionals/measurement_parameter");
                        if (nxNode != null)
                        {
                            var proNode2 = proNode.GetNodeExt("measurement_parameter");

                            foreach (var item in nxNode.GetNodes("feature"))
                            {
                                // Features whose value does not read as a number are skipped; each
                                // other one adds a ref named after its type, with ball_distance
                                // added for the ball measurement diameter and diameter_of_contact
                                // when that attribute is non-empty.
                                var value = item.GetAttributeValue("value", double.NaN);
                                if (!value.IsNaN())
                                {
                                    var refNode = proNode2.AddElement("ref");
                                    refNode.SetAttributeValue("name", item.GetAttributeValue("type", "")).SetValue(value);

                                    if (item.GetAttributeValue("type", "") == "ball measurement diameter")
                                    {
                                        refNode.SetAttributeValue("ball_distance",
                                            item.GetAttributeValue("ball_distance", double.NaN), false);
                                    }

                                    if (!item.GetAttributeValue("diameter_of_contact", "").IsNullOrEmpty())
                                    {
                                        refNode.SetAttributeValue("diameter_of_contact",
                                            item.GetAttributeValue("diameter_of_contact", double.NaN), false);

                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Outline points already in the Pro nominals get u and v from the NX point with the
            // same number; Pro points without an NX counterpart keep their values, and NX points
            // without a Pro point are not added.
            var nxOutlineNode = ANXResults.GetNode($"{_Type}/additionals/shape/outline");
            foreach (var proPoint in AProNominals.GetNodes("basic_data/shape/outline/point"))
            {
                var number = proPoint.GetAttributeValue("no", "");
                var nxPoint = nxOutlineNode.GetNode($"point[@no='{number}']");
                if (nxPoint != null)
                {
                    proPoint.SetAttributeValue("u", nxPoint.GetAttributeValue("u", double.NaN), false);
                    proPoint.SetAttributeValue("v", nxPoint.GetAttributeValue("v", double.NaN), false);
                }
            }
        }
        // TransferAdditionalData

        private bool TransferMeanValue(IXMLDOMNode AProResultObject, IXMLDOMNode ANXFeatureNode)
        {
            // Only the gear node uses this layout; for other objects false sends the feature to
            // the generic path in WriteValueNode.
            if (AProResultObject.GetNodeName() != "gear")
                return false;

            var name = ANXFeatureNode.GetAttributeValue("name", "");
            var type = ANXFeatureNode.GetAttributeValue("type", "");
            var specific = ANXFeatureNode.GetAttributeValue("specific", "");

            // The side comes from the name suffix, checked in this order; a name with none of the
            // four suffixes gets an empty direction.
            var direction = "";
            if (name.EndsWith("left"))
                direction = "left";
            else if (name.EndsWith("right"))
                direction = "right";
            else if (name.EndsWith("root"))
                direction = "root";
            else if (name.EndsWith("tip"))
                direction = "tip";

            string featureGroup;
            // The feature type picks the group profile, lead or helix. An unlisted type whose name
            // starts with 'variation_' returns true, so WriteValueNode writes nothing for it;
            // other unlisted types return false.
            switch (type)
            {
                case "Falpha":
                case "Calpha":
                case "Falpha_dyn":
                case "ffalpha":
                case "fCalpha":
                case "fHalpha":
                case "ffalpha_dyn":
                case "fHalpha_dyn":
                case "ffalpha_max":
                case "ffalpha_min":
                case "ffalphaCa":
                case "ffalphaCf":
                case "fHalphaC":
                case "ffualpha":
                case "fhoalpha":
                case "Ca":
                case "Cf":
                case "dC":
                case "LCa":
                case "LCf":
                case "variation_fHalpha" :
                case "kchart_overrun_dyn" :
                    featureGroup = "profile";
                    break;
                case "ffbeta":
                case "fCbeta":
                case "fHbeta":
                case "fHbetaC":
                case "ffubeta":
                case "fhobeta":
                case "ffbetaCo":
                case "ffbetaCu":
                case "zC":
                case "Co":
                case "Cu":
                case "pz":
                case "LCo":
                case "LCu":
                case "fpz":
                case "Fbeta":
                case "Cbeta":   
                case "variation_fHbeta" :
                case "FpzN" :
                    featureGroup = "lead";
                    break;
                case "Fhelix":
                case "fHhelix":
                case "ffhelix":
                case "variation_fHhelix" :
                    featureGroup = "helix";
                    break;
                default:
                    if (name.StartsWith("variation_"))
                    {
                        return true;
                    }
                    return false;
            }
            // Suffixes are stripped to get the base name, so 'fHalpha_mean_left' becomes
            // 'fHalpha'. Each Replace removes the text anywhere in the name, not only at the end.
            name = name.Replace("_average", "");
            name = name.Replace("_mean", "");
            name = name.Replace("_maximum", "");
            name = name.Replace("_minimum", "");
            name = name.Replace("_left", "");
            name = name.Replace("_right", "");
            name = name.Replace("_root", "");
            name = name.Replace("_tip", "");
            IXMLDOMNode proFeature;
            // The specific attribute chooses the container: 'arithmetic mean' goes to
            // average_value, 'midrange' to mean_values, 'range' to variation_values, each under
            // the group. Name 'fHalpha_mean_left' with type fHalpha and specific 'midrange'
            // targets mean_values/profile/fHalpha with direction 'left'.
            switch (specific)
            {
                case "arithmetic mean":
                    proFeature = AProResultObject.GetNodeExt($"average_value/{featureGroup}/{name}[@direction='{direction}']");
                    break;
                case "midrange":
                    proFeature = AProResultObject.GetNodeExt($"mean_values/{featureGroup}/{name}[@direction='{direction}']");
                    break;
                case "range":
                    proFeature = AProResultObject.GetNodeExt($"variation_values/{featureGroup}/{name}[@direction='{direction}']");
                    break;
                // Maximum and minimum are stored directly under the gear as an element with
                // characteristic and direction, reused if one already exists.
                case "maximum":
                case "minimum":
                    proFeature = AProResultObject.GetNode($"{name}[@direction='{direction}'][@characteristic='{specific}']");
                    if (proFeature == null)
                    {
                        proFeature = AProResultObject.AddElement(name).SetAttributeValue("characteristic", specific).SetAttributeValue("direction", direction);
                    }
                    break;
                // Any other specific returns false, leaving the feature to the generic element in
                // WriteValueNode.
                default:
                    return false;
            }
            proFeature.TransferValue(ANXFeatureNode, "@value", ".");
            proFeature.TransferValue(ANXFeatureNode, "@ooT");

            return true;
        }
        // TransferMeanValue

        #endregion

    }
    // ResultsWriter

    #endregion

}
// Zenlelio.DortaRa.InvoluteNX.Converter   
