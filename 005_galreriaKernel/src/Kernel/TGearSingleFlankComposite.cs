/*
 * Builds a single flank composite from a gear's individual profile and lead scans. Each scan's
 * point deviations are mapped onto the rotation angle and merged into one sorted list, from which
 * the total and tooth-to-tooth composite features and an order spectrum of the waviness are
 * derived. DoInit_ReadEvaluationInfo reads the evaluation radius and the angle step.
 * DoAdditionalEvaluations then filters the sources, builds CompositeDeviations and the per-source
 * lists, decides Valid, computes MeshingFactor, and calls the feature, waviness and source-info
 * steps. SimulatedCountingIndex, ResultIDs and OriginalPointDeviations are indexed like
 * _SourceObjects, and the ICompositeDeviations members read the results back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.KernelInterfaces;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    public class TGearSingleFlankComposite : TGearFlankEvaluation, ICompositeDeviations, IReadMeasuringPointsNX
    {
        #region fields

        /// <summary>
        /// Source scans; DoAdditionalEvaluations narrows this list to lead and profile objects, and
        /// the per-source arrays allocated afterwards use the same indices, so it must not be
        /// reordered once they exist.
        /// </summary>
        private List<TGearSurfacePointobject> _SourceObjects;

        /// <summary>
        /// deviations of all source flanks over the rotation angle
        /// </summary>
        public List<TCompositeDeviation> CompositeDeviations { get; private set; }

        /// <summary>
        /// Null until DoCalculate_Waviness runs, then holds the scans rebuilt with the waviness
        /// elimination options; each waviness task replaces it, so the last task's list is the one
        /// read back.
        /// </summary>
        public List<TCompositeDeviation> WavinessDeviations { get; private set; }

        /// <summary>
        /// deviations of each source flank, as they were added
        /// </summary>
        private List<TObjectPointDeviation>[] OriginalPointDeviations;

        /// <summary>
        /// zero based tooth index of each source flank
        /// </summary>
        private int[] SimulatedCountingIndex;

        /// <summary>
        /// Return code of WavinessMath.AddPointDeviations per source, where a negative value was
        /// logged as invalid measuring data; the waviness pass overwrites the entries of sources
        /// with a positive CountingNo.
        /// </summary>
        private int[] ResultIDs;

        /// <summary>
        /// true if the source flanks cover the whole rotation without gaps
        /// </summary>
        public bool Valid { get; private set; }

        /// <summary>
        /// Set when any added scan has a non-zero third coefficient in its quadratic regression;
        /// written out as a crowning marker.
        /// </summary>
        public bool HasCrowning { get; private set; }

        /// <summary>
        /// Common starting angle for all scans: the mean ReferenceHeight of the counted sources,
        /// converted by WavinessMath.StartingAngle and normalized.
        /// </summary>
        public double ReferenceAngle { get; private set; }

        /// <summary>
        /// Radius at which composite deviations are taken; Nominals.R0 unless the "diameter" option
        /// gives another value.
        /// </summary>
        public double ReferenceRadius { get; private set; }

        /// <summary>
        /// Angular step that bounds gap marking and enveloping. It starts from the waviness order
        /// or tooth count and is later raised to five times the largest scan step if that is
        /// larger.
        /// </summary>
        public double MaxAngleStep { get; private set; }

        /// <summary>
        /// mean of the composite deviations, taken off them
        /// </summary>
        public double Mean { get; private set; }

        /// <summary>
        /// Largest per-tooth covered roll length expressed in pitches, from
        /// CalculateCompositeInformation; waviness is only calculated when it exceeds 1, and it is
        /// negative infinity when no tooth contributed.
        /// </summary>
        public double MeshingFactor { get; private set; }

        #endregion

        #region ctor

        /// <summary>
        /// Keeps the sources as a list so later steps can index them; ReferenceRadius starts at the
        /// nominal R0 until options are read.
        /// </summary>
        public TGearSingleFlankComposite(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager,
            TGearNominals ANominals, IEnumerable<TGearSurfacePointobject> ASourceObjects, string AName = "single_flank_composite")
            : base(AWorkpiece, AObjectManager, ANominals, AName)
        {
            _SourceObjects = ASourceObjects.ToList();
            ReferenceRadius = Nominals.R0;
        }
        #endregion

        #region IReadMeasuringPointsNX

        /// <summary>
        /// Number of source objects; after DoAdditionalEvaluations this is the filtered count of
        /// lead and profile scans only.
        /// </summary>
        int IReadMeasuringPointsNX.Count => _SourceObjects.ToArray().Length;

        #endregion IReadMeasuringPointsNX

        #region Evaluate

        /// <summary>
        /// Reads the evaluation radius and derives MaxAngleStep; it returns early with the base
        /// result if the base reading fails, leaving both at their constructor or default values.
        /// </summary>
        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            var HRes = base.DoInit_ReadEvaluationInfo();
            if (HRes.IsNotOK())
                return HRes;

            // A non-empty, parseable "diameter" option replaces the reference radius with half
            // that diameter, e.g. 80 gives 40; a NaN parse result keeps R0.
            var options = DOMDocumentExtension.GetNode(EvaluationNode, "options");
            var strvalue = DOMDatastore.GetOption(options, "diameter");
            if (!string.IsNullOrEmpty(strvalue))
            {
                double diameter = FlankNominals.GetDiameterFromString(strvalue);
                if (!CommonMath.IsNaN(diameter))
                    ReferenceRadius = diameter * 0.5; //change to evaluation radius
            }

            //get maximum orders for calcuation of scanning density  
            int maximum_order = -1;
            // Only the first enabled waviness task contributes its maximal_order, and -1 is used
            // when there is none or it lacks the option.
            IEnumerable<IXMLDOMNode> needSfcFeatures = DOMDocumentExtension.WhereIsEnabled(EvaluationNode.GetNodes("tasks/task[@type='calculate waviness']"));
            if (needSfcFeatures.Count() > 0)
                maximum_order = DOMDatastore.GetOption(needSfcFeatures.First(), "maximal_order", -1);

            //adjust maximum dense for  single_flank_composite in calls of WavinessMath.AddPointDeviations()
            if (maximum_order > 4 * Nominals.Zz)
            {
                // The step is a quarter turn divided by the larger of maximal_order and four times
                // the tooth count. With 20 teeth (80) and maximal_order 100 it is PI/200 ≈ 0.0157
                // rad; with maximal_order -1 it is PI/160 ≈ 0.0196 rad.
                MaxAngleStep = Math.PI / 2 / maximum_order;
            }
            else 
            {
                MaxAngleStep = Math.PI / 2 / (4* Nominals.Zz);
            }
            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// No work at the basic stage; the composite is built entirely in DoAdditionalEvaluations.
        /// </summary>
        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Writes the summary of the sources into the results node; it reads
        /// SimulatedCountingIndex, HasCrowning, Valid and CompositeDeviations, so it must run after
        /// DoAdditionalEvaluations has filled them.
        /// </summary>
        protected void DoStoreSourceInfo(TInterval referenceRange)
        {
            var sourceObjectsNode = ResultsNode.GetNodeExt("source_objects", true, true);

            bool isMainFlank = true;
            // The task with this node's tid is looked up in the data store to read the path of its
            // "source" option.
            int tid = ResultsNode.GetAttributeValue("tid", -1);
            string sourceKind = DOMDatastore.GetParameter(DOMDatastore.GetOptionNode(
                Parent.DataStore.GetNode($"gear_data_interface_format/evaluation/gear/tasks/task[@tid='{tid}']"), "source"),"path","");

            // Starts from the first source's link; First() throws if there are no sources.
            string link =((TCommonRootObject)_SourceObjects.First()).ResultsNode.GetAttributeValue("link","");
            // A link is only kept when the source path mentions "link"; otherwise it is cleared
            // before the loop.
            if (!sourceKind.Contains("link"))
                link = ""; //inconsistent   
                         
            // Each source gets an entry with its ID and zero-based tooth index; the loop also
            // checks whether all sources agree on "specific" and "link".
            for (int i = 0; i < _SourceObjects.Count(); i++)
            {
                var node = ((TCommonRootObject)_SourceObjects[i]).ResultsNode;
                sourceObjectsNode.AddElement("source_object").
                    SetAttributeValue("id", ((TCommonRootObject)_SourceObjects[i]).ID.ToString()).
                    SetAttributeValue("countingIndex", SimulatedCountingIndex[i].ToString());

                // A single source that is not marked "main" is enough to withhold the "main"
                // marker from the whole composite.
                if (node.GetAttributeValue("specific", "") != "main")
                {
                    isMainFlank = false;
                }
                // Any source with a different link clears it, so the written link is either common
                // to all sources or empty.
                if (node.GetAttributeValue("link", "") != link)
                {
                    link = ""; //link inconsistent
                }
            }
            sourceObjectsNode.SetAttributeValue("link", link);

            if (isMainFlank)
            {
                sourceObjectsNode.SetAttributeValue("specific", "main");
            }

            // The reference range comes from the waviness calculation and stays NaN when no
            // waviness task produced one.
            if (!referenceRange.IsNaN)
            {
                sourceObjectsNode.AddElement("reference_range").
                    SetAttributeValue("minimum", referenceRange.Start, false).SetAttributeValue("maximum", referenceRange.End, false);
            }

            if (HasCrowning)
            {
                sourceObjectsNode.AddElement("crowning").SetAttributeValue("calculated", "yes");
            }

            //sfc-marker result deviation data
            int sfcCount = CompositeDeviations.Count;
            // The point count is only reported for a valid, gap-free composite.
            if (Valid)
            {
                ResultsNode.AddElement("single_flank_deviations_in_contact").SetAttributeValue("pointscount", sfcCount);
            }
        }

        /// <summary>
        /// Main evaluation. Sources are filtered, placed on a common starting angle and merged into
        /// the sorted CompositeDeviations. Gaps decide Valid, the mean is removed, and the meshing
        /// factor is computed; then the enabled feature and waviness tasks run and the source
        /// summary is written.
        /// </summary>
        protected override WorkpieceResult DoAdditionalEvaluations()
        {
            // Drops null entries and any source whose results node is neither "lead" nor
            // "profile"; all per-source arrays below are sized to this filtered list.
            _SourceObjects = _SourceObjects.Where(item => item != null && (item.ResultsNode.nodeName == "lead" || item.ResultsNode.nodeName == "profile")).ToList();

            // Capacity assumes about 500 points per scan; the list grows beyond that if needed.
            CompositeDeviations = new List<TCompositeDeviation>(_SourceObjects.Count * 500);

            // Needs at least one source with a positive CountingNo, otherwise First() throws
            // InvalidOperationException; that source's roll angle is used for all.
            double referenceRollAngle = _SourceObjects.Where(item => item.CountingNo > 0).First().ReferenceRollAngle;
            // Averages ReferenceHeight over the counted sources, e.g. 0.10 and 0.14 give 0.12,
            // before converting it to the starting angle.
            ReferenceAngle = _SourceObjects.Where(item => item.CountingNo > 0)
                .Select(item => item.ReferenceHeight).Sum() / _SourceObjects.Count(item => item.CountingNo > 0);
            ReferenceAngle = WavinessMath.StartingAngle(Nominals, FlankDirection, ReferenceAngle, referenceRollAngle);
            ReferenceAngle = CommonMath.NormalizeAngle(ReferenceAngle, false);

            double maxAngleStep = 0;

            HasCrowning = false;

            SimulatedCountingIndex = new int[_SourceObjects.Count];
            ResultIDs = new int[_SourceObjects.Count];
            OriginalPointDeviations = new List<TObjectPointDeviation>[_SourceObjects.Count];

            //read only once
            string mka_data_name = ((TCommonRootObject)_SourceObjects[0]).ResultsNode.GetAttributeValue("mka_data", "");

            //the single flank data are imported and measured , concatenate the pitch data 
            for (int i = 0; i < _SourceObjects.Count(); i++)
            {
                // CountingNo is one-based; a CountingNo of 0 or less gives a negative index and
                // keeps that source out of the composite.
                SimulatedCountingIndex[i] = _SourceObjects[i] .CountingNo - 1;

                // Mixing sources with different mka_data names logs an error, but the evaluation
                // continues.
                if (((TCommonRootObject)_SourceObjects[i]).ResultsNode.GetAttributeValue("mka_data", "") != mka_data_name)
                { 
                   DOMDatastore.SetErrorInfo(ResultsNode, this, $"SingleFlankComposite with ID:{base.ID}" +
                   " - combining imported and measured Deviations", "{81F30E25-7D41-49B2-93FC-57B793723096}");
                }
            }

            //analyze scans
            Valid = true;
            // Valid requires every tooth index from 0 to RoundUp(Zz)-1 to appear; with 20 teeth,
            // sources for indices 0 to 19 must all be present.
            for (int i = 0; i < CommonMath.RoundUp(Nominals.Zz); i++)
            {
                if (!SimulatedCountingIndex.Contains(i))
                {
                    Valid = false;
                    break;
                }
            }

            var evalSteps = new EvaluationSteps();
            double maxPositionGap = 0;

            for (int i = 0; i < _SourceObjects.Count(); i++)
            {
                // Each source is evaluated at the basic stage first, so its points and regression
                // values are available below.
                _SourceObjects[i].DoEvaluation(EvaluationStage.Basic, out evalSteps);

                if (SimulatedCountingIndex[i] >= 0)//source flanks with variation 
                {
                    OriginalPointDeviations[i] = new List<TObjectPointDeviation>(_SourceObjects[i].Points.Count);
                    // Appends this scan's points to CompositeDeviations and its own list in
                    // OriginalPointDeviations, using the evaluation radius and no waviness
                    // elimination; it also reports the largest angular step within the scan.
                    int result = WavinessMath.AddPointDeviations(CompositeDeviations, OriginalPointDeviations[i],_SourceObjects[i], Nominals,
                        new TWavinessEliminationOptions(false), ReferenceAngle, ReferenceRadius, out double scanMaxAngleStep);
                    ResultIDs[i] = result;

                    // A negative result is logged as invalid measuring data, but the remaining
                    // scans are still added.
                    if (result < 0)
                    {
                        DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "invalid measuring data", "{5B0CEAC6-6646-449D-992F-3ACD6EE80E67}", WorkpieceResult.EvaluationError);
                    }

                    if (scanMaxAngleStep > maxAngleStep)
                        maxAngleStep = scanMaxAngleStep;

                    // is crowning parameter available, otherwise result is not usable 
                    TVector3D crowning = _SourceObjects[i].ActualQuadraticRegression;
                    // A non-zero third regression coefficient marks the composite as carrying
                    // crowning.
                    if (crowning[2] != 0)
                        HasCrowning = true;
                }
            }

            CompositeDeviations.SortDeviations();
            // After sorting, the largest distance between neighbouring positions is found; a gap
            // wider than one pitch means the rotation is not fully covered.
            for (int i = 1; i < CompositeDeviations.Count; i++)
            {
                maxPositionGap = Math.Max(maxPositionGap, CompositeDeviations[i].Position - CompositeDeviations[i - 1].Position);
            }

            //source SFC has gaps and yet the user has not allowed gaps in SFC
            if (!Valid || maxPositionGap > Nominals.Pitch)
            {
                //has test feature flank features that cannot be calculated
                if (Valid && DOMDocumentExtension.WhereIsEnabled(EvaluationNode.GetNodes("tasks/task[@type='calculate single_flank_composite_test']")).Count() > 0)
                {
                    // An error is stored only when every tooth is present, the points still leave
                    // a gap wider than one pitch, and composite test features are requested. All
                    // other gap cases just record that the composite is limited to waviness.
                    DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "Single flank composite with gaps not suitable for feature calculation", "{5B0CEAC6-6646-449D-992F-3ACD6EE80E67}", WorkpieceResult.EvaluationError);
                }
                else
                {
                    ResultsNode.SetAttributeValue("info", "Single flank composite with gaps only for waviness calculation");
                    Workpiece?.Logger?.Warn($"Single flank composite ID: {base.ID} with gaps only for waviness calculation");
                }
                // Any gap, whether from a missing tooth or from the points, makes the composite
                // invalid for the rest of the evaluation.
                Valid = false;
            }

            // The step is five times the largest scan step or the configured step, whichever is
            // larger. A scan step of 0.002 gives 0.01, so a configured PI/160 ≈ 0.0196 would be
            // kept.
            MaxAngleStep = Math.Max(5 * maxAngleStep,MaxAngleStep);
            CompositeDeviations.Enveloping(MaxAngleStep);
            // Gaps wider than 1.5 steps are marked and the returned mean becomes Mean; a NaN mean
            // stops the evaluation with an error.
            Mean = CompositeDeviations.MarkGapsFillWeights(1.5 * MaxAngleStep, TInterval.NaN, false, false);

            if (CommonMath.IsNaN(Mean))
                return WorkpieceResult.EvaluationError;

            //move deviation to mean value
            for (int i = 0; i < _SourceObjects.Count(); i++)
            {
                // The per-source point lists are shifted by the same Mean so they stay comparable
                // with the composite; sources left out of the composite have null lists and are
                // skipped.
                if (OriginalPointDeviations[i] != null)
                    foreach (TObjectPointDeviation point in OriginalPointDeviations[i])
                    { point.Deviation -= Mean; }
            }

            maxPositionGap = 0;
            for (int i = 1; i < CompositeDeviations.Count; i++)
            {
                if (CompositeDeviations[i].Status.TestOneFlag(StatusMask.Inside) &&
                    CompositeDeviations[i - 1].Status.TestOneFlag(StatusMask.Inside))
                {
                    maxPositionGap = Math.Max(maxPositionGap, CompositeDeviations[i].Position - CompositeDeviations[i - 1].Position);
                }
            }
            if (CompositeDeviations.Last().Status.TestOneFlag(StatusMask.Inside) &&
                   CompositeDeviations.First().Status.TestOneFlag(StatusMask.Inside))
            {
                maxPositionGap = Math.Max(maxPositionGap, CommonMath.NormalizeAngle(CompositeDeviations.Last().Position - CompositeDeviations.First().Position, true));
            }

            //sfc-marker characteristic value
            MeshingFactor = CalculateCompositeInformation();

            // Counts distinct teeth actually covered; for an incomplete composite this number is
            // written instead of "full".
            int sfccount = SimulatedCountingIndex.Where(item => item >= 0).Distinct().Count();
            if (Valid)
            {
                ResultsNode.SetAttributeValue("sfc_flanks", "full");
            }
            else
            {
                ResultsNode.SetAttributeValue("sfc_flanks", sfccount.ToString());
            }

            //calculate features
            CoGearNX gear = Workpiece as CoGearNX;
            if (gear != null)
            {
                if (gear.MKAData.Complete)
                {
                    // Keeps only the file name after the last slash or backslash, e.g.
                    // "data/gear.mka" becomes "gear.mka".
                    int namepos = gear.MKAData.Filename.LastIndexOfAny(new char[] { '/', '\\' }) + 1;
                    ResultsNode.SetAttributeValue("mka_data", gear.MKAData.Filename.Substring(namepos));
                }
            }

            TInterval referenceRange = new TInterval();
            IEnumerable<IXMLDOMNode> needSfcFeatures = DOMDocumentExtension.WhereIsEnabled(EvaluationNode.GetNodes("tasks/task[@type='calculate single_flank_composite_test']"));
            // Composite test features are only computed when such a task is enabled and the
            // composite is valid; without the task an info marker is set.
            if (needSfcFeatures.Count() == 0)
            {
                ResultsNode.SetAttributeValue("info", "no_sfc_features");
            }
            else
            {
                if (Valid)
                {
                    foreach (IXMLDOMNode task in needSfcFeatures)
                    {
                        DoCalculate_SingleFlankCompositeTest(task);
                    }
                }
            }

            // Waviness is only calculated when the covered roll length exceeds one pitch; a factor
            // of 0.9, or negative infinity, skips it.
            if (MeshingFactor > 1)
            {
                IEnumerable<IXMLDOMNode> hasSfcWaviness = DOMDocumentExtension.WhereIsEnabled(EvaluationNode.GetNodes("tasks/task[@type='calculate waviness']"));
                foreach (IXMLDOMNode task in hasSfcWaviness)
                {
                    TInterval localReferenceRange;
                    DoCalculate_Waviness(task, out localReferenceRange);
                    if (!localReferenceRange.IsNaN)
                    {
                        // With several waviness tasks, the last one that yields a non-NaN range
                        // supplies the reference range.
                        referenceRange = localReferenceRange;
                    }
                }
            }

            // Runs last so it sees the final counting indices, crowning flag and reference range.
            DoStoreSourceInfo(referenceRange);

            // The source's mka_data name, when present, overwrites the file name taken from the
            // gear.
            if (!String.IsNullOrEmpty(mka_data_name))
                ResultsNode.SetAttributeValue("mka_data", mka_data_name);

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Computes the single flank composite test features from CompositeDeviations: total range,
        /// short-term ranges, and the per-pitch tooth-to-tooth values with their point indices.
        /// </summary>
        private WorkpieceResult DoCalculate_SingleFlankCompositeTest(IXMLDOMNode ATaskNode)
        {
            //has measured deviations ?
            if (CompositeDeviations.Count < 2)
            {
                // Fewer than two composite points gives an evaluation error before any result node
                // is created.
                return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece.Logger, "invalid measuring data", "(7D8A3932-2DE2-4C78-B104-1AB96CBE881C)", WorkpieceResult.EvaluationError);
            }

            //create result nodes
            IXMLDOMNode fifianode = DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Fi"));
            IXMLDOMNode fiinode = DOMDatastore.GetFeatureNode(ATaskNode, "fi");
            IXMLDOMNode fianode = DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, fiinode);
            IXMLDOMNode fiimnodes = fianode.AddElement("values");
            IXMLDOMNode fisinode = DOMDatastore.GetFeatureNode(ATaskNode, "fis");
            IXMLDOMNode fismnodes = DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, fisinode);
            IXMLDOMNode fimnodes = fismnodes.AddElement("values");
            IXMLDOMNode flfmnode = DOMDatastore.GetFeatureNode(ATaskNode, "fl");
            IXMLDOMNode flmnodes = DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, flfmnode);
            IXMLDOMNode fkfmnode = DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "fk"));

            if (fifianode == null && fianode == null && fismnodes == null && flmnodes == null && fkfmnode == null)
                return WorkpieceResult.NoError;

            bool filter = false;
            //default closed interval in th order of 10% rollangle
            double wtl = CommonMath.RoundUp(0.1 * Nominals.Zz) * Nominals.Pitch;

            //options are defined in old fashion  - terms have been merged since version 5.1
            IXMLDOMNode filternode = DOMDatastore.GetOptionNode(ATaskNode, "short-term_filter");
            if (filternode != null)
            {
                // Only the parameter type "gauss" switches filtering on.
                filter = DOMDatastore.GetParameter(filternode, "type", "") == "gauss";

                int wtl_param = DOMDatastore.GetParameter(filternode, "wtl", -1);
                // A positive wtl gives the length in pitches, e.g. 4 means 4 pitches. A Gauss
                // filter without wtl uses 3 pitches, while a wtl of 0 keeps the default.
                if (wtl_param > 0)
                    wtl = wtl_param * Nominals.Pitch;

                //no parameter is given but filter is "gauss"
                if (filter && wtl_param<0)
                    wtl = 3 * Nominals.Pitch;
            }

            //mark trace as outliers
            CompositeDeviations.ShortTermCalculation(filter,wtl);

            //calculate evaluation values

            double fi_min = Double.MaxValue;//peak to valley tooth to tooth
            double fi_max = Double.MinValue;//peak to valley tooth to tooth

            double fis_min = Double.MaxValue;//distance in fis
            double fis_max = Double.MinValue;//distance in fis

            double fl_min = Double.MaxValue;//min distance in short wave deviation
            double fl_max = Double.MinValue;//max distance in short wave deviation

            // One pass collects three ranges. One is the raw deviation, written to "Fi". Another
            // is deviation minus short-wave part, written to the "fl" node. The last is the
            // short-wave part alone, written to the "fk" node.
            for (int i = 0; i < CompositeDeviations.Count; ++i)
            {
                fi_min = Math.Min(CompositeDeviations[i].Deviation, fi_min);
                fi_max = Math.Max(CompositeDeviations[i].Deviation, fi_max);
                fis_min = Math.Min(CompositeDeviations[i].Deviation - CompositeDeviations[i].ShortWaveDeviation, fis_min);
                fis_max = Math.Max(CompositeDeviations[i].Deviation - CompositeDeviations[i].ShortWaveDeviation, fis_max);
                fl_min = Math.Min(CompositeDeviations[i].ShortWaveDeviation, fl_min);
                fl_max = Math.Max(CompositeDeviations[i].ShortWaveDeviation, fl_max);
            }

            //calculate deviation pattern
            List<Tuple<int, int, double>> fimvalues = null;
            if (fianode != null)
            {
                // GetFlankExtrema returns maxima first and minima second, so here min_fi_values
                // holds the per-tooth maxima and max_fi_values the per-tooth minima. Each pair
                // value below is therefore maximum minus minimum.
                GetFlankExtrema(out List<Tuple<int, double>> min_fi_values, out List<Tuple<int, double>> max_fi_values);
                if (min_fi_values.Count != Nominals.Zz || max_fi_values.Count != Nominals.Zz)
                {
                    DOMDatastore.SetErrorInfo(fianode, Workpiece.Logger, "failed calculation", "{07167A1E-97A9-4228-9A0B-94C861DF05F9}", WorkpieceResult.EvaluationError);
                }
                // Both lists are ordered by their point index in CompositeDeviations before
                // pairing.
                min_fi_values.SortAscending(item => item.Item1);
                max_fi_values.SortAscending(item => item.Item1);

                fimvalues =  new List<Tuple<int, int, double>>(2 * max_fi_values.Count());
                foreach (Tuple<int, double> i in max_fi_values)
                {
                    double i_position = CompositeDeviations[i.Item1].Position;
                    foreach (Tuple<int, double> j in min_fi_values)
                    {
                        // A minimum and a maximum are paired when their normalized angular
                        // distance is less than one pitch; each pair stores the minimum's index,
                        // the maximum's index and their difference.
                        if (Math.Abs(CommonMath.NormalizeAngle(CompositeDeviations[j.Item1].Position - i_position, true)) < Nominals.Pitch)
                        {
                            fimvalues.Add(new Tuple<int, int, double>(i.Item1, j.Item1, (j.Item2 - i.Item2)));
                        }
                    }
                }
            }

            List<Tuple<int, int, double>> fismvalues = null;
            if (fismnodes != null)
            {
                // Same pairing as for fi, but on the short-wave deviations.
                GetFlankExtrema(out List<Tuple<int, double>> min_fi_values, out List<Tuple<int, double>> max_fi_values, true);
                if (min_fi_values.Count != Nominals.Zz || max_fi_values.Count != Nominals.Zz)
                {
                    DOMDatastore.SetErrorInfo(fismnodes, Workpiece.Logger, "failed calculation", "{C8897D1E-8D95-4CFF-B18D-191A57DABD14}", WorkpieceResult.EvaluationError);
                }
                min_fi_values.SortAscending(item => item.Item1);
                max_fi_values.SortAscending(item => item.Item1);

                fismvalues = new List<Tuple<int, int, double>>(2 * max_fi_values.Count());
                foreach (Tuple<int, double> i in max_fi_values)
                {
                    double i_position = CompositeDeviations[i.Item1].Position;
                    foreach (Tuple<int, double> j in min_fi_values)
                    {
                        if (Math.Abs(CommonMath.NormalizeAngle(CompositeDeviations[j.Item1].Position - i_position, true)) < Nominals.Pitch)
                        {
                            fismvalues.Add(new Tuple<int, int, double>(i.Item1, j.Item1, (j.Item2 - i.Item2)));
                        }
                    }
                }
            }

            //set atrtibutes and elements
            if (fifianode != null)
            {
                // Total composite value is the full deviation range, e.g. extremes -3 and 5 give
                // 8; non-finite extremes store an error instead.
                if (CommonMath.IsDoubleFinite(fi_min) && CommonMath.IsDoubleFinite(fi_max))
                    fifianode.SetAttributeValue("value", fi_max - fi_min, false);
                else
                {
                    DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { fifianode }, this, "failed calculation","{D4706EFC-EA8A-4071-94A3-0349A6B522A5}", ATaskNode, WorkpieceResult.EvaluationError);
                }
            }

            if (fkfmnode != null)
            {
                if (CommonMath.IsDoubleFinite(fl_min) && CommonMath.IsDoubleFinite(fl_max))
                    fkfmnode.SetAttributeValue("value", fl_max - fl_min, false);
                else
                {
                    DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { fkfmnode }, this, "failed calculation", "{BCE4E147-9376-4C4C-B2F7-67EA6EA1A483}", ATaskNode, WorkpieceResult.EvaluationError);
                }
            }

            if (flmnodes != null)
            {
                if (CommonMath.IsDoubleFinite(fis_min) && CommonMath.IsDoubleFinite(fis_max))
                    flmnodes.SetAttributeValue("value", fis_max - fis_min, false);
                else
                {
                    DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { flmnodes }, this, "failed calculation", "{12C7EF63-8D4C-4584-B2B8-3098E91CD859}", ATaskNode, WorkpieceResult.EvaluationError);
                }
            }

            //write tooth to tooth max - min deviations for each anguler pitch
            if (fianode != null && fimvalues != null)
            {
                // The fi value is the largest pair difference, and the pairs with the smallest and
                // largest difference are tagged as minimum and maximum.
                CommonMath.MinMaxIndex(fimvalues.Select(item => item.Item3), out int minIndex, out int maxIndex);
                fianode.SetAttributeValue("value", fimvalues[maxIndex].Item3, false);

                for (int i = 0; i < fimvalues.Count; i++)
                {
                    // minPointIndex and maxPointIndex are the positions of the paired points in
                    // CompositeDeviations.
                    var measurement = fiimnodes.AddElement("value").SetAttributeValue("minPointIndex", fimvalues[i].Item1).
                    SetAttributeValue("maxPointIndex", fimvalues[i].Item2).SetValue(".", fimvalues[i].Item3);
                    if (i == minIndex)
                        measurement.SetAttributeValue("characteristic", "minimum");
                    if (i == maxIndex)
                        measurement.SetAttributeValue("characteristic", "maximum");
                }
            }

            //write tooth to tooth max - min deviation in terms of normal material distance for each anguler pitch
            if (fismnodes != null && fismvalues != null)
            {
                // Same output as for fi, using the short-wave pairs.
                CommonMath.MinMaxIndex(fismvalues.Select(item => item.Item3), out int minIndex, out int maxIndex);


                fismnodes.SetAttributeValue("value", fismvalues[maxIndex].Item3, false);
                for (int i = 0; i < fismvalues.Count; i++)
                {
                    var measurement = fimnodes.AddElement("value").SetAttributeValue("minPointIndex", fismvalues[i].Item1).
                    SetAttributeValue("maxPointIndex", fismvalues[i].Item2).SetValue(".", fismvalues[i].Item3);
                    if (i == minIndex)
                        measurement.SetAttributeValue("characteristic", "minimum");
                    if (i == maxIndex)
                        measurement.SetAttributeValue("characteristic", "maximum");
                }
            }
            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Rebuilds the scans with the waviness elimination options into WavinessDeviations,
        /// removes their mean, and analyses the order spectrum. It writes orders, phases,
        /// amplitudes and the remaining sigma, and returns through refrange the angular range
        /// covered by the points.
        /// </summary>
        private WorkpieceResult DoCalculate_Waviness(IXMLDOMNode ATaskNode,out TInterval refrange)
        {
            refrange = new TInterval();
            //create required result nodes
            IXMLDOMNode sfcmnodes = null;
            IXMLDOMNode featureseval = null;
            DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "waviness"), out sfcmnodes, out featureseval);
            // Without a waviness feature node in the task the method returns with refrange still
            // new.
            if (sfcmnodes == null)
            {
                return WorkpieceResult.NoError;
            }

            TWavinessOptions options =
            WavinessMath.ReadWavinessOptions(ATaskNode, FlankNominals.Rb, CommonMath.RoundUp(Nominals.Zz));

            WavinessDeviations = CompositeDeviations;
            if (!Valid)//has gaps in deviation positions , which may lead to wrong orders 
            {
                // With gaps, pitch elimination is forced on.
                options.wavinessEliminationOptions.pitchElimination = true;
            }

            double target_position_min = Double.MaxValue;
            double target_position_max = Double.MinValue;

            bool hasCrowning = false;

            //has variable / dynamic elimination method
            if (options.wavinessEliminationOptions.slopeElimination == CorrectionType.Mean)
            {
                // For mean slope elimination the slope regressions of all sources are averaged,
                // e.g. 0.1, 0.2 and 0.3 give 0.2; sources without a tooth number count too.
                for (int i = 0; i < _SourceObjects.Count(); i++)
                { 
                   options.wavinessEliminationOptions.meanSlopeRegression += _SourceObjects[i].ActualSlopeRegression;
                }
                options.wavinessEliminationOptions.meanSlopeRegression *= 1.0 / _SourceObjects.Count();
            }

            if (options.wavinessEliminationOptions.crowningElimination == CorrectionType.Mean)
            {
                // Crowning regressions are averaged the same way when crowning elimination uses
                // the mean.
                for (int i = 0; i < _SourceObjects.Count(); i++)
                { 
                   options.wavinessEliminationOptions.meanCrowningRegression += _SourceObjects[i].ActualQuadraticRegression;
                }
                options.wavinessEliminationOptions.meanCrowningRegression *= 1.0 / _SourceObjects.Count();
            }

            // From here waviness works on its own list, so CompositeDeviations is left as built
            // for the features.
            WavinessDeviations = new List<TCompositeDeviation>( _SourceObjects.Count() * 500);
            double actualReferenceAngle = ReferenceAngle;
            double maxAngleStep = 0;

            // Maps each tooth to the source index used for it; it is only filled when the
            // composite has gaps.
            List<int> sfcFlankIndices = new List<int>(CommonMath.RoundUp(Nominals.Zz));
            if (Valid)
            {
                 // Without gaps every counted scan is added once.
                 maxAngleStep = AddScans(actualReferenceAngle, maxAngleStep);
            }
            //find gaps  in deviations
            else
            {
    
                int tind = CommonMath.RoundUp(Nominals.Zz);

                for (int i = 0; i < tind; i++ )
                {
                    // Teeth start unassigned (-1) and measured teeth get their source index.
                    sfcFlankIndices.Add(-1);
                }
            
                //get flank index per tooth
                for (int i = 0; i < _SourceObjects.Count(); i++)
                {
                    if (_SourceObjects[i].CountingNo>0)
                        sfcFlankIndices[_SourceObjects[i].CountingNo - 1] = i;
                }

                //move begin from full flank composite 
                for (int i = 0; i < tind; ++i)
                {
                    // Forward pass: a missing tooth takes the scan of the next tooth if that one
                    // is assigned. Tooth indices wrap around, so the last tooth looks at tooth 0.
                    if (sfcFlankIndices[i] < 0)
                    {
                        if (sfcFlankIndices[i] < 0 && sfcFlankIndices[(i + 1) % tind] >= 0)
                        {
                            sfcFlankIndices[i] = sfcFlankIndices[(i + 1) % tind];
                        }
                    }
                }

                // Backward pass: a still-missing tooth takes the scan of the previous tooth. With
                // 6 teeth and scans a, b on teeth 0 and 3, [a,-1,-1,b,-1,-1] becomes
                // [a,-1,b,b,-1,a] and then [a,a,b,b,b,a]; longer gaps keep -1 in the middle.
                for (int i = tind - 1; i >= 0 ; --i)
                {
                    if (sfcFlankIndices[i] < 0)
                    {
                        if (sfcFlankIndices[i] < 0 && sfcFlankIndices[(i - 1 + tind) % tind] >= 0)
                        {
                            sfcFlankIndices[i] = sfcFlankIndices[(i - 1 + tind) % tind];
                        }
                    }
                }

                maxAngleStep = AddScans(actualReferenceAngle, maxAngleStep);

                // Measured teeth are reset to -1 because AddScans has already added them, leaving
                // only the borrowed teeth.
                for (int i = 0; i < _SourceObjects.Count(); i++)
                    if (_SourceObjects[i].CountingNo > 0)
                        sfcFlankIndices[_SourceObjects[i].CountingNo - 1] = -1;

                for (int i = 0; i < sfcFlankIndices.Count(); i++)
                {
                    double scanMaxAngleStep = 0;
                    if (sfcFlankIndices[i] >= 0)
                    { 
                       // Each borrowed tooth adds its neighbour's scan again, passing the tooth
                       // index i as the last two arguments, and without keeping per-point lists.
                       int result = WavinessMath.AddPointDeviations(WavinessDeviations, null,_SourceObjects[sfcFlankIndices[i]], Nominals, options.wavinessEliminationOptions, actualReferenceAngle, FlankNominals.Rb, out scanMaxAngleStep, i, i);
                       if (result < 0)
                        {
                            DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "invalid measuring data", "{C62C87E8-5403-487F-A7FD-6249FDFF7AAE}", WorkpieceResult.EvaluationError);
                        }
                    }
                }
            }

            //process stepwise
            double waveCalculationAngleStep = Math.Max(5 * maxAngleStep, options.maxAngleStep);
            double remaining_deviation_mean = Double.NaN;
            // With MMC the mean comes from the enveloping and gap marking, using five times the
            // largest scan step or the option's step, whichever is larger.
            if (options.useMMC)
            {
                WavinessDeviations.SortDeviations();
                WavinessDeviations.Enveloping(waveCalculationAngleStep);
                remaining_deviation_mean = WavinessDeviations.MarkGapsFillWeights(waveCalculationAngleStep, TInterval.NaN, false, false);
            }
            else
            {
                WavinessDeviations.SortDeviations();
                WavinessDeviations.WeightCorrection();
                remaining_deviation_mean = 0;
                // Without MMC the weighted mean is removed. Deviations 2 and 4 with weights 1 and
                // 3 give (2+12)/4 = 3.5; a zero weight sum gives NaN and ends the method.
                double weightSum = 0;
                foreach (TCompositeDeviation pt in WavinessDeviations)
                {
                    if (pt.Weight != 0)
                    {
                        remaining_deviation_mean += pt.Deviation * pt.Weight;
                        weightSum += pt.Weight;
                    }
                }

                remaining_deviation_mean /= weightSum;
                foreach (TCompositeDeviation pt in WavinessDeviations)
                {
                    pt.Deviation -= remaining_deviation_mean;
                }
                sfcmnodes.SetAttributeValue("mmc", "no");
            }
    
            if (CommonMath.IsNaN(remaining_deviation_mean))
                return WorkpieceResult.EvaluationError;

            //retransform
            for (int i = 0; i < _SourceObjects.Count(); i++)
            {
                // AddScans recreated these lists for every source with CountingNo above 0,
                // replacing the ones shifted by Mean, so they are shifted here by the waviness
                // mean instead.
                if (_SourceObjects[i].CountingNo > 0)
                {
                    foreach (TObjectPointDeviation tpt in OriginalPointDeviations[i])
                    {
                        tpt.Deviation -= remaining_deviation_mean;
                    }
                }
            }


            for (int i = 0; i < _SourceObjects.Count(); i++)
            {
                if(OriginalPointDeviations[i] != null)
                    for (int j = 0; j < OriginalPointDeviations[i].Count; j++)
                    {
                        // Each point is moved back by (index - 1) pitches before normalizing, e.g.
                        // index 3 with pitch 0.314 subtracts 0.628. The smallest and largest
                        // results form refrange.
                        double temp_position = OriginalPointDeviations[i][j].Position - ((SimulatedCountingIndex[i] - 1) * Nominals.Pitch);
                        temp_position = CommonMath.NormalizeAngle(temp_position, 0);
                        if (target_position_min > temp_position)
                            target_position_min = temp_position;
                        if (target_position_max < temp_position)
                            target_position_max = temp_position;
                    }
            }

            // With gaps, orders below half the tooth count are not analysed, e.g. 10 for 20 teeth.
            int minOrder = Valid ? 1 : CommonMath.RoundUp(0.5 * Nominals.Zz);
            // A negative maxOrder defaults to five times the tooth count, e.g. 100 for 20 teeth.
            if (options.maxOrder < 0)
                options.maxOrder = CommonMath.RoundUp(Nominals.Zz) * 5;

            List<TWavinessOrder> orders = WavinessMath.AnalyzeWaviness(WavinessDeviations, minOrder, options, Valid);
            double remainingSigma = Double.NaN;
            if (Valid)
            {
                // The complete composite is optimized over the found orders, while an incomplete
                // one is only tested; both return the remaining sigma.
                remainingSigma =
                    WavinessMath.OptimizeWaviness(WavinessDeviations, orders, options, 0, Workpiece?.Logger, "SFC ID: "+ base.ID);
            }
            else
            {
                remainingSigma = WavinessMath.TestWaviness(WavinessDeviations, orders, options);
            }

            // Orders are written from largest to smallest amplitude.
            orders.SortDescending(order => order.Amplitude());

            // Local function run before the code that follows it. It rebuilds the point lists of
            // every source with CountingNo of at least 1, gap-marks each scan on its own with
            // MaxAngleStep, and appends it to WavinessDeviations. It returns the larger of
            // actAngleStep and the largest scan step, and also sets hasCrowning.
            double AddScans(double startingAngle, double actAngleStep)
            {
                for (int i = 0; i < _SourceObjects.Count(); i++)
                {
                    if (_SourceObjects[i].CountingNo >= 1)
                    {
                        SimulatedCountingIndex[i] = _SourceObjects[i].CountingNo - 1;
                        OriginalPointDeviations[i] = new List<TObjectPointDeviation>(_SourceObjects[i].Points.Count);

                        List<TCompositeDeviation> scanDeviations = new List<TCompositeDeviation>
                            (_SourceObjects[i].Points.Count);

                        // Uses the base radius Rb and the waviness elimination options, unlike the
                        // composite, which uses ReferenceRadius and no elimination.
                        if ((ResultIDs[i] = WavinessMath.AddPointDeviations(scanDeviations, OriginalPointDeviations[i], _SourceObjects[i], Nominals,
                            options.wavinessEliminationOptions, startingAngle, FlankNominals.Rb, out double scanMaxAngleStep)) <0)
                        { 

                            DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "invalid measuring data", "{4B7A1841-9565-4789-B739-BE15C5089858}{5E107829-47E0-4837-B22A-AD4C71CABCE4}", WorkpieceResult.EvaluationError);
                        }
                        
                        scanDeviations.SortDeviations();
                        scanDeviations.MarkGapsFillWeights(MaxAngleStep, TInterval.NaN, false, true);
                        WavinessDeviations.AddRange(scanDeviations);

                        if (scanMaxAngleStep > actAngleStep)
                            actAngleStep = scanMaxAngleStep;

                        if (_SourceObjects[i].ActualQuadraticRegression[2] != 0)
                            hasCrowning = true;
                    }
                }
                return actAngleStep;
            }

            //ad flag
            refrange = new TInterval(target_position_min, target_position_max);

            if (hasCrowning || HasCrowning)
                sfcmnodes.SetAttributeValue("crowning", "yes");

            // Without orders only a warning is logged; refrange and the crowning marker are
            // already set.
            if (orders.Count == 0)
            {
                Workpiece?.Logger.Warn($"Waviness calculation - no valid orders found {{F221BACE-2A0A-480E-9B46-77CE73801E96}}");
                return WorkpieceResult.NoError;
            }

            IXMLDOMNode valuesnode = sfcmnodes.AddElement("values");
            double scaling = Double.NaN;
            // With pitch circle scaling amplitudes are multiplied by R0/Rb, e.g. 42/40 = 1.05
            // turns 2.0 into 2.1.
            if (options.scalingPitchCircle)
                scaling = FlankNominals.R0 / FlankNominals.Rb;
            for (int i = 0; i < orders.Count; i++)
            {
                IXMLDOMNode node = valuesnode.AddElement("value").SetAttributeValue("index", orders[i].Order()).SetAttributeValue("phase", CommonMath.RadToDeg(orders[i].Phase()), false);
                if (CommonMath.IsInfinityOrNaN(scaling))
                {
                    node.SetValue(orders[i].Amplitude());
                }
                else
                {
                    node.SetValue(scaling * orders[i].Amplitude());
                }

                // Orders that are whole multiples of the tooth count get that multiple as "zeo",
                // e.g. order 40 with 20 teeth gives 2.
                if (orders[i].Order() % CommonMath.RoundUp(Nominals.Zz) == 0)
                {
                    node.SetAttributeValue("zeo", orders[i].Order() / CommonMath.RoundUp(Nominals.Zz));
                }
            }

            CommonTolerance.SetSpectrumOrderToleranceRating(sfcmnodes, featureseval, CommonMath.RoundUp(Nominals.Zz), false);

            IXMLDOMNode valuenode = valuesnode.AddElement("value").SetAttributeValue("characteristic", "sigma").SetValue(remainingSigma);

            // The sigma value is flagged out of tolerance only when a positive threshold is set
            // and exceeded.
            if (options.remainingSigmaThreshold > 0 && remainingSigma > options.remainingSigmaThreshold)
            {
                valuenode.SetAttributeValue("ooT", true);
            }

            Workpiece?.Logger.Info($"Waviness calculation - found {orders.Count} orders.");
            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Finds, over every tooth with a non-negative counting index, the roll length covered by
        /// its profile and lead scans. The largest value, expressed in pitches, is written to a
        /// meshing_factor node and returned, together with the overall profile and lead ranges.
        /// </summary>
        private double CalculateCompositeInformation()
        {
            //get range for meshing factor
            double meshingFactor = double.NegativeInfinity;
            TInterval profilerange_max = new TInterval();
            TInterval leadrange_max = new TInterval();
            //over all teeth
            foreach (int toothIndex in SimulatedCountingIndex.Distinct())
            {
                if (toothIndex < 0)
                    continue;

                // Scans are matched through the "counting_no" value of their results node, not
                // through the CountingNo property.
                IEnumerable<TGearSurfacePointobject> scans = _SourceObjects.Where(so => so.ResultsNode.GetValue("counting_no", -1) == toothIndex+1);

                TInterval toothrange = new TInterval();
                foreach (TGearSurfacePointobject so in scans)
                {
                    string name = so.ResultsNode.nodeName.ToString();
                    switch (name)
                    {
                        case "profile":
                            so.DoGetActiveTestRange(out TInterval activerange, out TInterval _); //profile margin

                            // The profile's z00 position times the tangent of the base helix angle
                            // gives the roll-length shift added to its range.
                            double z = so.ResultsNode.GetValue("z00", double.NaN) * Math.Tan(FlankNominals.Betabn);

                            // The active test range is doubled into diameters before being merged
                            // into the reported profile range and converted to roll length with
                            // the base diameter.
                            activerange.Start = 2.0 * activerange.Start; //convert to diameter
                            activerange.End = 2.0 * activerange.End;

                            profilerange_max.Expand(activerange);
                            TInterval rhorange = DOMDatastore.DiameterToRho(activerange, 2 * FlankNominals.Rb);
                            rhorange = rhorange.Shift(z);
                            toothrange.Expand(rhorange);
                            break;
                        case "lead":
                            so.DoGetActiveTestRange(out TInterval lperange, out TInterval uaTestRange);
                            // For leads the second test range is both reported and converted: roll
                            // length at r00 plus each end times the tangent of the base helix
                            // angle.
                            leadrange_max.Expand(uaTestRange); //lead margin
                            //transform
                            double r00 = so.ResultsNode.GetValue("r00", double.NaN);
                            double rho_r00 = InvoluteMath.DiameterToRho(2 * r00, 2 * FlankNominals.Rb);
                            TInterval trange = new TInterval(rho_r00 + (uaTestRange.Start * Math.Tan(FlankNominals.Betabn)),
                                rho_r00 + (uaTestRange.End * Math.Tan(FlankNominals.Betabn)));
                            toothrange.Expand(trange);
                            break;
                    }
                }
                // Roll length is divided by the base radius to get an angle and then by the pitch,
                // e.g. 30 / 40 = 0.75 rad, which with pitch 0.314 is about 2.39.
                double factor = toothrange.Length / FlankNominals.Rb / Nominals.Pitch;
                meshingFactor = Math.Max(meshingFactor, factor);
            }

            // With no contributing tooth the factor stays negative infinity, no node is written,
            // and the caller skips waviness.
            if (CommonMath.IsDoubleFinite(meshingFactor))
            {
                // The sign of this product decides whether the profile's right side is labelled
                // tip or root, and the left side gets the other label.
                int direction = -FlankNominals.BaseNominals.AngularDirection *
                    Nominals.InternalExternal.AsInteger() * FlankDirection.AsInteger();
                IXMLDOMNode minode = ResultsNode.GetNodeExt("meshing_factor", true, true).SetAttributeValue("value", meshingFactor, false);

                if (!profilerange_max.IsNaN)
                {
                    minode.AddElement("profile").SetAttributeValue("start", profilerange_max.Start, false)
                    .SetAttributeValue("end", profilerange_max.End, false).SetAttributeValue("right", direction > 0 ? "tip" : "root")
                    .SetAttributeValue("left", direction < 0 ? "tip" : "root");
                }
                // For the lead the helix direction takes the flank direction's place, deciding
                // which side is top or bottom.
                direction = FlankNominals.BaseNominals.AngularDirection *
                    Nominals.InternalExternal.AsInteger() * FlankNominals.HelixDirection.AsInteger();
                if (!leadrange_max.IsNaN)
                {
                    minode.AddElement("lead").SetAttributeValue("start", leadrange_max.Start, false)
                    .SetAttributeValue("end", leadrange_max.End, false).SetAttributeValue("right", direction > 0 ? "top" : "bottom")
                    .SetAttributeValue("left", direction < 0 ? "top" : "bottom");
                }
            }

            return meshingFactor;

        }

        #endregion

        #region ICompositeDeviations

        /// <summary>
        /// Offset is the mean removed from the composite.
        /// </summary>
        public Double Offset
        { 
            get { return this.Mean;  }
        }

        /// <summary>
        /// Reports 0 for an invalid composite, although GetDeviations then reads from
        /// WavinessDeviations.
        /// </summary>
        public int DeviationsCount
        {
            get { return Valid  ? (CompositeDeviations?.Count ?? 0) : 0; }
        }

        public int WavinessDeviationsCount
        {
            get { return WavinessDeviations?.Count ?? 0; }
        }

        /// <summary>
        /// A valid composite serves CompositeDeviations, an invalid one serves WavinessDeviations.
        /// WavinessValue is deviation minus remaining deviation, e.g. 3.0 and 1.2 give 1.8. Indices
        /// outside either list return NaN values, ID -1 and InvalidIndex.
        /// </summary>
        public CommonResult GetDeviations(int AIndex, out Double Position, out Double Deviation,out Double ShortTermDeviation,
            out Double WavinessValue, out int ID, out StatusMask AStatus)
        {
            if (Valid && CompositeDeviations != null && 0 <= AIndex && AIndex < CompositeDeviations.Count)
            {
                TCompositeDeviation LData = CompositeDeviations[AIndex];
                Position = LData.Position;
                Deviation = LData.Deviation;
                ShortTermDeviation = LData.ShortWaveDeviation;
                WavinessValue = LData.Deviation - LData.RemainingDeviation;
                ID = LData.ScanID;
                AStatus = LData.Status;
                return CommonResult.NoError;
            }
            else if (!Valid && WavinessDeviations != null && 0 <= AIndex && AIndex < WavinessDeviations.Count)
            {
                TCompositeDeviation LData = WavinessDeviations[AIndex];
                Position = LData.Position;
                Deviation = LData.Deviation;
                ShortTermDeviation = LData.ShortWaveDeviation;
                WavinessValue = LData.Deviation - LData.RemainingDeviation;
                ID = LData.ScanID;
                AStatus = LData.Status;
                return CommonResult.NoError;
            }
            else
            {
                Position = Double.NaN;
                Deviation = Double.NaN;
                ShortTermDeviation = Double.NaN;
                WavinessValue = Double.NaN;
                ID = -1;
                AStatus = StatusMask.Invalid | StatusMask.Invalid;
                return CommonResult.InvalidIndex;
            }
        }

        /// <summary>
        /// Finds the source by its ID and returns the length of its point list, or 0 if the ID is
        /// unknown or the source was left out of the composite.
        /// </summary>
        public int ObjectPointCount(int AObjectID)
        {
            int index = _SourceObjects.IndexOf(item => item.ID == AObjectID);
            if (index >= 0 && OriginalPointDeviations[index] != null)
                return OriginalPointDeviations[index].Count;
            else
                return 0;
        }

        /// <summary>
        /// Looks the source up by ID and returns one of its mean-shifted points, or NaN values and
        /// InvalidIndex when the ID or index is out of range.
        /// </summary>
        public CommonResult GetObjectPointDeviations(int AObjectID, int AIndex, out Double Position, out Double Deviation,
            out StatusMask AStatus)
        {
            int index = _SourceObjects.IndexOf(item => item.ID == AObjectID);
            if (index >= 0 && 0 <= AIndex && AIndex < OriginalPointDeviations[index].Count)
            {
                TObjectPointDeviation LData = OriginalPointDeviations[index][AIndex];

                Position = LData.Position;
                Deviation = LData.Deviation;
                AStatus = LData.Status;
                return CommonResult.NoError;
            }
            else
            {
                Position = Double.NaN;
                Deviation = Double.NaN;
                AStatus = StatusMask.Invalid | StatusMask.Invalid;
                return CommonResult.InvalidIndex;
            }
        }

        /// <summary>
        /// Reads the waviness list regardless of Valid; it returns InvalidIndex while it is null or
        /// the index is outside it.
        /// </summary>
        public CommonResult GetWavinessDeviations(int AIndex, out Double Position, out Double Deviation,
            out Double WavinessValue, out int ID, out StatusMask AStatus)
        {
            if (WavinessDeviations != null && 0 <= AIndex && AIndex < WavinessDeviations.Count)
            {
                TCompositeDeviation LData = WavinessDeviations[AIndex];
                Position = LData.Position;
                Deviation = LData.Deviation;
                WavinessValue = LData.Deviation - LData.RemainingDeviation;
                ID = LData.ScanID;
                AStatus = LData.Status;
                return CommonResult.NoError;
            }
            else
            {
                Position = Double.NaN;
                Deviation = Double.NaN;
                WavinessValue = Double.NaN;
                ID = -1;
                AStatus = StatusMask.Invalid | StatusMask.Invalid;
                return CommonResult.InvalidIndex;
            }
        }

        /// <summary>
        /// Builds one bucket per tooth holding the index and value of the largest and of the
        /// smallest deviation. Empty buckets keep index -1 with negative or positive infinity, and
        /// takeShortwave uses the short-wave part instead of the deviation.
        /// </summary>
        private void GetFlankExtrema(out List<Tuple<int, double>> max_fi_values, out List<Tuple<int, double>> min_fi_values, bool takeShortwave = false)
        {
            max_fi_values = new List<Tuple<int,double>>();
            min_fi_values = new List<Tuple<int, double>>();

            for (int i = 0; i < CommonMath.RoundUp(Nominals.Zz); i++)
            {
                double max_fi_value = Double.NegativeInfinity;
                int max_fi_index = -1;
                max_fi_values.Add(new Tuple<int,double>(max_fi_index, max_fi_value));

                double min_fi_value = Double.PositiveInfinity;
                int min_fi_index = -1;
                min_fi_values.Add(new Tuple<int, double>(min_fi_index, min_fi_value));
            }

            for (int i = 0; i < CompositeDeviations.Count; i++)
            {
                // Maxima are bucketed by the nearest whole pitch; a position of 1.6 pitches goes
                // to bucket 2, modulo the tooth count.
                int i_pos_across_active_flanks = (int)Math.Round((CompositeDeviations[i].Position / Nominals.Pitch)) % (CommonMath.RoundUp(Nominals.Zz));
                double deviation = takeShortwave ? CompositeDeviations[i].ShortWaveDeviation : CompositeDeviations[i].Deviation;

                //is "i"-deviation greater than old deviation?
                if (max_fi_values[i_pos_across_active_flanks].Item2 < deviation)
                {
                    max_fi_values[i_pos_across_active_flanks] = new Tuple<int, double>(i, deviation);
                }
                
                // Minima use RoundUp of the pitch ratio minus one, wrapped by the tooth count; if
                // RoundUp takes 1.6 to 2, the same point falls into bucket 1.
                int i_pos_across_passive_flanks = (CommonMath.RoundUp((CompositeDeviations[i].Position / Nominals.Pitch)) - 1 + (CommonMath.RoundUp(Nominals.Zz))) % (CommonMath.RoundUp(Nominals.Zz));
                
                //is "i"-deviation smaller than old deviation?
                if (min_fi_values[i_pos_across_passive_flanks].Item2 > deviation)
                {
                    min_fi_values[i_pos_across_passive_flanks] = new Tuple<int, double>(i, deviation);
                }
            }
        }
        #endregion
    }
}
