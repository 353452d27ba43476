/*
 * Converts result objects from a source XML datastore into the results section of a second
 * datastore. DoConvert and DoConvertPointObject both find the target "results" and "evaluation"
 * nodes first and store the evaluation node in a field. Each source object then goes through
 * DoConvertObject, which maps it to one or more target objects, clears their removable children
 * and rebuilds them with a fixed chain of Update steps. In test mode the class also hands out
 * running rid and tid numbers, so that result objects and features can be linked to the matching
 * evaluation objects and tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation;
using Zenlelio.DortaRa.InvoluteNX.Converter.Names;
using GearChannel;

using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Converter
{
    /// <summary>
    /// Holds the evaluation node and two counters, so one instance keeps its rid and tid numbering
    /// across every object converted through it.
    /// </summary>
    internal class ResultsConverter
    : BaseConverter
    {
        /// <summary>
        /// Set by DoConvert or DoConvertPointObject before any object is converted;
        /// GetEvaluationObjectNode and LinkTask read it, so neither entry point may be skipped.
        /// </summary>
        private IXMLDOMNode _EvaluationNode;
        /// <summary>
        /// When true, results and features get rid/tid attributes that are mirrored onto the
        /// evaluation nodes.
        /// </summary>
        private readonly Boolean _IsTestMode;
        private Int32 _RID;
        private Int32 _TID;
        /// <summary>
        /// Path used as the target object for a source "gear" element, in place of the element
        /// name.
        /// </summary>
        private readonly String _Type;

        /// <summary>
        /// Reading this increments the counter before returning it, so each read hands out a new
        /// number: starting from 0, the first read yields 1 and the next yields 2. Read it only
        /// when a fresh id is needed.
        /// </summary>
        internal Int32 RID
        {
            get { _RID++; return _RID; }
            set { _RID = value; }
        }

        /// <summary>
        /// Works like RID: each read advances the task counter and returns the new value.
        /// </summary>
        internal Int32 TID
        {
            get { _TID++; return _TID; }
            set { _TID = value; }
        }

        /// <summary>
        /// Both counters start at 0, so the first rid and the first tid handed out are 1.
        /// </summary>
        internal ResultsConverter(ILoggerNX ALogger, String AType, Boolean ATestMode)
            : base(ALogger)
        {
            _RID = 0;
            _TID = 0;
            _Type = AType;
            _IsTestMode = ATestMode;
        }

        /// <summary>
        /// Needs both "results" nodes and the target "evaluation" node; if any is missing, no
        /// object is converted and Report's result is returned.
        /// </summary>
        internal override Boolean DoConvert(IXMLDOMDocument AProDatastore, IXMLDOMDocument3 ANXDatastore)
        {
            var AProResults = AProDatastore?.GetNode("/*/results");
            var ANXResults = ANXDatastore?.GetNode("/*/results");

            if (AProResults == null || ANXResults == null)
            {
                return Report("'results'-Knoten nicht gefunden!", LoggerPriority.Warn);
            }

            // Must be assigned before the loop, because the per-object steps look up evaluation
            // objects through this field.
            _EvaluationNode = ANXDatastore?.GetNode("/*/evaluation");
            if (_EvaluationNode == null)
            {
                return Report("'evaluation'-Knoten nicht gefunden!", LoggerPriority.Error);
            }

            // Uses &= rather than an early return, so every source object is still converted after
            // one fails, and the overall result is false if any failed.
            var lResult = true;
            foreach (IXMLDOMNode lProResultObject in AProResults.GetNodes("*"))
            {
                lResult &= DoConvertObject(lProResultObject, ANXResults);
            }

            return lResult;
        }

        /// <summary>
        /// Converts a single point object's datastore node into the target results. It uses the
        /// same "results" and "evaluation" lookups as DoConvert, but needs no source datastore.
        /// </summary>
        internal Boolean DoConvertPointObject(IXMLDOMDocument3 ANXDatastore, IPointObject APointObject)
        {
            var ANXResults = ANXDatastore?.GetNode("/*/results");

            if (ANXResults == null)
            {
                return Report("'results'-Knoten nicht gefunden!", LoggerPriority.Warn);
            }

            _EvaluationNode = ANXDatastore?.GetNode("/*/evaluation");
            if (_EvaluationNode == null)
            {
                return Report("'evaluation'-Knoten nicht gefunden!", LoggerPriority.Error);
            }

            if (APointObject == null)
            {
                return Report("Punktobjekt für Konvertierung nicht gefunden!", LoggerPriority.Error);
            }
            // Any exception thrown during conversion is caught and turned into a Debug-level
            // Report, so it does not reach the caller.
            try
            {
                return DoConvertObject(APointObject.DataStoreNode, ANXResults);
            }
            catch
            {
                return Report("Punktobjekt-Konvertierung fehlgeschlagen!", LoggerPriority.Debug);
            }

        }

        private Boolean DoConvertObject(IXMLDOMNode AProResultObject, IXMLDOMNode ANXResults)
        {
            var lResult = true;
            var lActivTypes = new List<String>();

            var lTypeName = AProResultObject.GetNodeName();
            switch (lTypeName)
            {
                case "gear":
                    lActivTypes.Add(_Type);
                    // Duplicate pitch_pair_id values are added only once, so each pitch pair gets
                    // a single target object.
                    foreach (String PitchPairID in AProResultObject.GetStringValues("*/@pitch_pair_id"))
                    {
                        String lTypeWithCond = "pitch_pair[@pitch_pair_id='" + PitchPairID + "']";
                        if (!lActivTypes.Contains(lTypeWithCond))
                        {
                            lActivTypes.Add(lTypeWithCond);
                        }
                    }
                    break;
                // These three source element names are renamed; any other name is used unchanged
                // as the target element name.
                case "helix_circle": lActivTypes.Add("helix"); break;
                case "axialpitch": lActivTypes.Add("axial_pitch"); break;
                case "involute_side_fit": lActivTypes.Add("gauge"); break;
                default: lActivTypes.Add(lTypeName); break;
            }

            foreach (String lActiveType in lActivTypes)
            {
                // A source id attribute narrows the target path, for example "helix" becomes
                // "helix" with an "@id='3'" condition. Without an id, the bare path is used.
                var lId = AProResultObject.GetAttributeValue("id", Int32.MinValue);
                var lCondition = lActiveType;
                if (lId != Int32.MinValue)
                {
                    lCondition = lCondition.AddCondition("@id='" + lId + "'");
                }
                var lANXResultObject = ANXResults.GetNodeExt(lCondition, true);

                // Clears earlier converted content so a repeated conversion starts afresh;
                // children marked immutable="yes" are kept.
                lANXResultObject.DeleteNodes("*[not(@immutable='yes')]");

                // Every step runs even after an earlier one returns false, and the accumulated
                // flag reports the failure. ResolvePID comes first so the pitch-pair attributes
                // are in place before the attribute and feature steps.
                lResult &= ResolvePID(lANXResultObject, AProResultObject);
                lResult &= UpdateObjectAttributes(lANXResultObject, AProResultObject);
                lResult &= UpdateObjectProperties(lANXResultObject, AProResultObject);
                lResult &= UpdateObjectRegressions(lANXResultObject, AProResultObject);
                lResult &= UpdateToleranceFeatures(lANXResultObject, AProResultObject);

                // Compares the active path string, so these three steps run only when the path is
                // literally "gear". A _Type with a different value skips them.
                if (lActiveType == "gear")
                {
                    lResult &= UpdateGearQuality(lANXResultObject, AProResultObject);
                    lResult &= UpdateMeanValues(lANXResultObject, AProResultObject);
                    lResult &= UpdateAdditionalData(lANXResultObject, AProResultObject);
                }

                // Removed only at the end, because ResolvePID and the IsValid checks inside
                // UpdateToleranceFeatures read pitch_pair_id from this object.
                if (lANXResultObject.HasAttribute("pitch_pair_id"))
                {
                    lANXResultObject.DeleteAttribute("pitch_pair_id");
                }
            }

            return lResult;
        }

        private Boolean UpdateObjectAttributes(IXMLDOMNode ANXResultObject, IXMLDOMNode AProResultObject)
        {
            foreach (var AttrName in new[] { "@direction", "@link", "@specific", "@name", "@counting_no", "@reference_to", "@qsSTAT_name", "@measposition", "@measdia", "@intersection" })
            {
                if (AttrName == "@counting_no")
                {
                    ANXResultObject.TransferValue(AProResultObject, "@tooth_no", AttrName);
                }
                else
                {
                    ANXResultObject.TransferValue(AProResultObject, AttrName);
                }
            }

            var lEvaluationObjectNode = GetEvaluationObjectNode(ANXResultObject);
            // An existing rid on the evaluation object is reused. Otherwise the next counter value
            // is taken, and both nodes get the same number.
            if (_IsTestMode && lEvaluationObjectNode != null)
            {
                var lRID = lEvaluationObjectNode.GetAttributeValue("rid", Int32.MinValue);
                if (lRID == Int32.MinValue)
                {
                    lRID = RID;
                }
                ANXResultObject.SetAttributeValue("rid", lRID);
                lEvaluationObjectNode.SetAttributeValue("rid", lRID);
            }

            return true;
        }

        /// <summary>
        /// Copies geometry, filter and transformation data from the source object, renaming
        /// elements along the way, for example fie_base to phi_base and base_radius to radius_base.
        /// </summary>
        private Boolean UpdateObjectProperties(IXMLDOMNode ANXResultObject, IXMLDOMNode AProResultObject)
        {
            // A deviation_direction option is written only when the source has at least one named
            // option; EvaluationUpdateHelper derives its value.
            if (AProResultObject.GetNode("option[@name]") != null)
            {
                DOMDatastore.CreateOptionNode(ANXResultObject, "deviation_direction", EvaluationUpdateHelper.ConvertDeviationDirection(AProResultObject), false, true);
            }

            // Each source probe diameter becomes its own probe_diameter element under a single
            // probe_diameters container.
            foreach (IXMLDOMNode ProDiameterNode in AProResultObject.GetNodes("probe_diameters/probe_diameter"))
            {
                ANXResultObject.GetNodeExt("probe_diameters", true).AddElement("probe_diameter").TransferValue(ProDiameterNode, ".");
            }
            ANXResultObject.TransferValue(AProResultObject, "r00");
            ANXResultObject.TransferValue(AProResultObject, "z00");
            ANXResultObject.TransferValue(AProResultObject, "fie_base", "phi_base");
            ANXResultObject.TransferValue(AProResultObject, "fie_baseN", "phi_baseN");
            ANXResultObject.TransferValue(AProResultObject, "beta_base");
            ANXResultObject.TransferValue(AProResultObject, "base_radius", "radius_base");
            ANXResultObject.TransferValue(AProResultObject, "base_radius/@rbn", "radius_base/@rb");
            ANXResultObject.TransferValue(AProResultObject, "tooth_no", "counting_no");
            // The source offset is passed through NormalizeAngle(true) and its sign is flipped
            // before storing; a missing offset is read as NaN.
            ANXResultObject.SetValue("offset", -AProResultObject.GetValue("offset", Double.NaN).NormalizeAngle(true));

            ANXResultObject.TransferValue(AProResultObject, "filter/wtl");

            // The lower and upper bend indices are read with a default of -1. Only values of 0 or
            // more become edge_index elements, so a missing or empty index adds nothing.
            var EdgeIndex = AProResultObject.GetNodes("(filter/lower_bend_index)|(filter/upper_bend_index)")?.Select(node => node.GetValue2(-1));
            foreach (var lEdgeIndex in EdgeIndex)
            {
                if (lEdgeIndex >= 0)
                {
                    ANXResultObject.GetNodeExt("filter").AddElement("edge_index").SetValue(lEdgeIndex);
                }
            }

            ANXResultObject.TransferValue(AProResultObject, "eliminated_outliers", "filter/outliers");

            ANXResultObject.TransferValue(AProResultObject, "axis/offset/@x", "transformation/center/@x");
            ANXResultObject.TransferValue(AProResultObject, "axis/offset/@y", "transformation/center/@y");
            ANXResultObject.TransferValue(AProResultObject, "axis/offset/@z", "transformation/center/@z");

            // The target path uses a descendant step (//) between axis and angles, unlike the
            // child steps used for the center coordinates above.
            ANXResultObject.TransferValue(AProResultObject, "axis/angles/@phi_x", "transformation/axis//angles/@phi_x");
            ANXResultObject.TransferValue(AProResultObject, "axis/angles/@psi_y", "transformation/axis//angles/@psi_y");

            return true;
        }

        /// <summary>
        /// Only "profile" and "lead" objects have regressions converted, using the slope feature
        /// fHalpha or fHbeta. Any other object type returns true at once without changes.
        /// </summary>
        private Boolean UpdateObjectRegressions(IXMLDOMNode ANXResultObject, IXMLDOMNode AProResultObject)
        {
            var lRegressionNames = AProResultObject.GetStringValues("regression/@range");
            String lFeatureName;
            switch (AProResultObject.GetNodeName())
            {
                case "profile": lFeatureName = "fHalpha"; break;
                case "lead": lFeatureName = "fHbeta"; break;
                default: return true;
            }

            foreach (var RegressionName in lRegressionNames)
            {
                TransferRegressionInfo(ANXResultObject, AProResultObject, RegressionName, lFeatureName);
            }

            return true;
        }

        /// <param name="AFeatureName">e.g. "fHalpha" or "fHbeta"</param>
        private void TransferRegressionInfo(IXMLDOMNode ANXResultObject, IXMLDOMNode AProResultObject, String ARegressionName, String AFeatureName)
        {
            // The source regression is picked by its range attribute, and a new target regression
            // with the same range is added. The slope part is added only if the source regression
            // has the named slope feature child.
            var lProRegressionNode = AProResultObject.GetNode("regression[@range='" + ARegressionName + "']");
            var lANXRegressionNode = ANXResultObject.GetNodeExt("regressions", true).AddElement("regression");
            lANXRegressionNode.SetAttributeValue("range", ARegressionName);
            ConverterUtilities.TransferRegression(lProRegressionNode, (IXMLDOMElement)lANXRegressionNode);
            var lProSlopeRegressionNode = lProRegressionNode.GetNode(AFeatureName);
            if (lProSlopeRegressionNode != null)
            {
                IXMLDOMElement lANXSlopeRegressionNode = lANXRegressionNode.AddElement("slope_regression");
                ConverterUtilities.TransferRegression(lProSlopeRegressionNode, lANXSlopeRegressionNode);
                // Profile (fHalpha) reads the refStartRadius/refEndRadius attributes; lead reads
                // the Height variants.
                var lHeightOrRadius = "Height";
                if (AFeatureName == "fHalpha")
                {
                    lHeightOrRadius = "Radius";
                }
                var lRefStart = lProSlopeRegressionNode.GetValue("@refStart" + lHeightOrRadius, Double.NaN);
                var lRefEnd = lProSlopeRegressionNode.GetValue("@refEnd" + lHeightOrRadius, Double.NaN);
                // Profile radii are doubled, so a refStartRadius of 40 is stored as start 80.
                // Missing attributes stay NaN.
                if (AFeatureName == "fHalpha")
                {
                    lRefStart *= 2;
                    lRefEnd *= 2;
                }
                lANXSlopeRegressionNode.SetValue("@start", lRefStart);
                lANXSlopeRegressionNode.SetValue("@end", lRefEnd);
            }
        }

        /// <summary>
        /// The union selects children carrying ooT, ooQ or characteristic attributes, plus a fixed
        /// list of named elements. Empty features are skipped. A few names are routed to special
        /// handling, and the rest become scalar or characteristic feature nodes, subject to
        /// IsValid.
        /// </summary>
        private Boolean UpdateToleranceFeatures(IXMLDOMNode ANXResultObject, IXMLDOMNode AProResultObject)
        {
            foreach (var lProToleranceFeature in AProResultObject.GetNodes("(*[@ooT])|(*[@ooQ])|(*[@characteristic])|values|meanCaPlusmeanCalpha|(axis/fe)|(axis/ft)|cuttervalleys|Fr"))
            {
                var lXML_name = lProToleranceFeature.GetNodeName();
                // Pitch pair id of the feature itself; IsValid compares it with the target
                // object's id to decide where pitch-pair-only features belong.
                Int32 lPID = lProToleranceFeature.GetAttributeValue("pitch_pair_id", Int32.MinValue);

                // skip "empty" tolerance features
                if (!HasValues(lProToleranceFeature))
                {
                    continue;
                }

                switch (lXML_name)
                {
                    case "filter": continue;
                    // The feature name gets the source direction appended, so a direction of
                    // "left" names the node "meanCaPlusmeanCalpha_left".
                    case "meanCaPlusmeanCalpha":
                        if (!IsValid(ANXResultObject, lXML_name, lPID))
                        {
                            continue;
                        }
                        var lDirection = lProToleranceFeature.GetAttributeValue("direction", "");
                        AddValueNode(ANXResultObject, lProToleranceFeature, lXML_name, lProToleranceFeature.GetValue(".", Double.NaN))
                            .SetAttributeValue("name", lXML_name + "_" + lDirection);
                        continue;
                    case "kchart":
                        if (!IsValid(ANXResultObject, lXML_name, lPID))
                        {
                            continue;
                        }
                        AddValueNode(ANXResultObject, lProToleranceFeature, lXML_name, lProToleranceFeature.GetValue("@deviation", Double.NaN));
                        continue;
                    case "cuttervalleys":
                        AddValuesNode(ANXResultObject, lProToleranceFeature, lXML_name);
                        continue;
                    // A "values" element takes its feature name from its own name attribute. It
                    // gets a scalar node only when it holds a numeric value or runout, and always
                    // gets a values node.
                    case "values":
                        lXML_name = lProToleranceFeature.GetAttributeValue("name", "");
                        if (String.IsNullOrWhiteSpace(lXML_name) || !IsValid(ANXResultObject, lXML_name, lPID))
                        {
                            continue;
                        }
                        Double lRunoutValue = lProToleranceFeature.GetValue("value|runout", Double.NaN);
                        if (!Double.IsNaN(lRunoutValue))
                        {
                            AddValueNode(ANXResultObject, lProToleranceFeature, lXML_name, lRunoutValue);
                        }
                        AddValuesNode(ANXResultObject, lProToleranceFeature, lXML_name);
                        continue;
                }

                // Reached by every name not handled in the switch. With no characteristic
                // attribute it becomes a plain scalar feature; otherwise the characteristic is
                // built into its name.
                if (!IsValid(ANXResultObject, lXML_name, lPID))
                {
                    continue;
                }

                var lCharacteristic = lProToleranceFeature.GetAttributeValue("characteristic", "");
                if (String.IsNullOrWhiteSpace(lCharacteristic))
                {
                    AddValueNode(ANXResultObject, lProToleranceFeature, lXML_name, lProToleranceFeature.GetValue(".", Double.NaN));
                    continue;
                }

                AddCharacteristicValueNode(ANXResultObject, lProToleranceFeature, lXML_name, lProToleranceFeature.GetValue(".", Double.NaN), lCharacteristic);
            }

            return true;
        }

        /// <summary>
        /// A feature counts as non-empty if its own text is non-blank (not checked for "values"),
        /// if a kchart has a non-blank deviation attribute, or if any direct child has non-blank
        /// text. Otherwise false.
        /// </summary>
        private Boolean HasValues(IXMLDOMNode AProFeature)
        {
            var lNodeName = AProFeature.GetNodeName();
            if (lNodeName != "values" && !String.IsNullOrWhiteSpace(AProFeature.GetValue2(String.Empty)))
            {
                return true;
            }

            if (lNodeName == "kchart" && !String.IsNullOrWhiteSpace(AProFeature.GetAttributeValue("deviation", String.Empty)))
            {
                return true;
            }

            foreach (IXMLDOMNode lChildNode in AProFeature.GetNodes("*"))
            {
                if (!String.IsNullOrWhiteSpace(lChildNode.GetValue2(String.Empty)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Without a source "quality" element nothing is written. Otherwise each profile or lead
        /// quality feature becomes a quality element under quality/profile or quality/lead in the
        /// target.
        /// </summary>
        private Boolean UpdateGearQuality(IXMLDOMNode ANXResultObject, IXMLDOMNode AProResultObject)
        {
            var lProGearQuality = AProResultObject.GetNode("quality");

            if (lProGearQuality == null)
            {
                return true;
            }

            foreach (var lProQualityObject in lProGearQuality.GetNodes("*"))
            {
                var lANXQualityObject = (IXMLDOMElement)ANXResultObject.GetNodeExt("quality", true);
                var lType = lProQualityObject.GetNodeName();
                if (lType == "profile" || lType == "lead")
                {
                    foreach (IXMLDOMNode lProQualityFeature in lProQualityObject.GetNodes("*"))
                    {
                        var lName = lProQualityFeature.GetNodeName();
                        // quality_info children are not features themselves; they supply the
                        // quality_standard for the feature whose name matches their feature
                        // attribute.
                        if (lName != "quality_info")
                        {
                            var lANXQualityFeature = lANXQualityObject.GetNodeExt(lType, true).AddElement("quality");
                            var lQualityInfoNode = lProQualityObject.GetNode("quality_info[@feature='" + lName + "']");
                            lANXQualityFeature.SetAttributeValue("type", lName);
                            lANXQualityFeature.TransferValue(lProQualityFeature, "@direction");
                            lANXQualityFeature.TransferValue(lQualityInfoNode, "@quality_standard");
                            lANXQualityFeature.TransferValue(lProQualityFeature, "@ooQ");
                            // The source's quality attribute is copied into the element text, and
                            // the next line copies the source text as well.
                            lANXQualityFeature.TransferValue(lProQualityFeature, "@quality", ".");
                            lANXQualityFeature.TransferValue(lProQualityFeature, ".");
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Builds one feature node per element in the average_value, mean_values and
        /// variation_values groups. The name and "specific" attribute depend on the group: an
        /// element "fp" with direction "left" becomes "fp_average_left" (arithmetic mean),
        /// "fp_mean_left" (midrange) or "fp_left" (range).
        /// </summary>
        private Boolean UpdateMeanValues(IXMLDOMNode ANXResultObject, IXMLDOMNode AProResultObject)
        {
            foreach (var lAverageType in new[] { "average_value", "mean_values", "variation_values" })
            {
                var lProAverageNode = AProResultObject.GetNode(lAverageType);
                foreach (IXMLDOMNode lProFeatureGroupElement in lProAverageNode.GetNodes("*"))
                {
                    foreach (IXMLDOMNode lProFeatureElement in lProFeatureGroupElement.GetNodes("*"))
                    {
                        var lOldFeatureName = lProFeatureElement.GetNodeName();
                        if (lOldFeatureName == "filter")
                        {
                            continue;
                        }
                        var lDirection = lProFeatureElement.GetAttributeValue("direction", "");
                        String lNewFeatureName;
                        String lSpecific;
                        switch (lAverageType)
                        {
                            case "average_value": lNewFeatureName = lOldFeatureName + "_average_" + lDirection; lSpecific = "arithmetic mean"; break;
                            case "mean_values": lNewFeatureName = lOldFeatureName + "_mean_" + lDirection; lSpecific = "midrange"; break;
                            case "variation_values": lNewFeatureName = lOldFeatureName + "_" + lDirection; lSpecific = "range"; break;
                            default: return false;
                        }

                        // AddElement is used here rather than a name lookup, so every source
                        // element adds a new feature node.
                        var lANXValue = (IXMLDOMElement)ANXResultObject.AddElement("feature");
                        lANXValue.SetAttributeValue("type", lOldFeatureName.ConvertOldNameToType());
                        lANXValue.SetAttributeValue("name", lNewFeatureName);
                        lANXValue.SetAttributeValue("specific", lSpecific);
                        lANXValue.TransferValue(lProFeatureElement, ".", "@value");
                        if (_IsTestMode)
                        {
                            var lTID = LinkTask(ANXResultObject, lNewFeatureName);
                            if (lTID != Int32.MinValue)
                            {
                                lANXValue.SetAttributeValue("tid", lTID);
                            }
                        }
                    }
                }
            }

            return true;
        }

        private Boolean UpdateAdditionalData(IXMLDOMNode ANXResultObject, IXMLDOMNode AProResultObject)
        {
            // The path is absolute, so the data comes from the source document's nominals,
            // whatever result object is being converted.
            var lProAdditionalData = AProResultObject.GetNode("/*/nominals/additional_data");
            var lANXAdditionalData = ANXResultObject.GetNodeExt("additionals/basics/data", true);

            if (lProAdditionalData == null || lANXAdditionalData == null)
            {
                return true;
            }

            // Each child is copied under its own name; reference_diameter is the only one renamed,
            // to pitch_diameter.
            foreach (IXMLDOMElement lAdditionalData in lProAdditionalData.GetNodes("*"))
            {
                var lName = lAdditionalData.GetNodeName();
                if (lName == "reference_diameter")
                {
                    lName = "pitch_diameter";
                }
                lANXAdditionalData.TransferValue(lProAdditionalData, lAdditionalData.GetNodeName(), lName);
            }
            return true;
        }

        /// <summary>
        /// Only pitch_pair objects are touched. The right, left and link attributes are copied from
        /// the source "define pitch pairs" task entry whose id equals this object's pitch_pair_id.
        /// If no entry matches, nothing is copied and the result is still true.
        /// </summary>
        private Boolean ResolvePID(IXMLDOMNode ANXResultObject, IXMLDOMNode AProResultObject)
        {
            if (ANXResultObject.GetNodeName() != "pitch_pair")
            {
                return true;
            }


            var ProPitchPairs = AProResultObject.ownerDocument.GetNodes("/*/evaluation/tasks/task[@type='define pitch pairs']/pair");
            var ProPitchPair = ProPitchPairs?.Where(p => p.GetAttributeValue("id", Int32.MinValue) ==
                                                         ANXResultObject.GetAttributeValue("pitch_pair_id", Int32.MinValue)).FirstOrDefault();

            if (ProPitchPair != null)
            {
                ANXResultObject.TransferValue(ProPitchPair, "@right");
                ANXResultObject.TransferValue(ProPitchPair, "@left");
                ANXResultObject.TransferValue(ProPitchPair, "@link");
            }
            
            return true;
        }

        /// <summary>
        /// Übernimmt ein Werteknoten (z.B. pitch).
        /// </summary>
        private IXMLDOMNode AddValuesNode(IXMLDOMNode ANXResultObject, IXMLDOMNode AProFeature, String AName)
        {
            // Builds a feature node for a multi-valued source feature, keyed by its converted
            // name. It then adds the related scalar features (fluctuation, eccentricity, D_mean
            // and others) as separate nodes on the same result object.
            if (ANXResultObject == null || AProFeature == null)
            {
                return null;
            }

            var lXML2_name = NameConverter.ConvertToNewResultName(AName);
            var lCondition = "feature[@name='" + lXML2_name + "']";
            var lANXValueObject = ANXResultObject.GetNodeExt(lCondition, true);
            lANXValueObject.SetAttributeValue("type", AName.ConvertOldNameToType());
            if (_IsTestMode)
            {
                var lTID = LinkTask(ANXResultObject, lXML2_name);
                if (lTID != Int32.MinValue)
                {
                    lANXValueObject.SetAttributeValue("tid", lTID);
                }
            }

            TransferToleranceStuff(lANXValueObject, AProFeature);
            lANXValueObject.TransferValue(AProFeature, "@diameter_of_measuring_pin");

            #region Values
            var lANXValues = (IXMLDOMElement)lANXValueObject.AddElement("values");
            lANXValues.TransferValue(AProFeature, "@direction");
            // Source children whose element name equals AName are taken as the individual values,
            // each keeping its index and characteristic.
            var lProValues = AProFeature.GetNodes(AName);
            foreach (IXMLDOMNode lProValueNode in lProValues)
            {
                var lANXValue = (IXMLDOMElement)lANXValues.AddElement("value");
                lANXValue.TransferValue(lProValueNode, "@index");
                lANXValue.TransferValue(lProValueNode, "@characteristic");
                TransferToleranceStuff(lANXValue, lProValueNode);
                lANXValue.TransferValue(lProValueNode, ".");
            }

            var lProOption = AProFeature.GetValue("option/@name", "");
            // An option ending in "direction" keeps only its first word, so "left direction"
            // stores deviation_direction "left". Otherwise, for the feature "D", the whole option
            // text is stored as fitmode.
            if (lProOption.EndsWith("direction"))
            {
                DOMDatastore.CreateOptionNode(lANXValueObject, "deviation_direction", lProOption.Split(' ')[0], false, true);
            }
            else if (lXML2_name == "D")
            {
                DOMDatastore.CreateOptionNode(lANXValueObject, "fitmode", lProOption, false, true);
            }
            lANXValueObject.TransferValue(AProFeature, "gradient", "@gradient");
            lANXValueObject.TransferValue(AProFeature, "feed", "@feed");

            // Cutter valley values are numbered from 0 here, separately from any value indices
            // copied above.
            var lIndex = 0;
            var lProValues2 = AProFeature.GetNodes("cuttervalley");
            foreach (IXMLDOMNode lProValueNode in lProValues2)
            {
                var lANXValue = (IXMLDOMElement)lANXValues.AddElement("value");
                lANXValue.SetAttributeValue("index", lIndex);
                lANXValue.TransferValue(lProValueNode, "@iz");
                lANXValue.TransferValue(lProValueNode, "@z", ".");
                lIndex++;
            }

            // For "ff", the first source "value" element is added once more, with its
            // characteristic set to "absolute".
            if (AName == "ff")
            {
                var lProValue = AProFeature.GetNode("value");
                var lANXValue = (IXMLDOMElement)lANXValues.AddElement("value");
                lANXValue.TransferValue(lProValue, "@index");
                lANXValue.SetAttributeValue("characteristic", "absolute");
                
                TransferToleranceStuff(lANXValue, lProValue);
                lANXValue.TransferValue(lProValue, ".");
            }
            #endregion

            // Runout features also get their pitch pair id, pin diameter and gap number, plus the
            // runout value and its zu/zo reference limits on the values node.
            if (AName == "F_rx")
            {
                lANXValueObject.TransferValue(AProFeature, "@pitch_pair_id", "@pitch_pair_id");
                lANXValueObject.TransferValue(AProFeature, "@diameter_of_measuring_pin", "diameter_of_pin");
                lANXValueObject.TransferValue(AProFeature, "@gap", "gap_no");
                lANXValues.TransferValue(AProFeature, "runout", "@value");
                lANXValues.TransferValue(AProFeature, "runout/@zu", "reference/@zu");
                lANXValues.TransferValue(AProFeature, "runout/@zo", "reference/@zo");
            }

            // "fluctuation"
            var lProFluctuation = AProFeature.GetNode("fluctuation");
            TransferToleranceStuff(AddValueNode(ANXResultObject, lProFluctuation, NameConverter.GetFluctuationName(AName), lProFluctuation.GetValue(".", Double.NaN)), lProFluctuation);

            // "eccentric" -> "fe"
            var lProEccentric = AProFeature.GetNode("eccentric");
            TransferToleranceStuff(AddValueNode(ANXResultObject, lProEccentric, "fe", lProEccentric.GetValue(".", Double.NaN)), lProEccentric);

            // "fc" -> "fc"
            var lProFc = AProFeature.GetNode("fc");
            TransferToleranceStuff(AddValueNode(ANXResultObject, lProFc, "fc", lProFc.GetValue(".", Double.NaN)), lProFc);

            // "fr" -> "fr"
            var lProFr = AProFeature.GetNode("fr");
            TransferToleranceStuff(AddValueNode(ANXResultObject, lProFr, "fr", lProFr.GetValue(".", Double.NaN)), lProFr);

            // "D_mean" -> "D_mean"
            var lProD = AProFeature.GetNode("D[@characteristic='mean']");
            // When the "condition gauss" option is set, D_mean is taken from that characteristic
            // instead of from "mean".
            if (EvaluationUpdateHelper.HasOption(AProFeature, "condition gauss"))
            {
                lProD = AProFeature.GetNode("D[@characteristic='condition gauss']");
            }
            TransferToleranceStuff(AddValueNode(ANXResultObject, lProD, "D_mean", lProD.GetValue(".", Double.NaN)), lProD);

            // "fum" -> "fum"
            var lProFum = AProFeature.GetNode("fu[@characteristic='mean']");
            TransferToleranceStuff(AddValueNode(ANXResultObject, lProFum, "fum", lProFum.GetValue(".", Double.NaN)), lProFum);

            // "RD" -> "RD"
            var lProRD = AProFeature.GetNode("RD");
            TransferToleranceStuff(AddValueNode(ANXResultObject, lProRD, "RD", lProRD.GetValue(".", Double.NaN)), lProRD);

            // "excenter" -> "fxD"
            var lProExcenter = AProFeature.GetNode("excenter");
            TransferToleranceStuff(AddValueNode(ANXResultObject, lProExcenter, "fxD", lProExcenter.GetValue(".", Double.NaN)), lProExcenter);

            // "fcD" -> "fcD"
            var lProFcD = AProFeature.GetNode("fcD");
            TransferToleranceStuff(AddValueNode(ANXResultObject, lProFcD, "fcD", lProFcD.GetValue(".", Double.NaN)), lProFcD);

            return lANXValueObject;
        }

        /// <summary>
        /// Übernimmt einen "Skalar"-Knoten.
        /// </summary>
        private IXMLDOMNode AddValueNode(IXMLDOMNode ANXResultObject, IXMLDOMNode AProFeature, String AName, Double AValue)
        {
            // Returns null when either node is missing; callers that chain TransferToleranceStuff
            // on the result pass that null on.
            if (ANXResultObject == null || AProFeature == null)
            {
                return null;
            }

            var lIsCircleDiagram = ANXResultObject.GetNodeName() == "circle";

            var lXML2_name = NameConverter.ConvertToNewResultName(AName, lIsCircleDiagram);
            var lCondition = "feature[@name='" + lXML2_name + "']";

            var lANXValueObject = ANXResultObject.GetNodeExt(lCondition, true);

            lANXValueObject.SetAttributeValue("type", AName.ConvertOldNameToType());
            TransferToleranceStuff(lANXValueObject, AProFeature);
            lANXValueObject.SetValue("@value", AValue);

            if (_IsTestMode)
            {
                var lTID = LinkTask(ANXResultObject, lXML2_name);
                if (lTID != Int32.MinValue)
                {
                    lANXValueObject.SetAttributeValue("tid", lTID);
                }
            }

            return lANXValueObject;
        }

        /// <summary>
        /// Like AddValueNode, but the name gets the characteristic and then the direction appended,
        /// and the characteristic is also stored as "specific". For example, "fu" with
        /// characteristic "mean" and direction "right" gives the converted name followed by
        /// "_mean_right".
        /// </summary>
        private IXMLDOMNode AddCharacteristicValueNode(IXMLDOMNode ANXResultObject, IXMLDOMNode AProFeature, String AName, Double AValue, String ACharacteristic)
        {
            if (ANXResultObject == null || AProFeature == null)
            {
                return null;
            }

            var lIsCircleDiagram = ANXResultObject.GetNodeName() == "circle";

            var lXML2_name = NameConverter.ConvertToNewResultName(AName, lIsCircleDiagram);
            if (!String.IsNullOrWhiteSpace(ACharacteristic))
            {
                lXML2_name += "_" + ACharacteristic;
                var lDirection = AProFeature.GetAttributeValue("direction", "");
                if (!String.IsNullOrWhiteSpace(lDirection))
                {
                    lXML2_name += "_" + lDirection;
                }
            }
            var lCondition = "feature[@name='" + lXML2_name + "']";

            var lANXValueObject = ANXResultObject.GetNodeExt(lCondition, true);
            lANXValueObject.SetAttributeValue("type", AName.ConvertOldNameToType());
            lANXValueObject.SetAttributeValue("specific", ACharacteristic);

            TransferToleranceStuff(lANXValueObject, AProFeature);
            lANXValueObject.SetValue("@value", AValue);

            if (_IsTestMode)
            {
                var lTID = LinkTask(ANXResultObject, lXML2_name);
                if (lTID != Int32.MinValue)
                {
                    lANXValueObject.SetAttributeValue("tid", lTID);
                }
            }

            return lANXValueObject;
        }

        /// <summary>
        /// ooT is always copied. ooQ and quality are copied only when the source has a non-blank
        /// quality_standard attribute.
        /// </summary>
        private void TransferToleranceStuff(IXMLDOMNode ANXNode, IXMLDOMNode ASourceNode)
        {
            ANXNode.TransferValue(ASourceNode, "@ooT");
            if (!String.IsNullOrWhiteSpace(ASourceNode.GetAttributeValue("quality_standard", "")))
            {
                ANXNode.TransferValue(ASourceNode, "@ooQ");
                ANXNode.TransferValue(ASourceNode, "@quality");
            }
        }

        /// <summary>
        /// Get the evaluation object node, based on the result's object type, direction and link.
        /// </summary>
        /// <param name="AResultsObjectNode">result object</param>
        /// <returns>evaluation object node</returns>
        private IXMLDOMNode GetEvaluationObjectNode(IXMLDOMNode AResultsObjectNode)
        {
            // Returns null when no evaluation node was set or it has no children; otherwise the
            // lookup is by the result's element name, direction and link.
            if (_EvaluationNode == null || !_EvaluationNode.hasChildNodes())
            {
                return null;
            }

            var lType = AResultsObjectNode.GetNodeName();
            var lLink = AResultsObjectNode.GetAttributeValue("link", "");
            var lDirection = AResultsObjectNode.GetAttributeValue("direction", "");

            return DOMDatastore.GetEvaluationNode(_EvaluationNode, lType, lDirection, lLink);
        }

        /// <summary>
        /// Finds the evaluation descendant that has a feature child with the given name, and gives
        /// it a tid. An existing tid is reused, otherwise the next counter value is taken. Returns
        /// Int32.MinValue when no such feature exists, and callers then write no tid.
        /// </summary>
        private Int32 LinkTask(IXMLDOMNode ANXResultObject, String AFeatureName)
        {
            var lTID = Int32.MinValue;
            var lEvaluationObject = GetEvaluationObjectNode(ANXResultObject);
            var lEvaluationFeature = lEvaluationObject.GetNode(".//*[feature/@name='" + AFeatureName + "']");
            if (lEvaluationFeature != null)
            {
                var lType = lEvaluationFeature.GetValue("feature[@name='" + AFeatureName + "']/type", "");
                lTID = lEvaluationFeature.GetAttributeValue("tid", Int32.MinValue);
                if (lTID == Int32.MinValue)
                {
                    lTID = TID;
                }
                lEvaluationFeature.SetAttributeValue("tid", lTID);
            }

            return lTID;
        }

        /// <summary>
        /// The listed names are pitch-pair features. On gear, rotor or worm objects they are
        /// rejected and all other names accepted. On a pitch_pair object only those names are
        /// accepted, and only when the feature's pitch pair id equals the object's. Any other
        /// object type accepts every name.
        /// </summary>
        private Boolean IsValid(IXMLDOMNode ANXResultObject, String AName, Int32 APID)
        {
            var lAEval = false;
            switch (AName)
            {
                case "Ast":
                case "Sst":
                case "Gst":
                case "Lst":
                case "MrK":
                case "MdK":
                case "MdR":
                case "Fr":
                case "Wk":
                    lAEval = true;
                    break;
            }

            var lNodeName = ANXResultObject.GetNodeName();
            switch (lNodeName)
            {
                case "gear":
                case "rotor":
                case "worm": return !lAEval;
                // For example, "Fr" with pitch pair id 2 is accepted on the pitch_pair object with
                // id 2 and rejected on gears and on other pitch pairs. A non-listed name on a
                // pitch pair falls through to false.
                case "pitch_pair":
                    var lPID = ANXResultObject.GetAttributeValue("pitch_pair_id", Int32.MinValue);
                    if (APID == lPID)
                    {
                        return lAEval;
                    }
                    break;
                default: return true;
            }
            return false;
        }
    }
}
