/*
 * Converts the nominals section of an old-format XML datastore into the nominals section of a
 * new-format datastore, working through MSXML DOM nodes. DoConvert reads the model type from the
 * old nominals and keeps it in fields. It then runs four steps in a fixed order: basic data is
 * rebuilt as basics/data elements with renamed children, teeth-counting options become counting
 * elements on those data elements, shape outlines are copied, and quality standards go through the
 * injected QualityUpdater. The steps are chained with &&, so a failing step skips the later ones,
 * and the counting step depends on the data elements the basic-data step created.
 */
using MSXML2;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter
{
    public class NominalsConverter : BaseConverter
    {
        /// <summary>
        /// Supplied by the caller and used only by UpdateQualityStandards.
        /// </summary>
        private readonly QualityUpdater _Quality = null;
        /// <summary>
        /// Model type parsed in DoConvert and read by UpdateBasicData to choose the model elements
        /// and renamings; None is the fallback passed to the conversion.
        /// </summary>
        private ModelType _Type;
        /// <summary>
        /// Raw type string, assigned only for Rack and LinearSpline models; UpdateBasicData checks
        /// it for "parallel" to map tooth thickness to key_width. Nothing here clears it, so a
        /// later call on the same instance with another type still sees the earlier string.
        /// </summary>
        private string _RotorType = null;

        public NominalsConverter(QualityUpdater AQualityUpdater, ILoggerNX ALogger) : base(ALogger)
        {
            _Quality = AQualityUpdater;
        }

        internal override bool DoConvert(IXMLDOMDocument AProDatastore, IXMLDOMDocument3 ANXDatastore)
        {
            // Null-conditional access sends a null document to the same not-found report as a
            // missing node.
            var lOldNominals = AProDatastore?.GetNode("/*/nominals");
            var lNewNominals = ANXDatastore?.GetNode("/*/nominals");

            if ((lOldNominals == null) || (lNewNominals == null))
            {
                return Report("'nominals'-Knoten nicht gefunden!", LoggerPriority.Error);
            }

            // A missing type attribute counts as "gear", and the raw string is copied to the new
            // nominals unchanged.
            var lModelType = lOldNominals.GetAttributeValue("type", "gear");

            lNewNominals.SetAttributeValue("type", lModelType);
            _Type = lModelType.ConvertToModelType(ModelType.None);

            // For linear splines the raw string is replaced by the text ConvertToString gives for
            // the enum value, while the raw string survives in _RotorType and later in
            // linear_model.
            if (_Type == ModelType.LinearSpline)
            {
                lNewNominals.SetAttributeValue("type", _Type.ConvertToString());
            }

            if ((_Type == ModelType.Rack) || (_Type == ModelType.LinearSpline))
            {
                _RotorType = lModelType;
            }

            // Order matters: UpdateTeethCounting selects the basics/data elements that
            // UpdateBasicData created. A false result from any step skips the rest, leaving the
            // new document partly filled.
            return UpdateBasicData(lOldNominals, lNewNominals) &&
            UpdateTeethCounting(AProDatastore, lNewNominals) &&
            UpdateShapes(lOldNominals, lNewNominals) &&
            UpdateQualityStandards(AProDatastore, lNewNominals);
        }

        private bool UpdateBasicData(IXMLDOMNode AOldNominals, IXMLDOMNode ANewNominals)
        {
            // Only a null result is reported; an empty node list passes and leaves an empty basics
            // element.
            var lOldBasicData = AOldNominals.GetNodes("basic_data");

            if (lOldBasicData == null)
            {
                return Report("'basic_data'-Knoten nicht gefunden!", LoggerPriority.Error);
            }

            // One basics element is created per call, even when no old data qualifies.
            var lNewBasics = ANewNominals.AddElement("basics");

            foreach (var lOldData in lOldBasicData)
            {
                // Old data elements with neither text nor attributes are skipped entirely, so they
                // produce no data element and later get no counting element.
                if ((!string.IsNullOrEmpty(lOldData.GetValue2()))
                || (lOldData.attributes.length > 0))
                {
                    var lNewData = lNewBasics.AddElement("data");
                    // Whether direction is present decides later whether UpdateTeethCounting adds
                    // a counting element: only data without it gets one.
                    lNewData.TransferValue(lOldData, "@direction");

                    // The model attribute sits on the nominals node, so every data element reads
                    // the same value. Only the Worm branch normalises it, so in other branches the
                    // "ZI" checks below match only an exact "ZI".
                    var lModel = AOldNominals.GetAttributeValue("model", "");
                    var lInfo = "";

                    switch (_Type)
                    {
                        case ModelType.Worm:

                            // A worm without a model aborts the whole conversion mid-loop, after
                            // the basics element and this data element were already added.
                            if (string.IsNullOrWhiteSpace(lModel))
                            {
                                return Report("Worm type not found!", LoggerPriority.Error);
                            }

                            // A one-character model gets a "z" prefix before uppercasing: "i"
                            // becomes "zi" and then "ZI", which enables the ZI-specific mappings
                            // below.
                            if ( lModel.Length == 1)
                            {
                                lModel = "z" + lModel;
                            }

                            lModel = lModel.ToUpper();
                            lNewData.SetValue("worm_model", lModel);
                        break;
                        case ModelType.Rack:
                            // Rack info is lowercased and trimmed, then kept only if it is exactly
                            // "female" or "male"; " Male " becomes "male" and "inner" becomes
                            // empty. The result is later set as the shape attribute of
                            // design_type.
                            lInfo = AOldNominals.GetAttributeValue("info", "");
                            lInfo = lInfo.ToLower().Trim();
                            if ((lInfo != "female") && 
                                (lInfo != "male")) { lInfo = ""; };
                            break;
                        case ModelType.LinearSpline:
                            // For linear splines the type attribute itself (default
                            // "serrated_spline") serves both as linear_model and as the later
                            // design_type shape.
                            lInfo = AOldNominals.GetAttributeValue("type", "serrated_spline" );
                            lInfo = lInfo.ToLower().Trim();
                            lNewData.SetValue("linear_model", lInfo);
                            break;
                        default:
                            // Other types write gear_model only when the attribute is non-empty,
                            // copying the value as given.
                            if ( lModel.Length > 0)
                            {
                                lNewData.SetValue("gear_model", lModel);
                            }
                            break;
                    }
                    
                    
                    // Each qualifying child is mapped by name. TransferValue is mostly given the
                    // parent data node and the child name as a relative path, with an optional new
                    // name in the new data element.
                    var lOldDataItems = lOldData.GetNodes("*");
                    foreach (var lOldDataItem in lOldDataItems)
                    {
                        if ((!string.IsNullOrEmpty(lOldDataItem.GetValue2()))
                        || (lOldDataItem.attributes.length > 0))
                        {
                            var lNodeName = lOldDataItem.GetNodeName();

                            switch (lNodeName)
                            {
                                // These names are dropped here: orientation is read by
                                // UpdateTeethCounting and shape by UpdateShapes, and this
                                // converter writes none of the others.
                                case "fit":
                                case "unit":
                                case "PostProcess":
                                case "orientation":
                                case "ProductionProcess":
                                case "processing":
                                case "dB_DIN5480":
                                case "postprocessing":
                                case "tolerance_diameter":
                                case "shape":
                                    break;
                                case "a0":
                                    lNewData.TransferValue(lOldData, lNodeName, "tool_distance");
                                    break;
                                case "addendum_modification":
                                    lNewData.TransferValue(lOldData, lNodeName);
                                    // The tooththickness_on_pitchdiameter attribute of
                                    // addendum_modification becomes a separate transverse
                                    // tooththickness element.
                                    lNewData.TransferValue(lOldData, lNodeName + "/@tooththickness_on_pitchdiameter", "tooththickness[@direction='transverse']");
                                    break;
                                case "alpha0":
                                    // For ZI models alpha0 is written as a pressure angle;
                                    // otherwise it is written as a tool angle.
                                    if (lModel == "ZI")
                                    {
                                        lNewData.TransferValue(lOldData, lNodeName, "pressure_angle");
                                        break;
                                    }
                                    lNewData.TransferValue(lOldData, lNodeName, "tool_angle");
                                    break;
                                case "da1":
                                    lNewData.TransferValue(lOldData, lNodeName, "tip_diameter", lNewData.GetValue("tip_diameter"));
                                    break;
                                case "df1":
                                    lNewData.TransferValue(lOldData, lNodeName, "root_diameter", lNewData.GetValue("root_diameter"));
                                    break;
                                case "diameter":
                                    // Unlike the other cases, this copies from the child node
                                    // itself, so each diameter element gets its own new element
                                    // with its text and name attribute.
                                    var ld = lNewData.AddElement(lNodeName);
                                    ld.TransferValue(lOldDataItem, ".");
                                    ld.TransferValue(lOldDataItem, "@name");
                                    break;
                                case "dm0":
                                    // dm0 and sm0 become attributes of a tool element rather than
                                    // elements of their own.
                                    lNewData.TransferValue(lOldData, lNodeName, "tool/@reference_diameter");
                                    break;
                                case "dm1":
                                    lNewData.TransferValue(lOldData, lNodeName, "reference_diameter", lNewData.GetValue("reference_diameter"));
                                    break;
                                case "geartype":
                                case "type":
                                    // Both geartype and type become design_type, and a non-empty
                                    // rack or spline info from the switch above is added as its
                                    // shape attribute.
                                    var ln = lNewData.TransferValue(lOldData, lNodeName, "design_type", lNewData.GetValue("design_type"));
                                    if (!lInfo.IsNullOrEmpty())
                                    {
                                        ln.SetAttributeValue("shape", lInfo);
                                    }
                                    break;
                                case "helix_angle":
                                    // A missing direction means straight, and spur is an alias for
                                    // it.
                                    var ldir = lOldDataItem.GetAttributeValue("direction", "straight");

                                    if (ldir == "spur") { ldir = "straight"; };

                                    // Only models whose type converted to None take the zero-helix
                                    // path.
                                    var llnoHelix = (_Type == ModelType.None);

                                    if (llnoHelix)
                                    {
                                        // For None models a zero value forces straight whatever
                                        // direction was given, and the next block then writes the
                                        // number 0. For example, value 0 with direction left gives
                                        // helix_angle 0, straight.
                                        if (lOldDataItem.GetValue(".", 0.0) == 0.0) { ldir = "straight"; };
                                    }

                                    if (llnoHelix && (ldir == "straight"))
                                    {
                                        lNewData.SetValue(lNodeName, 0).SetAttributeValue("direction", ldir);
                                        break;
                                    }

                                    // Other cases keep the value as text. A blank value becomes
                                    // "0" for None models and null otherwise.
                                    var lValue = lOldDataItem.GetValue2();
                                    if (string.IsNullOrWhiteSpace(lValue))
                                    {
                                        lValue = llnoHelix ? "0" : null;
                                    }
                                    else if (Utilities.TryParseDouble(lValue, double.NaN) < 0)
                                    {
                                        // A negative number is made positive by removing its minus
                                        // signs, and the direction is passed through Swap; "-12"
                                        // with right becomes "12" with the swapped direction.
                                        // Unparsable text gives NaN, which is not below zero, so
                                        // it is copied unchanged.
                                        ldir = ldir.TryConvertToHelixDirection(THelixDirection.Straight).Swap().ConvertToString();
                                        lValue = lValue.Replace("-", "");
                                    }

                                    lNewData.SetValue(lNodeName, lValue).SetAttributeValue("direction", ldir);
                                    break;
                                case "length":
                                case "worm_length":
                                    // Both length names map to face_width.
                                    lNewData.TransferValue(lOldData, lNodeName, "face_width", lNewData.GetValue("face_width"));
                                    break;
                                case "sm0":
                                    lNewData.TransferValue(lOldData, lNodeName, "tool/@width_on_reference_diameter");
                                    break;
                                case "sm1":
                                case "tooth_thickness":
                                    // Parallel rack or spline types store tooth thickness as
                                    // key_width. Otherwise only ZI or worm models keep it, as
                                    // normal tooththickness, and all other models drop it.
                                    if ((_RotorType != null) && _RotorType.Contains("parallel"))
                                    {
                                        lNewData.TransferValue(lOldData, lNodeName, "key_width");
                                    }
                                    else
                                    if ((lModel == "ZI") || (_Type == ModelType.Worm))
                                    {
                                        lNewData.TransferValue(lOldData, lNodeName, "tooththickness[@direction='normal']");
                                    }
                                    break;
                                case "tooththickness_on_pitchdiameter":
                                    // Axial tooththickness exists only for non-ZI worms; every
                                    // other model drops this value.
                                    if ((_Type == ModelType.Worm) && (lModel != "ZI"))
                                    {
                                        lNewData.TransferValue(lOldData, lNodeName, "tooththickness[@direction='axial']");
                                    }
                                    break;
                                case "relative_tooth_thickness":
                                    lNewData.TransferValue(lOldData, lNodeName, "relative_tooththickness");
                                    break;

                                default:
                                    // Unlisted names are copied under their own name.
                                    lNewData.TransferValue(lOldData, lNodeName);
                                    break;
                            }
                        }
                    }
                }
            }

            // Returns true even if no data element qualified; the only failure inside the loop is
            // a worm without a model.
            return true;
        }

        private bool UpdateTeethCounting(IXMLDOMNode AProDatastore, IXMLDOMNode ANewNominals)
        {
            // Counting options come from the evaluation section of the old document, not from
            // nominals, and orientation is the value UpdateBasicData skipped.
            var lOldTeethCounting = AProDatastore?.GetNode("/*/evaluation/teeth_counting");
            var lOrientation = AProDatastore?.GetValue("/*/nominals/basic_data/orientation", "");

            var lDirection = "";
            var lElement = "";
            var lIndexing = "";
            var lMissing = false;

            if (lOldTeethCounting != null)
            {
                // Options are matched by their name attribute, and unknown names are ignored. When
                // several options set the same value the last one wins: clockwise followed by
                // anticlockwise gives counterclockwise.
                foreach (var lOldOption in lOldTeethCounting.GetNodes("option"))
                {
                    switch (lOldOption.GetAttributeValue("name", ""))
                    {
                        case "anticlockwise":
                        case "counterclockwise":
                            lDirection = "counterclockwise";
                            break;
                        case "clockwise":
                            lDirection = "clockwise";
                            break;
                        case "teeth":
                            lElement = "teeth";
                            break;
                        case "gaps":
                            lElement = "gaps";
                            break;
                        case "VDI":
                            lIndexing = "VDI";
                             break;
                        case "CZ":
                            lIndexing = "CZ";
                            break;
                        case "ignore missing indices":
                            lMissing = true;
                            break;
                        default:
                            break;
                    }
                }
            }

            // Direction and element default to counterclockwise and teeth, so a counting element
            // is written even when teeth_counting is missing. Indexing, missing_indices and
            // orientation are written only when set.
            if (string.IsNullOrWhiteSpace(lDirection)) lDirection = "counterclockwise";
            if (string.IsNullOrWhiteSpace(lElement)) lElement = "teeth";

            // Only data elements without a direction attribute get a counting element.
            foreach (var lNewData in ANewNominals.GetNodes("basics/data[not(@direction)]"))
            {
                var lNewCounting = lNewData.AddElement("counting");
                lNewCounting.SetAttributeValue("direction", lDirection);
                lNewCounting.SetAttributeValue("type", lElement);
                if (!string.IsNullOrWhiteSpace(lIndexing))
                {
                    lNewCounting.SetAttributeValue("indexing", lIndexing);
                }
                if (lMissing)
                {
                    lNewCounting.SetAttributeValue("missing_indices", "ignore");
                }
                if (!string.IsNullOrWhiteSpace(lOrientation))
                {
                    // Spaces become underscores, so "top view" is written as "top_view".
                    lNewCounting.SetAttributeValue("orientation", lOrientation.Replace(' ', '_'));
                }
            }

            // A missing teeth_counting node is reported as a warning only after the defaults have
            // been written; the step's result is then whatever Report returns.
            return (lOldTeethCounting != null) || Report("'teeth_counting'-Knoten nicht gefunden!", LoggerPriority.Warn);
        }

        private bool UpdateShapes(IXMLDOMNode AOldNominals, IXMLDOMNode ANewNominals)
        {
            // Shapes are read from every basic_data and written directly under the new nominals,
            // not under basics.
            var lOldShapes = AOldNominals.GetNodes("basic_data/shape");

            foreach (var lOldShape in lOldShapes)
            {
                var lNewShape = ANewNominals.AddElement("shape");
                // The old tolerance_type attribute is transferred under the name
                // tolerance_direction.
                lNewShape.TransferValue(lOldShape, "@tolerance_type", "@tolerance_direction");

                var lOldOutlines = lOldShape.GetNodes("outline");

                foreach (var lOldOutline in lOldOutlines)
                {
                    var lNewOutline = lNewShape.AddElement("outline");

                    // Points without a no attribute are skipped. Only the seven attributes listed
                    // below are copied; any others are dropped.
                    var lOldPoints = lOldOutline.GetNodes("point[@no]");

                    foreach (var lOldPoint in lOldPoints)
                    {
                        var lNewPoint = lNewOutline.AddElement("point");
                        lNewPoint.TransferValue(lOldPoint, "@no");
                        lNewPoint.TransferValue(lOldPoint, "@x");
                        lNewPoint.TransferValue(lOldPoint, "@y");
                        lNewPoint.TransferValue(lOldPoint, "@utol");
                        lNewPoint.TransferValue(lOldPoint, "@otol");
                        lNewPoint.TransferValue(lOldPoint, "@status");
                        lNewPoint.TransferValue(lOldPoint, "@mark");
                    }
                }
            }

            // Always succeeds, including when there are no shapes.
            return true;
        }

        private bool UpdateQualityStandards(IXMLDOMNode AProDatastore, IXMLDOMNode ANewNominals)
        {
            // The tolerances node is taken from the root of the old document.
            var lOldTolerance = AProDatastore?.GetNode("/*/tolerances");
            
            if (lOldTolerance == null)
            { 
                return Report("'tolerances'-Knoten nicht gefunden!", LoggerPriority.Error);
            }
            
            // Collection must succeed before anything is written; a failure stops the step without
            // adding a quality node.
            if (!_Quality.CollectQualityStandards(lOldTolerance))
            { 
                return Report("Toleranzknoten nicht gefunden!", LoggerPriority.Error);
            }

            // Its result is not checked, so the step succeeds once collection has succeeded.
            _Quality.CreateQualityStandardsNode(ANewNominals);

            return true;
        }
    }
}
