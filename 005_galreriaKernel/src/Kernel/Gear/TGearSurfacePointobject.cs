/*
 * Evaluates a measured gear flank scan against an involute surface and publishes the per-point
 * results. DoBasicEvaluation runs in stages: it reads the active test range, then (if
 * sort_and_filter is enabled) fits, classifies, sorts, flags duplicates, refits and filters. It
 * then runs a fit pass that stores the fitted base parameters, and a nominal pass that yields the
 * base rotation angle, per-point normal deviations and the counting number. When imported
 * deviation data are used, FillupImportedDeviations or InitialiseWithImportedDeviations replace
 * the points and set the mka_data attribute. Once that attribute is set, reset, basic evaluation
 * and point storage stop short. The interface members read the shared point array and deviation
 * lists by index; out of range, they return InvalidIndex with NaN outputs.
 */
using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Common.KernelInterfaces;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
    /// <summary>
    /// Derived classes supply the test range, the point sorting, the scan type check, the filter
    /// arc setup and the regression corrections that the shared evaluation below calls.
    /// </summary>
    public abstract class TGearSurfacePointobject : TGearFlankEvaluation, IInvolutePointResultsNX, IPointResultsNX, ICopyGaugePointsNX, IGetFlankPoints, ICompositeDeviations
    {
        /// <summary>
        /// Set to true by DoInit_ReadEvaluationInfo only when the correction option equals "to
        /// equidistant points" exactly; otherwise it stays false.
        /// </summary>
        protected bool _RegressionWithWeight = false;

        protected readonly List<TRangeSwatch> _Ranges = new List<TRangeSwatch>();

        public abstract double ReferenceHeight { get; protected set; }

        /// <summary>
        /// Yields the diameter and height intervals that bound the evaluated points. Callers treat
        /// any non-zero result as failure and normalize both intervals before use.
        /// </summary>
        internal abstract WorkpieceResult DoGetActiveTestRange(out TInterval ARadius, out TInterval AMainHeight);
        /// <summary>
        /// Called after the scan type is known and before duplicate detection. That detection
        /// compares only neighbouring points, so it relies on this ordering.
        /// </summary>
        protected abstract WorkpieceResult DoSortPoints();

        internal abstract TInterval GetExtInterval();

        internal abstract TInterval GetMeshingInterval(TInterval AExtInterval);

        public abstract double CalculateRegressionCorrection(TInvolutePointResult APoint, CompositeMode AMode);

        internal abstract double CalculateRegressionCorrection(TInvolutePointResult APoint, TVector3D AMeanSlopeRegression);

        /// <summary>
        /// Chooses which involute parameter the fit pass may change. The storing code keeps the
        /// base radius for FitProfile, FitFlank and the VDI profile rules. It keeps the base helix
        /// angle for FitLead, FitFlank, VDIRuleLead and PTB2004RuleLead.
        /// </summary>
        public EvalMode EvaluationMode { get; protected set; }

        /// <summary>
        /// Copied from EvaluationMode unless the sort_mode parameter is something other than
        /// "best_fit", in which case it is Deviations. It also drops to Deviations when the first
        /// pre-sort fit fails and the nominal retry succeeds.
        /// </summary>
        public EvalMode SortMode { get; protected set; }

        /// <summary>
        /// Stays Unknown until DoBasicEvaluation sets it. When the sort block is skipped, the
        /// nominal pass classifies the points and validates the result with DoCheckScanType.
        /// </summary>
        public ElementMode ScanType { get; protected set; } = ElementMode.Unknown;

        /// <summary>
        /// Replaced only when the filter basis parameter converts successfully. An unknown basis
        /// keeps the current value and logs a warning.
        /// </summary>
        public TFilterBase FilterBase { get; protected set; } = default(TFilterBase);

        /// <summary>
        /// Either 1 or -1 (set by invert_deviation_direction). DoStorePoints multiplies each stored
        /// deviation f by it, so a value of -1 flips the sign in the output.
        /// </summary>
        public int Option_MaterialDirection { get; protected set; } = 1;

        /// <summary>
        /// One-based tooth number computed from the fitted rotation angle, or -1 when counting_no
        /// is "AVG". GetWorkingPoint reports it zero-based as CountingNo - 1.
        /// </summary>
        public int CountingNo { get; private set; }

        /// <summary>
        /// NaN until a fit pass succeeds with a mode that frees the base radius. It is reset to NaN
        /// when that pass fails.
        /// </summary>
        protected double RadiusBaseFit { get; private set; }

        /// <summary>
        /// NaN until a fit pass succeeds with a mode that frees the base helix angle.
        /// </summary>
        protected double BetaBaseFit { get; private set; }

        /// <summary>
        /// Taken from every successful fit pass, whatever the mode; NaN after a failed one.
        /// </summary>
        protected double PhiBaseFit { get; private set; }

        /// <summary>
        /// Rotation angle from the nominal-geometry pass. It is set back to NaN whenever imported
        /// deviations replace the points, because no nominal pass ran for them.
        /// </summary>
        public double PhiBaseTraditional { get; private set; } = double.NaN;

        public TVector3D ActualQuadraticRegression { get; protected set; } = TVector3D.Zero;

        public TVector3D ActualSlopeRegression { get; protected set; }

        public TVector3D NominalQuadraticRegression { get; protected set; }

        public TVector3D NominalSlopeRegression { get; protected set; }

        public double ReferenceRollAngle { get; protected set; }

        public double ActualSlopeOffset { get; protected set; }

        /// <summary>
        /// Source for GetDeviations, GetWavinessDeviations and the two count properties. A null
        /// list counts as empty.
        /// </summary>
        public List<TCompositeDeviation> WavinessDeviations { get; internal set; }

        /// <summary>
        /// Source for ObjectPointCount and GetObjectPointDeviations. It is answered only when the
        /// requested object ID equals this object's ID.
        /// </summary>
        public List<TObjectPointDeviation> OriginalDeviations { get; internal set; }

        #region Constructor

        /// <summary>
        /// Called with TFilterBase.Reference before gaps are marked, then with the configured
        /// FilterBase before filtering, so gap detection and filtering can use different bases.
        /// </summary>
        protected abstract void DoSetBogen(TFilterBase AFilterBase);

        protected abstract void DoMarkExtRange();

        /// <summary>
        /// Returns null when the classified scan type is acceptable. Otherwise it returns the error
        /// that DoBasicEvaluation writes to the results node.
        /// </summary>
        protected abstract TErrorInfo DoCheckScanType();

        protected abstract void SetIntervalStatus(TInterval diameterInterval, TInterval heightInterval, StatusMask mask);

        /// <summary>
        /// Set only by InitialiseWithImportedDeviations; it holds the imported flank line this
        /// object was built from.
        /// </summary>
        public TFlankDeviationInfo ImportData { get; protected set; } = null;

        /// <summary>
        /// Fit results start as NaN so readers can tell that no fit has succeeded yet.
        /// </summary>
        protected TGearSurfacePointobject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TGearNominals ANominals, string AName) :
                                       base(AWorkpiece, AObjectManager, ANominals, AName)
        {
            PhiBaseTraditional = double.NaN;
            PhiBaseFit = double.NaN;
            RadiusBaseFit = double.NaN;
            BetaBaseFit = double.NaN;
            ActualQuadraticRegression = TVector3D.Zero;
            ImportData = null;
        }

        /// <summary>
        /// The copy does not inherit the source's fit results or import link. They start as
        /// NaN/null again and come from its own evaluation.
        /// </summary>
        protected TGearSurfacePointobject(TGearSurfacePointobject ASourceObject) : base(ASourceObject)
        {
            PhiBaseTraditional = double.NaN;
            PhiBaseFit = double.NaN;
            RadiusBaseFit = double.NaN;
            BetaBaseFit = double.NaN;
            ActualQuadraticRegression = TVector3D.Zero;
            ImportData = null;
        }
        #endregion


        #region reset-evaluation
        /// <summary>
        /// Skips the reset entirely for objects filled from imported deviations, because their
        /// points cannot be rebuilt from measurements. Otherwise it resets the base first and
        /// returns its failure unchanged. With the PointResults flag, it drops the points and the
        /// transformation status so they are rebuilt on the next evaluation.
        /// </summary>
        public override WorkpieceResult DoResetEvaluation(ResetEvaluation AResetEvaluation)
        {
            // mka data imported, no evaluation possible - don't reset
            string mka = ResultsNode.GetAttributeValue("mka_data");
            // A non-empty mka_data attribute means the points came from imported data.
            if (mka.Length > 0)
                return 0;

            WorkpieceResult wrc;
            if ((wrc = base.DoResetEvaluation(AResetEvaluation)).IsNotOK())
                return wrc;

            if (AResetEvaluation.HasFlag(ResetEvaluation.PointResults))
            {
                _Points = null;
                PointTransformationStatus = PointTransformationSteps.None;
            }

            return 0;
        }
        #endregion

        #region reading-settings
        /// <summary>
        /// Reads the deviation direction, the regression correction and the sign option after the
        /// base settings. A failing base read returns before any of these are touched.
        /// </summary>
        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            WorkpieceResult WRC = 0;
            if ((WRC = base.DoInit_ReadEvaluationInfo()).IsNotOK())
                return WRC;

            IXMLDOMNode evaluationSettings = EvaluationNode.GetNode("options");
            // Defaults to "transverse"; an unconvertible value logs a warning and falls back to
            // Transverse instead of failing.
            DeviationDirection = evaluationSettings.GetOption("deviation_direction", "transverse")
                                                   .TryConvertToDeviationDirection(TDeviationDirection.Transverse, (item) =>
                                                   {
                                                       // warning if option value invalid
                                                       Workpiece.Logger?.Warn($"invalid value: '{item}' for options.option.deviation_direction. fallback to: '{TDeviationDirection.Transverse.ToString()}'");
                                                   });

            if (evaluationSettings.GetOption("correction", "") == "to equidistant points")
            {
                _RegressionWithWeight = true;
            }

            // Only flips the sign used when storing deviations; the evaluation itself is
            // unchanged.
            if (evaluationSettings.GetOption("invert_deviation_direction", false))
            {
                Option_MaterialDirection = -1;
            }

            return 0;
        }
        #endregion
        #region basic-evaluation

        /// <summary>
        /// Runs the staged involute evaluation described above; imported-data objects return
        /// immediately. Fit failures in the sort stage and in the fit pass fall back (to nominal
        /// values or NaN). Failures in the nominal pass and in the scan type check end the call
        /// with the error written to the results node.
        /// </summary>
        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            string mka = ResultsNode.GetAttributeValue("mka_data");
            if (mka.Length > 0)
                return 0;

            TErrorInfo EI;
            // RB, ABetabn and phiB start at nominal values (phiB unknown). They are passed by ref,
            // so each EvolventenFlaeche2002 call starts from what the previous one left.
            double RB = FlankNominals.Rb;
            double ABetabn = FlankNominals.Betabn;
            double phiB = double.NaN;
            WorkpieceResult wrc;
            if ((wrc = DoGetActiveTestRange(out TInterval measuringRangeDiameter, out TInterval measuringRangeHeight)) != 0)
                return wrc;
            // Both ranges are normalized once here and reused by every fit and classification
            // below.
            measuringRangeDiameter.Normalize();
            measuringRangeHeight.Normalize();

            // Clears point status before this run sets new duplicate, gap, filter and outlier
            // flags.
            _Points.ResetStatus();
            
            string COUNTINGNO = "counting_no";
            // Holds either a preset tooth number, "AVG", or the default "-1". It decides both the
            // scan type handling and the counting number step at the end.
            string COUNTINGNO_AVG = ResultsNode.GetAttributeValue(COUNTINGNO, "-1");
            // The whole sort, filter and duplicate stage runs only when this option exists and is
            // enabled.
            IXMLDOMNode sortAndFilterNode = EvaluationNode.GetNode("options/option[@name='sort_and_filter']")
                                                                  .WhereIsEnabled();
            if (sortAndFilterNode != null)
            {
                IXMLDOMNode filterNode = sortAndFilterNode.GetParameterNode("filter");
                IXMLDOMNode outlierNode = sortAndFilterNode.GetParameterNode("eliminate_outliers");

                SortMode = EvaluationMode;
                // Any sort_mode other than "best_fit" (the default) sorts with plain deviations
                // instead of a fit.
                if (sortAndFilterNode.GetValue("parameter[@name='sort_mode']/@value", "best_fit") != "best_fit")
                {
                    SortMode = EvalMode.Deviations;
                }

                string bezug = filterNode.GetParameter("basis", "reference");
                FilterBase = bezug.TryConvertToFilterBase(FilterBase, (message) =>
                {
                    Workpiece?.Logger.Warn($"{message} is not defined as filterbase option {{D12BD5FF-FA5E-4FC9-862B-5636959E0C9B}}");
                }
            );

                // First fit on the unsorted points, giving involute parameters for classification
                // and sorting.
                EI = KernelMath2.EvolventenFlaeche2002(_Points, measuringRangeDiameter, measuringRangeHeight, SortMode, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref RB, ref ABetabn, ref phiB);
                // On failure it retries from nominal values in Deviations mode. If the retry also
                // fails, the evaluation ends with that error. If it works, SortMode drops to
                // Deviations for the later sort-stage fit.
                if (EI != null)
                {
                    Workpiece?.Logger.Info($"Optimization of involute parameter {(SortMode == EvalMode.FitProfile ? "base radius" : "base helix angle")} not successful! {{AB1FB9F5-266E-4C1F-A62F-3F1FB946CE6E}}");
                    RB = FlankNominals.Rb;
                    ABetabn = FlankNominals.Betabn;
                    phiB = double.NaN;
                    EI = KernelMath2.EvolventenFlaeche2002(_Points, measuringRangeDiameter, measuringRangeHeight, EvalMode.Deviations, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref RB, ref ABetabn, ref phiB);
                    if (EI != null)
                    {
                        return ResultsNode.SetErrorInfo(Workpiece?.Logger, EI.Message, EI.GUID, EI.WorkpieceResult);
                    }
                    SortMode = EvalMode.Deviations;
                };

                // For averaged objects the tooth number is -1. The scan type comes from the
                // results node name ("profile" or "lead") and falls back to classification for
                // other names.
                if (COUNTINGNO_AVG == "AVG")
                {
                    CountingNo = -1;
                    switch (ResultsNode.nodeName)
                    {
                        case "profile":
                            ScanType = ElementMode.Profile;
                            break;

                        case "lead":
                            ScanType = ElementMode.Lead;
                            break;

                        default:
                            ScanType = KernelMath2.PointObjectClassification(_Points, Nominals, measuringRangeDiameter.Length, measuringRangeHeight.Length);
                            break;
                    }
                }
                else
                {
                    ScanType = KernelMath2.PointObjectClassification(_Points, Nominals, measuringRangeDiameter.Length, measuringRangeHeight.Length);
                }

                DoSortPoints();

                int count = _Points.Count();
                // Flags the later point of each neighbouring pair whose original coordinates
                // differ by less than 1E-13 as an outlier; the earlier one stays. For example, if
                // points 4 and 5 coincide, only point 5 is flagged. With zero or one point the
                // loop does nothing.
                for (int j = 1; j < count; j++)
                {
                    if (_Points[j].OriginalXYZ.Distance(_Points[j - 1].OriginalXYZ) < 1E-13)
                    {
                        _Points[j].SetFlags(StatusMask.Outlier);
                    }
                }

                //===========================================================================
                //  Bestimmung des Grundkreises (rb), des Ausgangsdrallwinkels (betabn)
                //===========================================================================     
                EI = KernelMath2.EvolventenFlaeche2002(_Points, measuringRangeDiameter, measuringRangeHeight, SortMode, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref RB, ref ABetabn, ref phiB);

                // Second fit after sorting, with the same nominal Deviations fallback. Unlike the
                // first one, it leaves SortMode unchanged.
                if (EI != null)
                {
                    Workpiece?.Logger.Info($"Optimization of involute parameter {(SortMode == EvalMode.FitProfile ? "base radius" : "base helix angle")} not successful! {{94B888BC-07AC-4BD3-A976-DDF89D27273E}}");
                    RB = FlankNominals.Rb;
                    ABetabn = FlankNominals.Betabn;
                    phiB = double.NaN;
                    EI = KernelMath2.EvolventenFlaeche2002(_Points, measuringRangeDiameter, measuringRangeHeight, EvalMode.Deviations, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref RB, ref ABetabn, ref phiB);
                    if (EI != null)
                    {
                        return ResultsNode.SetErrorInfo(Workpiece?.Logger, EI.Message, EI.GUID, EI.WorkpieceResult);
                    }
                }

                // Runs only when a filter or an eliminate_outliers parameter exists. The order is:
                // set the reference arc, mark the extended range, mark gaps into a new "filter"
                // element, then switch to the configured basis before filtering and outlier
                // removal.
                if (filterNode != null || outlierNode != null)
                {
                    DoSetBogen(TFilterBase.Reference);
                    DoMarkExtRange();

                    IXMLDOMElement gaps_node = ResultsNode.AddElement("filter");
                    EI = GalreriaCommon.DoMarkGaps(_Points, filterNode, gaps_node);
                    DoSetBogen(FilterBase);

                    if (EI == null)
                    {
                        EI =GalreriaCommon.DoFilterAndOutlier(_Points, filterNode, outlierNode, gaps_node, 0);
                    }

                    // The error is always written to the results node. NotEnoughPoints alone does
                    // not return here; it falls through to the usable-point count below.
                    if (EI != null)
                    {
                        ResultsNode.SetErrorInfo(Workpiece?.Logger, EI.Message, EI.GUID, EI.WorkpieceResult);
                        if (EI.WorkpieceResult != WorkpieceResult.NotEnoughPoints)
                        return EI.WorkpieceResult;
                    }

                    // At least one point must remain that carries none of the exclusion flags;
                    // otherwise it returns NotEnoughPoints.
                    if (_Points.Where(item => !item.Status.TestOneFlag(StatusMask.Outside | StatusMask.Gap | StatusMask.Outlier | StatusMask.Skip | StatusMask.Invalid | StatusMask.Outside)).Count() < 1)
                    {
                        return WorkpieceResult.NotEnoughPoints;
                    }
                }
            }

            ////////////////////////////////////////////
            //////// Evaluation performed ////////
            ////////////////////////////////////////////

            if (EvaluationMode == EvalMode.VDIRuleProfileSlope || EvaluationMode == EvalMode.VDIRuleProfileCrowning)
            {
                // Fit pass. The VDI profile rules fit as FitProfile, the VDI and PTB lead rules
                // fit as FitLead, and any other mode fits as itself. Each starts from the
                // parameters the sort stage left, or from nominal values when that stage was
                // skipped.
                EI = KernelMath2.EvolventenFlaeche2002(_Points, measuringRangeDiameter, measuringRangeHeight, EvalMode.FitProfile, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref RB, ref ABetabn, ref phiB);
            }
            else if (EvaluationMode == EvalMode.VDIRuleLead || EvaluationMode == EvalMode.PTB2004RuleLead)
            {
                EI = KernelMath2.EvolventenFlaeche2002(_Points, measuringRangeDiameter, measuringRangeHeight, EvalMode.FitLead, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref RB, ref ABetabn, ref phiB);
            }
            else
            {
                EI = KernelMath2.EvolventenFlaeche2002(_Points, measuringRangeDiameter, measuringRangeHeight, EvaluationMode, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref RB, ref ABetabn, ref phiB);
            }

           // A failed fit pass is not fatal. All fit results become NaN, so phi_base, beta_base
           // and radius_base below are written as NaN.
           if (EI != null)
            {
                Workpiece?.Logger.Info($"Optimization of involute parameter {(SortMode == EvalMode.FitProfile ? "base radius" : "base helix angle")} not successful! {{73769385-FC14-4FF0-A57F-9B947BB7ED29}}");
                RB = double.NaN;
                ABetabn = double.NaN;
                phiB = double.NaN;
                RadiusBaseFit = double.NaN;
                BetaBaseFit = double.NaN;
                PhiBaseFit = double.NaN;
            }
            else
            {
                // Only the parameters freed by the mode are stored; the others keep their earlier
                // value (NaN from construction unless set before).
                PhiBaseFit = phiB;
                if (EvaluationMode == EvalMode.FitProfile || EvaluationMode == EvalMode.FitFlank || EvaluationMode == EvalMode.VDIRuleProfileSlope || EvaluationMode == EvalMode.VDIRuleProfileCrowning)
                    RadiusBaseFit = RB;
                if (EvaluationMode == EvalMode.FitLead || EvaluationMode == EvalMode.FitFlank || EvaluationMode == EvalMode.VDIRuleLead || EvaluationMode == EvalMode.PTB2004RuleLead)
                    BetaBaseFit = ABetabn;
            }

            // radius_base carries the nominal base radius as its rb attribute, so fitted and
            // nominal values sit side by side.
            ResultsNode.SetValue("phi_base", phiB.NormalizeAngle());
            ResultsNode.SetValue("beta_base", ABetabn);
            ResultsNode.SetValue("radius_base", RB).SetAttributeValue("rb", FlankNominals.Rb);

            // Berechnung mit Sollgeometrie
            RB = FlankNominals.Rb;
            // The nominal pass starts again from nominal base radius and helix angle, with phiB
            // unknown, so the deviations refer to nominal geometry and not to the fitted one.
            ABetabn = FlankNominals.Betabn;
            phiB = double.NaN;

            // The VDI and PTB rule modes pass their own mode here; all other modes use Deviations.
            // A failure in this pass ends the evaluation.
            if (EvaluationMode == EvalMode.VDIRuleProfileSlope || EvaluationMode == EvalMode.VDIRuleProfileCrowning || EvaluationMode == EvalMode.VDIRuleLead || EvaluationMode == EvalMode.PTB2004RuleLead)
            {
                EI = KernelMath2.EvolventenFlaeche2002(_Points, measuringRangeDiameter, measuringRangeHeight, EvaluationMode, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref RB, ref ABetabn, ref phiB);
            }
            else
            {
                EI = KernelMath2.EvolventenFlaeche2002(_Points, measuringRangeDiameter, measuringRangeHeight, EvalMode.Deviations, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref RB, ref ABetabn, ref phiB);
            }

            if (EI != null)
            {
                return ResultsNode.SetErrorInfo(Workpiece?.Logger, EI.Message, EI.GUID, EI.WorkpieceResult);
            }

            ResultsNode.SetValue("phi_baseN", phiB.NormalizeAngle());
            // Kept so that later readers can tell whether a nominal-pass angle exists;
            // imported-data paths set it back to NaN.
            PhiBaseTraditional = phiB;

            // Computes each point's unfiltered normal deviation at the nominal RB and ABetabn with
            // the nominal-pass phiB. A failed foot-point call or a status that is not drawable
            // gives NaN instead.
            for (int i = 0; i < _Points.Length; i++)
            {
                IInvolutePointResult pB = new TInvolutePointResult(_Points[i]);

                var worker = KernelMath2.EvolventenFusspunkt(_Points[i].TransformedXYZ, pB, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, RB, ABetabn, phiB);

                if (worker != null || (!StatusMaskExtension.IsDrawStatusOK(pB.Status)))
                {
                    _Points[i].FN_unfiltered = double.NaN;
                    continue;
                }
                _Points[i].FN_unfiltered = pB.FN;
            }

            // F bezogen auf die Auswerterichtung anpassen.
            _Points.Set_F_InDeviationDirection(DeviationDirection);

            // Reached with Unknown only when the sort stage did not run. Classification is then
            // validated, and a rejected scan type ends the evaluation.
            if (ScanType == ElementMode.Unknown)
            {
                ScanType = KernelMath2.PointObjectClassification(_Points, Nominals, measuringRangeDiameter.Length, measuringRangeHeight.Length);
                EI = DoCheckScanType();
                if (EI != null)
                {
                    return ResultsNode.SetErrorInfo(Workpiece?.Logger, EI.Message, EI.GUID, EI.WorkpieceResult);
                }
            }

            // use preset counting number
            int pc = 0;
            // Only numeric counting_no values compute a number. "AVG" fails to parse and is
            // written back unchanged. The default "-1" also parses and goes into the angle
            // calculation without the preset shift.
            if (int.TryParse(COUNTINGNO_AVG, out pc))
            {
                if (pc != -1)
                {
                    // Converts the one-based preset to a zero-based index, shifts it for gap
                    // counting, then returns it to one-based form so it can be compared with the
                    // computed number.
                    pc = Nominals.DoShiftIndex(pc - 1, Nominals.TeethCountingGaps == TCountingType.Gaps, true) + 1;
                }
                double fCountAngle = Nominals.DoCalculateTeethCountingAngle(FlankDirection, phiB, pc, double.NaN);
                // The tooth index comes from the counting angle at phiB. It is shifted back for
                // gap counting and made one-based, and it replaces any preset value.
                CountingNo = Nominals.CalculateCountingIndex(fCountAngle, 0);
                CountingNo = Nominals.DoShiftIndex(CountingNo, Nominals.TeethCountingGaps == TCountingType.Gaps, false) + 1;
                ResultsNode.SetValue(COUNTINGNO, CountingNo);

                // A preset that disagrees with the computed number only logs a warning; the
                // computed number is what gets stored.
                if (pc > 0 && pc != CountingNo)
                {
                    Workpiece.Logger?.Warn($"preset counting number ({pc}) does not match calculated counting number ({CountingNo})");
                }
            }
            else
            {
                ResultsNode.SetValue(COUNTINGNO, COUNTINGNO_AVG);
            }
            // When the workpiece carries complete imported data, the measured points just
            // evaluated are replaced by the matching imported flank line.
            if (Workpiece as CoGearNX is CoGearNX cognx && cognx.MKAData.Complete == true)
                FillupImportedDeviations(cognx.MKAData);
            return 0;
        }

        /// <summary>
        /// Picks the imported flank line matching this object's scan type, flank, tooth number and
        /// position, and rebuilds the points from it. Every shown path returns NoError; problems
        /// are recorded as error info on the results node.
        /// </summary>
        protected virtual WorkpieceResult FillupImportedDeviations(MKAData AImportData)
        {
            // Missing or incomplete import data are reported on the results node, but the
            // evaluation still counts as successful.
            if (AImportData == null || AImportData.Complete == false)
            {
                ResultsNode.SetErrorInfo(Workpiece?.Logger, $"No Import data from {AImportData?.Filename} available.", "{D93C0242-7B1F-410B-A82C-A0F804874D14}", WorkpieceResult.NoMeasurementFile);
                return WorkpieceResult.NoError;
            }

            // look for correct flank pair

            bool isLead = ScanType == ElementMode.Lead;

            // A Left flank reads the Right lists and a Right flank reads the Left lists. Leads use
            // lead topography by default.
            var devInfos = FlankDirection == TFlankDirection.Left? AImportData.LeadTopoRight: AImportData.LeadTopoLeft;
            if (isLead == false)
            {
                // Profiles use profile topography. An object marked specific="main" with
                // intersection="1" uses the separate profile lists instead, and leads have the
                // same special case for the lead lists.
                devInfos = FlankDirection == TFlankDirection.Left? AImportData.ProfileTopoRight: AImportData.ProfileTopoLeft;
                // apply specials
                if (ResultsNode.GetAttributeValue("specific") == "main" &&
                    ResultsNode.GetAttributeValue("intersection") == "1")
                {
                    // special: use hardcoded MKA profiles, instead of MKA profile topo
                    devInfos = FlankDirection == TFlankDirection.Left?AImportData.ProfilesRight:AImportData.ProfilesLeft;
                }
            }
            else if (ResultsNode.GetAttributeValue("specific") == "main" &&
                    ResultsNode.GetAttributeValue("intersection") == "1")
                {
                // similar special for leads
                devInfos = FlankDirection == TFlankDirection.Left?AImportData.LeadsRight:AImportData.LeadsLeft;
                }

            double position = ResultsNode.GetAttributeValue("measposition", double.NaN);
            
            // Lead positions are stored as diameters but compared in the imported profile-scale
            // units. They are converted using the nominal base diameter and the working-length
            // basis.
            if (isLead)
            {
                // convert diameter to profile scale
                position = position.ConvertDiameterToProfileScale(FlankNominals.Rb *2, TProfileBase.WorkingLength);
            }

            // Matches on tooth number and on position within 0.1. The query is deferred, so each
            // Count() and First() below evaluates it again.
            var tmp1 = devInfos.Where(line => line.CountingNo == this.CountingNo && 
            line.AverageLinePosition.IsEqual(position, 0.1));

            // point deviations are in MKA data coordinate system
            if (tmp1.Count() > 1)
            {
                ResultsNode.SetErrorInfo(Workpiece?.Logger, $"Multiple scan objects on teeth no. {CountingNo} from {AImportData.Filename} available.", "{3A0FB5CD-44B7-46E6-AF17-80B3D2AC7189}", WorkpieceResult.UploadFileInconsistency);
            }
            if (tmp1.Count() == 0)
            {
                ResultsNode.SetErrorInfo(Workpiece?.Logger, $"No scan objects on teeth no. {CountingNo} from {AImportData.Filename} available.", "{3A0FB5CD-44B7-46E6-AF17-80B3D2AC7189}", WorkpieceResult.UploadFileInconsistency);
            }
            else
            {
                // The scale factor depends on the second value read for key 183, so that entry
                // must hold at least two values. A value of 1.0 gives 1/cos(Betabn) (for Betabn =
                // 0.5 rad, about 1.139), 2.0 gives 1/tan(Betabn), and anything else keeps 1.
                double sc = 1.0;
                var WTLFactor = AImportData.ReadAllDoubleFromKey(183);
                if(WTLFactor[1] == 1.0)
                {
                    sc = 1.0/Math.Cos(FlankNominals.Betabn);
                }
                if (WTLFactor[1] == 2.0)
                {
                    sc = 1.0/Math.Tan(FlankNominals.Betabn);
                }

                var obj = tmp1.First();

                // The reference position for the polynomial offset is the mean of the regression
                // range. It comes from the opposite-named side to the flank, in the section's axis
                // (L for profiles, Z for leads).
                double av_pos = 0.0;
                if (obj.FlankDirection == TFlankDirection.Left)
                {
                    av_pos = (obj.SectionType == "profile")?AImportData.L_RegressionRight.Mean:AImportData.Z_RegressionRight.Mean;
                }
                else
                {
                    av_pos = (obj.SectionType == "profile")?AImportData.L_RegressionLeft.Mean:AImportData.Z_RegressionLeft.Mean;
                }

                WritePointResultsFromImportedData(tmp1.First(), av_pos, FlankNominals.Rb, FlankNominals.Betabn, sc);

                // Imported deviations are already transverse, so they are converted only for
                // another deviation direction.
                if (DeviationDirection != TDeviationDirection.Transverse)
                    _Points.Set_F_InDeviationDirection(DeviationDirection);

                PhiBaseTraditional = double.NaN;
                WriteImportedTechnologyInfo(AImportData, obj);

                // in order to avoid absolute filenames beeing stored filter out the name.
                int last_start = AImportData.Filename.LastIndexOfAny(new char[] { '/', '\\' } ) + 1;
                // Only the file name is stored: LastIndexOfAny returns -1 without a separator, so
                // the whole name is kept. For "dir/sub/data.txt" the start is 8 and "data.txt"
                // remains. Setting this attribute makes later resets, evaluations and point
                // storage skip.
                ResultsNode.SetAttributeValue("mka_data", AImportData.Filename.Substring(last_start));
                return WorkpieceResult.NoError;
            }

            // Without a match the object ends up with no points and the name "no import".
            _Points = new TInvolutePointResult[0];
            ResultsNode.SetAttributeValue("name", "no import");
            return WorkpieceResult.NoError;

            }

        /// <summary>
        /// Writes probe, filter and scan technology entries marked immutable for an imported flank
        /// line. points_count reads Points, so the points must be written first.
        /// </summary>
        private void WriteImportedTechnologyInfo(MKAData AImportData, TFlankDeviationInfo pointDeviations)
        {
            ResultsNode.GetNodeExt("probe_diameters", true, true).SetAttributeValue("immutable", "yes")
                .SetValue("probe_diameter", AImportData.ProbeDiameterScan).SetAttributeValue("immutable", "yes");

            var filterNode = ResultsNode.GetNodeExt("filter", true, true);

            // The wtl value is the profile factor times the evaluation length of the
            // opposite-named side. That is L for profiles and Z for leads, and the same profile
            // factor is used for both.
            if (pointDeviations.SectionType == "profile")
            {
                filterNode.SetValue("wtl", AImportData.WTLFactor_Profile * 
                    (FlankDirection == TFlankDirection.Right?AImportData.L_ProfileLeft.Length: AImportData.L_ProfileRight.Length));
            }
            else
            {
                filterNode.SetValue("wtl", AImportData.WTLFactor_Profile * 
                    (FlankDirection == TFlankDirection.Right?AImportData.Z_LeadLeft.Length: AImportData.Z_LeadRight.Length));
            }

            var probes = ResultsNode.GetNodeExt("technology[@immutable='yes']", true, true);
            if (pointDeviations.SectionType == "profile")
            {
                var item = probes.AddElement("item");
                // Scan velocity comes from key 185 for profiles and key 184 for leads; other
                // section types write none.
                item.SetAttributeValue("type", "scan_velocity").SetAttributeValue("value", AImportData.ReadFirstDoubleFromKey(185));
            }

            if (pointDeviations.SectionType == "lead")
            {
                var item = probes.AddElement("item");
                item.SetAttributeValue("type", "scan_velocity").SetAttributeValue("value", AImportData.ReadFirstDoubleFromKey(184));
            }
            {
                var item = probes.AddElement("item");
                item.SetAttributeValue("type", "scan_path").SetAttributeValue("value", "ap");
            }
            {
                var item = probes.AddElement("item");
                item.SetAttributeValue("type", "scan_mode").SetAttributeValue("value", "4x");
            }

            {
                var item = probes.AddElement("item");
                item.SetAttributeValue("type", "points_count").SetAttributeValue("value", this.Points.Count);
            }
            {
                var item = probes.AddElement("item");
                item.SetAttributeValue("type", "points_distribution").SetAttributeValue("value", "rd");
            }
        }

        /// <summary>
        /// Builds a result object directly from one imported flank line. It sets link, direction
        /// and tooth number, marks main sections, names the object after its position and writes
        /// points, technology info and the source file name. Unlike FillupImportedDeviations, it
        /// uses the imported base radius and helix angle and a scale factor of 1.
        /// </summary>
        public void InitialiseWithImportedDeviations(TFlankDeviationInfo AFlankDeviationInfo, string ALinkname, MKAData AMKAData)
        {
            ResultsNode.SetAttributeValue("link", ALinkname);
            ResultsNode.SetAttributeValue("direction", AFlankDeviationInfo.FlankDirection.ConvertToString());
            FlankDirection = AFlankDeviationInfo.FlankDirection;
            ResultsNode.SetValue("counting_no", AFlankDeviationInfo.CountingNo);
            CountingNo = AFlankDeviationInfo.CountingNo;
            ImportData = AFlankDeviationInfo;
            double pos = AFlankDeviationInfo.AverageLinePosition;
            // A profile whose position equals Z00 exactly is marked as the main section.
            if (pos == AMKAData.Z00 && AFlankDeviationInfo.SectionType == "profile")
            {
                ResultsNode.SetAttributeValue("specific", "main");
            }

            if((this is TGearProfile) == true)
            {
                ResultsNode.SetValue("z00", AFlankDeviationInfo.AverageLinePosition)
                           .SetAttributeValue("immutable", "yes");
            }

            // For leads the r00 of the opposite-named side is stored. The position is converted to
            // a diameter, and the lead is the main one when that diameter equals 2·r00 within
            // 1E-7.
            if (AFlankDeviationInfo.SectionType == "lead")
            {
                double r00 = FlankDirection==TFlankDirection.Right?AMKAData.R00Left:AMKAData.R00Right;
                ResultsNode.SetValue("r00", r00)
                           .SetAttributeValue("immutable", "yes");

                pos = pos.ConvertProfileScaleToDiameter(AMKAData.Rb*2.0, TProfileBase.WorkingLength);

                if (pos.IsEqual(2.0*r00, 1E-7))
                {
                    ResultsNode.SetAttributeValue("specific", "main");
                }
             }

            // The object name is the position to four significant digits: a diameter for leads,
            // the raw imported position for profiles.
            string fns = pos.TruncateToSignificantDigits(4);
            ResultsNode.SetAttributeValue("name", fns);

            var   av_pos = 0.0;
            if (AFlankDeviationInfo.FlankDirection == TFlankDirection.Left)
            {
                av_pos = (AFlankDeviationInfo.SectionType == "profile")?AMKAData.L_RegressionRight.Mean:AMKAData.Z_RegressionRight.Mean;
            }
            else
            {
                av_pos = (AFlankDeviationInfo.SectionType == "profile")?AMKAData.L_RegressionLeft.Mean:AMKAData.Z_RegressionLeft.Mean;
            }

            WritePointResultsFromImportedData(AFlankDeviationInfo, av_pos, AMKAData.Rb, AMKAData.Betabn);

            PhiBaseTraditional = double.NaN;
            WriteImportedTechnologyInfo(AMKAData, AFlankDeviationInfo);

            // in order to avoid absolute filenames beeing stored filter out the name.
            int last_start = AMKAData.Filename.LastIndexOfAny(new char[] { '/', '\\' } ) + 1;
            ResultsNode.SetAttributeValue("mka_data", AMKAData.Filename.Substring(last_start));
        }

        /// <summary>
        /// Fits a regression polynomial to points with positive weight only. The x value is
        /// Position[0] for profiles and Position[1] for leads. Each point's deviation is its
        /// original deviation minus the polynomial at ARefpos, times AScal, and this is done for
        /// every point, weighted or not.
        /// </summary>
        private void WritePointResultsFromImportedData(TFlankDeviationInfo AFlankDeviationInfo, double ARefpos, double ARb, double ABetabn, double AScal = 1.0)
        {
            TFlankPointDeviation[] p1 = AFlankDeviationInfo?.FlankPointDeviations;
            int nCount = p1.Count();
            _Points = new TInvolutePointResult[nCount];
            TVector3D vParam;
            CommonMath.RegressionFunc2D(p1.Where(pt => pt.Weight > 0.0).Select(pt => new TVector2D((AFlankDeviationInfo.SectionType=="profile")?pt.Position[0]:pt.Position[1], pt.Deviation)).ToArray(), out vParam,true, true, false);
            var refpol = ARefpos.PolynomValue(vParam);

            for (int idx = 0; idx < nCount;idx++)
                {
                _Points[idx] = new TInvolutePointResult();
                _Points[idx].F = (p1[idx].OriginalDeviation - refpol)*AScal;

                // FN is the deviation projected by cos(ABetabn); at ABetabn = 0 it equals F.
                _Points[idx].FN = _Points[idx].F *Math.Cos(ABetabn);

                // Calculate Alpha from Rb and L according to formular L = Rb * tan(Alpha). Solve for Alpha.
                //    Alpha = Atan(L/Rb)
                _Points[idx].Alpha = Math.Atan(p1[idx].Position[0]/ARb);

                // store position value as zeta.
                _Points[idx].Zeta = p1[idx].Position[1];

                _Points[idx].ResetStatus(p1[idx].Status);

                // The nominal radius Rb/cos(Alpha) undoes Alpha = atan(L/Rb). With ARb = 40 and L
                // = 10 it is about 41.23, so DoStorePoints writes d ≈ 82.46.
                _Points[idx].NominalXYZ = new TVector3D(ARb/Math.Cos(_Points[idx].Alpha), 0,_Points[idx].Zeta);
            }
        }

        /// <summary>
        /// Always writes a measuring_points element with the point count. For imported objects it
        /// stops there. Otherwise it writes each point only when AStoreAllPoints is set, with f
        /// signed by Option_MaterialDirection.
        /// </summary>
        protected override void DoStorePoints(bool AStoreAllPoints)
        {
            int nCount = _Points.Length;
            IXMLDOMNode measuringPoints = ResultsNode.AddElement("measuring_points").SetAttributeValue("pointscount", nCount);
            string MKA = ResultsNode.GetAttributeValue("mka_data");
            if (MKA.Length > 0)
                return;

            if (AStoreAllPoints)
            {

                for (int i = 0; i < nCount; i++)
                {
                    TInvolutePointResult pres = _Points[i];
                    // Ly = tan(Alpha)·Rb reverses the Alpha computation, and d is twice the
                    // nominal radius.
                    measuringPoints.AddElement("point")
                                    .SetAttributeValue("x", pres.OriginalXYZ.X)
                                    .SetAttributeValue("y", pres.OriginalXYZ.Y)
                                    .SetAttributeValue("z", pres.OriginalXYZ.Z)
                                    .SetAttributeValue("rT", pres.TasterRadius)
                                    .SetAttributeValue("Ly", Math.Tan(_Points[i].Alpha) * Nominals.Rb)
                                    .SetAttributeValue("d", pres.NominalXYZ.Radius * 2)
                                    .SetAttributeValue("h", pres.Zeta)
                                    .SetAttributeValue("f", Option_MaterialDirection * pres.F)
                                    .SetAttributeValue("status", pres.Status.ToString());
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the fitted base parameters in the target coordinate system. It runs the basic
        /// evaluation first if needed, and it uses the cached results when the target is
        /// ExtTransformation. Otherwise it refits transformed copies, so _Points and the cached fit
        /// results stay unchanged.
        /// </summary>
        public WorkpieceResult CalculateFlankParameters(ITransformation ATargetTransformation, out double APhiBaseFit, out double ARadiusBaseFit, out double ABetaBaseFit)
        {
            ARadiusBaseFit = double.NaN;
            ABetaBaseFit = double.NaN;
            APhiBaseFit = double.NaN;

            EvaluationSteps validation = default(EvaluationSteps);
            if (EvaluationStatus.HasFlag(EvaluationSteps.Basic) == false)
                DoEvaluation(EvaluationStage.Basic, out validation);

            // This also catches both transformations being null, so the later branch without
            // ExtTransformation always has a non-null target.
            if (ATargetTransformation == ExtTransformation)
            {
                ARadiusBaseFit = RadiusBaseFit;
                ABetaBaseFit = BetaBaseFit;
                APhiBaseFit = PhiBaseFit;
                return WorkpieceResult.NoError;
            }

            // transform points into ATargetTransformation coordinate system or raw data system (if nullable)
            TInvolutePointResult[] pntlist = new TInvolutePointResult[_Points.Length];

            for (int i = 0; i < _Points.Length; i++)
            {
                pntlist[i] = new TInvolutePointResult(_Points[i]);
            }


            // apply coordinate transformations
            //
            for (int i = 0; i < pntlist.Length; i++)
            {
                // transformation to raw data is required, if the external- and the internal transformation are not null.
                // if one of the transformation it null, the flank line coordinates are transformed into the same system.
                if (ExtTransformation != null)
                {
                    // Points are first mapped back through the inverse external transformation.
                    // They then go into the target system, or stay in raw coordinates when the
                    // target is null.
                    if (ATargetTransformation != null)
                        pntlist[i].XYZ = ATargetTransformation.Transform(ExtTransformation.InversTransform(pntlist[i].XYZ));
                    else
                        pntlist[i].XYZ = ExtTransformation.InversTransform(pntlist[i].XYZ);
                }
                else
                {
                    pntlist[i].XYZ = ATargetTransformation.Transform(pntlist[i].XYZ);
                }
            }

            // extract profile measuring points
            WorkpieceResult WC;
            if ((WC = DoGetActiveTestRange(out TInterval DiameterRange, out TInterval Abw2)) != WorkpieceResult.NoError)
                return WC;

            DiameterRange.Normalize();
            Abw2.Normalize();

            // recalculate points
            // get necessary information
            double Betab = Nominals.Betabn;
            double rb = Nominals.Rb;

            // The refit starts from nominal base radius and helix angle with an unknown angle. Any
            // fit failure is reported as NotEnoughPoints.
            double RB = rb;
            double fPhiBase = double.NaN;

            if (KernelMath2.EvolventenFlaeche2002(pntlist, DiameterRange, Abw2,
                EvaluationMode, FlankDirection,
                Nominals.InternalExternal,
                Nominals.NominalOrientation,
                ref RB, ref Betab, ref fPhiBase) != null)
                return WorkpieceResult.NotEnoughPoints;

            // As in DoBasicEvaluation, the angle is always returned, while radius and helix angle
            // are returned only for the modes that free them.
            APhiBaseFit = fPhiBase;

            // store base radius for further calculations
            if (EvaluationMode == EvalMode.FitProfile ||
                EvaluationMode == EvalMode.FitFlank)
                ARadiusBaseFit = RB;


            // store base rotation angle for further calculations
            if (EvaluationMode == EvalMode.FitLead ||
                EvaluationMode == EvalMode.FitFlank)
                ABetaBaseFit = Betab;

            return WorkpieceResult.NoError;
}

        #region ScanningTester Interface

        /// <summary>
        /// Reports one point's roll angle, height, roll length and status. A missing point array or
        /// an index outside it gives NaN values, Outside status and InvalidIndex.
        /// </summary>
        CommonResult IInvolutePointResultsNX.GetResultsFn(int AIndex,
            out double AAlpha,
            out double AZeta,
            out double ALy,
            out StatusMask AStatus)
        {

            if (_Points == null || AIndex < 0 || AIndex >= _Points.Length)
            {
                AAlpha = double.NaN;
                AZeta = double.NaN;
                ALy = double.NaN;
                AStatus = (StatusMask)StatusMask.Outside;
                return CommonResult.InvalidIndex;

            }

            TInvolutePointResult pnt = _Points[AIndex];

            AAlpha = pnt.Alpha;
            AZeta = pnt.Zeta;
            ALy = Math.Tan(pnt.Alpha) * Nominals.Rb; // BaseRadius);
            AStatus = pnt.Status;

            return CommonResult.NoError;
        }

        /// <summary>
        /// Gives one point's current XYZ with the flank and the zero-based tooth index. Defaults
        /// are written first, so a null entry returns NoError with NaN coordinates and tooth index
        /// -1.
        /// </summary>
        CommonResult ICopyGaugePointsNX.GetWorkingPoint(int AIndex, 
                                                    out double AX,
                                                    out double AY,
                                                    out double AZ,
                                                    out TFlankDirection AFlankDirection,
                                                    out int AToothIndex)
        {
            AX = double.NaN;
            AY = double.NaN;
            AZ = double.NaN;
            AFlankDirection = TFlankDirection.Right;
            AToothIndex = -1;

            if (_Points == null )
            {
                return CommonResult.InvalidIndex; // not found
            }
            if(AIndex < 0 || AIndex >= _Points.Count())
            {
                return CommonResult.InvalidIndex; // not found
            }

            TInvolutePointResult pnt = _Points?[AIndex];
            if(pnt == null )
                return CommonResult.NoError;

            AX = pnt.XYZ.X;
            AY = pnt.XYZ.Y;
            AZ = pnt.XYZ.Z;
            AFlankDirection = FlankDirection;
            AToothIndex = CountingNo - 1;

            return CommonResult.NoError;
        }


        /// <summary>
        /// Answers only for this object's tooth number and flank. Other requests get a null
        /// collection with NoError, so callers must check for null and not for the result code.
        /// </summary>
        public CommonResult GetFlankPoints(int ACounting, TFlankDirection AFlankDirection,
            out IPointResultsNX ACollectPointsNX,
            TInterval ADiameterRange,
            TInterval AHeightRange)
        {
            if (CountingNo != ACounting || FlankDirection != AFlankDirection)
            {
                ACollectPointsNX = null;
                return CommonResult.NoError;
            }
            ACollectPointsNX = _Points.GetPoints(ADiameterRange, AHeightRange);
            return CommonResult.NoError;
        }

        #endregion

        #region ICompositeDeviations Interface
        /// <summary>
        /// No offset is applied to the composite deviations.
        /// </summary>
        public double Offset { get => (double)0; }

        /// <summary>
        /// Both counts read the same waviness list.
        /// </summary>
        public int DeviationsCount => WavinessDeviations?.Count ?? 0;
        public int WavinessDeviationsCount => WavinessDeviations?.Count ?? 0;

        /// <summary>
        /// The waviness value is the deviation minus the remaining deviation. For Deviation 3.0 and
        /// RemainingDeviation 1.2 it is 1.8.
        /// </summary>
        public CommonResult GetDeviations(int AIndex, out double Position, out double Deviation, out double ShortTermDeviation, out double WavinessValue, out int ID, out StatusMask AStatus)
        {
            if (WavinessDeviations is List<TCompositeDeviation> l && 0 <= AIndex && AIndex < l.Count)
            {
                TCompositeDeviation dev = l[AIndex];
                Position = dev.Position;
                Deviation = dev.Deviation;
                ShortTermDeviation = dev.ShortWaveDeviation;
                WavinessValue = dev.Deviation - dev.RemainingDeviation;
                ID = dev.ScanID;
                AStatus = dev.Status;
                return CommonResult.NoError;
            }

            Position = double.NaN;
            Deviation = double.NaN;
            ShortTermDeviation = double.NaN;
            WavinessValue = double.NaN;
            ID = -1;
            AStatus = (StatusMask)StatusMask.Invalid;

            return CommonResult.InvalidIndex;
        }

        /// <summary>
        /// Point counts are given only for this object's own ID; any other ID gives 0.
        /// </summary>
        public int ObjectPointCount(int AObjectID)
        {
            if (AObjectID == ID)
            {
                return OriginalDeviations?.Count ?? 0;
            }
            return 0;
        }

        /// <summary>
        /// It returns values only when the ID is this object's and the index lies within the
        /// original deviations; otherwise it returns NaN, Invalid status and InvalidIndex.
        /// </summary>
        public CommonResult GetObjectPointDeviations(int AObjectID, int AIndex, out double Position, out double Deviation, out StatusMask AStatus)
        {
            if ((AObjectID == ID) && (AIndex >= 0) && OriginalDeviations != null && AIndex < OriginalDeviations.Count)
            {
                TObjectPointDeviation dev = OriginalDeviations[AIndex];
                Position = dev.Position;
                Deviation = dev.Deviation;
                AStatus = dev.Status;
                return CommonResult.NoError;
            }

            Position = double.NaN;
            Deviation = double.NaN;
            AStatus = (StatusMask)StatusMask.Invalid;

            return CommonResult.InvalidIndex;
        }

        /// <summary>
        /// Same as GetDeviations without the short-wave component; it has the same index rules and
        /// defaults.
        /// </summary>
        public CommonResult GetWavinessDeviations(int AIndex, out double Position, out double Deviation, out double WavinessValue, out int ID, out StatusMask AStatus)
        {
            if (WavinessDeviations is List<TCompositeDeviation> l && 0 <= AIndex && AIndex < l.Count)
            {
                TCompositeDeviation dev = l[AIndex];
                Position = dev.Position;
                Deviation = dev.Deviation;
                WavinessValue = dev.Deviation - dev.RemainingDeviation;
                ID = dev.ScanID;
                AStatus = dev.Status;
                return CommonResult.NoError;
            }

            Position = double.NaN;
            Deviation = double.NaN;
            WavinessValue = double.NaN;
            ID = -1;
            AStatus = (StatusMask)StatusMask.Invalid;

            return CommonResult.InvalidIndex;
        }
        #endregion
    }
}
