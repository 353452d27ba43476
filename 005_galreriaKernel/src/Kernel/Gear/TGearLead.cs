/*
 * Evaluates a gear flank scanned along the face width, relating each point's deviation F to its
 * nominal height Z. Initialisation reads the height range definitions and the fit-compatibility
 * option. Preparation then derives the mean scan radius R00, the reference height and the roll
 * angle. The additional evaluation fits regressions of F over Z and runs the Fbeta, fHbeta and
 * ffbeta tasks on them. RangeDefinitions is set only in DoInit_ReadEvaluationInfo, so every later
 * method that reads it depends on initialisation having run first.
 */
using System;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
    public class TGearLead : TGearSurfacePointobject, IMeasuringPointsObjectNX
    {
        /// <summary>
        /// Height ranges read from the evaluation node; the entry of type Base is the main range
        /// used by preparation, active-range checks, the cutter-valley evaluation and nominal
        /// corrections.
        /// </summary>
        protected TLeadRangeDefinitions RangeDefinitions;

        #region Static Methods

        /// <summary>
        /// Sort key for DoSortPoints: points are ordered by nominal Z, i.e. along the face width.
        /// </summary>
        public static double PointSortingAccessFunc(TInvolutePointResult AItem) => AItem.NominalXYZ.Z;

        #endregion

        #region Construction and destruction
        public TGearLead(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TGearNominals AGearNominals, string AName = "lead")
            : base(AWorkpiece, AObjectManager, AGearNominals, AName)
        {
            // Default mode; DoInit_ReadEvaluationInfo may replace it according to the
            // fit_compatibility option.
            EvaluationMode = EvalMode.FitLead;
        } //Constructor

        protected TGearLead(TGearLead ASourceObject)
            : base(ASourceObject)
        {
            // The copy gets FitLead regardless of the source's mode, just as a newly constructed
            // object does.
            EvaluationMode = EvalMode.FitLead;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Set in DoPrepareEvaluation from the Mean of the base range's Z interval.
        /// </summary>
        public override double ReferenceHeight { get; protected set; }

        /// <summary>
        /// Mean radial distance of the measuring points from the Z axis; it stays NaN when there
        /// are no measuring points.
        /// </summary>
        public double R00 { get; private set; } = double.NaN;

        #endregion

        #region Protected methods
        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            WorkpieceResult result;
            if ((result = base.DoInit_ReadEvaluationInfo()).IsNotOK()) return result;
            RangeDefinitions = new TLeadRangeDefinitions(Nominals.FaceWidth);
            // A failed read is passed to HandleError, and initialisation stops only if that call
            // returns a not-OK result.
            if (!RangeDefinitions.ReadRanges(EvaluationNode))
                if ((result = HandleError(RangeDefinitions)).IsNotOK()) return result;

            // "ptb_2004" selects the PTB rule, and "best_fit" keeps the mode already set (FitLead
            // from the constructor). Any other value, including the default "vdi" used when the
            // option is absent, selects the VDI rule.
            switch (EvaluationNode.GetNode("options").GetOption("fit_compatibility", "vdi"))
            {
                case "ptb_2004":
                    EvaluationMode = EvalMode.PTB2004RuleLead;
                    break;
                case "best_fit":
                    break;
                default:
                    EvaluationMode = EvalMode.VDIRuleLead;
                    break;
            }

            return WorkpieceResult.NoError;
        } //DoInit_ReadEvaluationInfo

        protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
        {
            WorkpieceResult result;
            if ((result = base.DoPrepareEvaluation(AEvaluationStage)).IsNotOK())
                return result;

            DoStoreAveragePosition();
            var main_rangeDefinition = RangeDefinitions.Find(item => item.Type == RangeSpecific.Base);
            if (main_rangeDefinition is null)
                return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "missing evaluation_main_range", "{A6720B47-4564-47AB-97FF-6FB284062A97}", WorkpieceResult.InvalidEvaluationInformation);
            ReferenceHeight = main_rangeDefinition.Z.Mean;
            // With no measuring points R00 is NaN, so the roll angle derived here is computed from
            // NaN.
            ReferenceRollAngle = R00.ConvertDiameterToProfileScale(FlankNominals.Rb, TProfileBase.WorkingLength);
            return WorkpieceResult.NoError;
        } //DoPrepareEvaluation

        /// <summary>
        /// Regressions of the ranges over the deviations along the height, and the lead tasks on them.
        /// </summary>
        protected override WorkpieceResult DoAdditionalEvaluations()
        {
            WorkpieceResult result;
            // When _Points is null the base result, which is OK at this point, is returned and no
            // regressions are stored.
            if ((result = base.DoAdditionalEvaluations()).IsNotOK() || _Points == null)
                return result;
            var regressions = new TLeadRangeRegressions(RangeDefinitions);
            // Only points with a real F and none of the Invalid, Skip or Outlier flags are used;
            // they become (Z, F) pairs sorted by Z for the regressions.
            var points = _Points.Where(p => !double.IsNaN(p.F) && !p.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Skip | StatusMask.Outlier))
                .Select(p => new TVector2D(p.NominalXYZ.Z, p.F)).OrderBy(p => p.X).ToArray();
            var error = regressions.CalculateRegressions(points, _RegressionWithWeight);
            if (error != null)
                return ResultsNode.SetErrorInfo(Workpiece?.Logger, error.Message, error.GUID, error.WorkpieceResult);
            regressions.Store(ResultsNode);

            // Each enabled task is dispatched on its exact type string; unknown types are ignored.
            // fHbeta additionally gets the face width.
            foreach (var task in EvaluationNode.GetNodes("tasks/task").WhereIsEnabled())
            {
                switch (task.GetAttributeValue("type", ""))
                {
                    case "calculate Fbeta":
                        GalreriaHelix.DoCalculate_Fhelix(this, regressions, task, "Fbeta");
                        break;
                    case "calculate fHbeta":
                        GalreriaHelix.DoCalculate_fHhelix(this, Nominals.FaceWidth, regressions, task, "fHbeta");
                        break;
                    case "calculate ffbeta":
                        GalreriaHelix.DoCalculate_ffhelix(this, regressions, task, "ffbeta");
                        break;
                }
            }
            return WorkpieceResult.NoError;
        }

        void DoStoreAveragePosition()
        {
            // For example, points at (3, 4, z) and (6, 8, z) have radii 5 and 10, giving R00 =
            // 7.5; with no points neither R00 nor "r00" is written.
            var npt = MeasuringPoints.Count;
            if (npt > 0)
            {
                var s = 0.0;
                for (var i = 0; i < npt; i++)
                    s += CommonMath.Hypot(MeasuringPoints[i].XYZ[0], MeasuringPoints[i].XYZ[1]);
                R00 = s / npt;
                ResultsNode.SetValue("r00", R00);
            }
        }

        #region Cuttervalley Calculation

        /// <summary>
        /// Returns null when the base range is missing or the calculation fails, so callers must
        /// check for null.
        /// </summary>
        public TCuttervalleyInfoCache DoCuttervalleyEvaluation()
        {
            var main_rangeDefinition = RangeDefinitions.Find(item => item.Type == RangeSpecific.Base);
            if (main_rangeDefinition is null) return null;
            // Points are limited to those whose Zeta lies inside the base range.
            var points = _Points.Where(pt => !pt.Status.TestOneFlag(StatusMask.Outlier ^ StatusMask.Invalid)
                                             && main_rangeDefinition.Z.IsIncluding(pt.Zeta)).ToArray();

            // phi_baseN is read back from the results node and is NaN if it has not been stored.
            var calculator = new TCuttervalleyInfoCache(this, points, main_rangeDefinition.Z.Length,
                ResultsNode.GetValue("phi_baseN", double.NaN), CountingNo, FlankDirection);
            if (calculator.Calculate().IsNotOK()) return null;
            return calculator;
        } //DoCuttervalleyEvaluation
        #endregion

        internal override WorkpieceResult DoGetActiveTestRange(out TInterval ARadiusInterval, out TInterval AMainHeightInterval)
        {
            // Both outputs are assigned first so that every early return leaves them defined.
            ARadiusInterval = default;
            AMainHeightInterval = default;

            var main_rangeDefinition = RangeDefinitions.Find(item => item.Type == RangeSpecific.Base);
            if (main_rangeDefinition is null)
                return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "missing evaluation_main_range", "{A6720B47-4564-47AB-97FF-6FB284062A97}", WorkpieceResult.InvalidEvaluationInformation);

            ARadiusInterval = new TInterval(Nominals.RootRadius, Nominals.TipRadius);
            ARadiusInterval.Expand(Nominals.Rb); // to deal with falsely oriented ccw flank 
            // Spread receives half the current length, e.g. 5 for an interval from 40 to 50.
            ARadiusInterval.Spread(ARadiusInterval.Length / 2.0);
            // A length at or below 1e-13 is treated as degenerate and reported as an invalid main
            // range.
            if (ARadiusInterval.Length <= 1e-13)
                return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "invalid evaluation_main_range", "{70EB22B9-D3E0-4166-936F-2A1E3585FD46}", WorkpieceResult.InvalidEvaluationInformation);

            AMainHeightInterval = new TInterval(main_rangeDefinition.Z.Start, main_rangeDefinition.Z.End);
            if (AMainHeightInterval.Length <= 1e-13)
                return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "invalid evaluation_main_range", "{0E626A91-502A-40C6-B1D3-67A959F5960C}", WorkpieceResult.InvalidEvaluationInformation);

            return WorkpieceResult.NoError;
        } //DoGetActiveTestRange

        protected override void DoMarkExtRange()
        {
            // Builds the union of all range heights (the same window GetExtInterval returns);
            // points whose nominal Z lies outside it are flagged Outside.
            var window_height = new TInterval();
            foreach (var definition in RangeDefinitions)
            {
                window_height.Expand(definition.Z.End);
                window_height.Expand(definition.Z.Start);
            }

            foreach (var pt in _Points)
                if (!window_height.IsIncluding(pt.NominalXYZ[2]))
                    pt.SetFlags(StatusMask.Outside);
        } //DoMarkExtRange

        protected override void DoSetBogen(TFilterBase AFilterBase)
        {
            double rb = FlankNominals.Rb;
            double betabn = FlankNominals.Betabn;
            var warning = false;
            // Each filter base maps to one FilterMode; any other value calls nothing and leaves
            // warning false.
            switch (AFilterBase)
            {
                case TFilterBase.Reference:
                    warning = _Points.SetBogen(FilterMode.fmFilterHeight, rb, betabn);
                    break;
                case TFilterBase.CurvePath:
                    warning = _Points.SetBogen(FilterMode.fmFilterProjectedLead, rb, betabn);
                    break;
                case TFilterBase.ContactPath:
                    warning = _Points.SetBogen(FilterMode.fmFilterContactPath, rb, betabn);
                    break;
            }

            if (warning) Workpiece?.Logger.Warn($"Lead Scan ID: {ID} has measuring points with distances below 1E-7 mm. Some points marked as outlier {{10A3B609-5480-4565-9C5C-D2BCEE1C9E4B}}");

            // The scan type is checked only after the filter setting; a mismatch records an error
            // in the results but does not stop this method.
            if (ScanType == ElementMode.TransverseProfile ||
                ScanType == ElementMode.AxialProfile)
                DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "Mismatch lead scan <==> profile scan!", "{F3D54242-8EA7-4C9F-86B0-5043423EE888}", (WorkpieceResult)0xFFFFFFF);
            else if (ScanType != ElementMode.Lead)
                DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "Lead scan does not match cylinder line!", "{B3E586C8-F62A-4F1F-AB02-10DEC50F01AE}", (WorkpieceResult)0xFFFFFFF);
        } //DoSetBogen
        protected override WorkpieceResult DoSortPoints()
        {
            _Points.SortPoints(PointSortingAccessFunc, Charakteristic);
            return WorkpieceResult.NoError;
        }

        protected override void SetIntervalStatus(TInterval diameterInterval, TInterval heightInterval, StatusMask mask)
        {
            // A NaN height interval or an empty mask changes nothing; otherwise every point whose
            // nominal Z is outside the interval receives the mask.
            if (heightInterval.IsNaN || mask == 0) return;
            foreach (var pt in _Points)
                if (!pt.NominalXYZ.Z.IsInInterval(heightInterval))
                    pt.SetFlags(mask);
        } //SetIntervalStatus

        protected override TErrorInfo DoCheckScanType()
        {
            // Null means the scan is a lead scan and no error is reported.
            if (ScanType != ElementMode.Lead)
                return new TErrorInfo("Lead scan does not match cylinder line!", "{87F80DAA-BAB2-4597-8232-D516BB15BAB1}", (WorkpieceResult)0x0FFFFFFF);
            else
                return null;
        }
        #endregion

        /// <summary>
        /// Returns the polynomial value at the point's Zeta that a composite mode subtracts. The
        /// nominal modes use the base range's modification regressions; if the base range is
        /// missing they log an error and return 0. Unlisted modes return 0.
        /// </summary>
        public override double CalculateRegressionCorrection(TInvolutePointResult APoint, CompositeMode AMode)
        {
            switch (AMode)
            {
                case CompositeMode.Nominal_Crowning_Substracted:
                    var definition = RangeDefinitions.Find(item => item.Type == RangeSpecific.Base);
                    if (definition is null)
                    {
                        ResultsNode.SetErrorInfo(Workpiece?.Logger, "missing evaluation_main_range", "{3F4D7919-5BE0-4CF0-ACE8-63E589E7B8AB}", WorkpieceResult.InvalidEvaluationInformation);
                        return 0.0;
                    }
                    return CommonMath.PolynomValue(APoint.Zeta, definition.CrowningModification.Regression);
                case CompositeMode.Nominal_Slope_Substracted:
                    definition = RangeDefinitions.Find(item => item.Type == RangeSpecific.Base);
                    if (definition is null)
                    {
                        ResultsNode.SetErrorInfo(Workpiece?.Logger, "missing evaluation_main_range", "{3F4D7919-5BE0-4CF0-ACE8-63E589E7B8AB}", WorkpieceResult.InvalidEvaluationInformation);
                        return 0.0;
                    }
                    return CommonMath.PolynomValue(APoint.Zeta, definition.SlopeModification.Regression);
                case CompositeMode.Actual_Slope_Substracted:
                    return CommonMath.PolynomValue(APoint.Zeta, ActualSlopeRegression);
                case CompositeMode.Actual_Crowning_Substracted:
                    // Subtracting the slope coefficients from the quadratic ones leaves only the
                    // part of the fit beyond the linear trend.
                    return CommonMath.PolynomValue(APoint.Zeta, ActualQuadraticRegression - ActualSlopeRegression);
                default:
                    return 0.0;
            }
        }

        internal override double CalculateRegressionCorrection(TInvolutePointResult APoint, TVector3D AMeanSlopeRegression)
            => CommonMath.PolynomValue(APoint.Zeta, AMeanSlopeRegression);
        /// <summary>
        /// Smallest interval covering the start and end of every range definition.
        /// </summary>
        internal override TInterval GetExtInterval()
        {
            var window_height = new TInterval();
            foreach (var definition in RangeDefinitions)
            {
                window_height.Expand(definition.Z.End);
                window_height.Expand(definition.Z.Start);
            }

            return window_height;
        } //GetExtInterval

        /// <summary>
        /// A NaN input falls back to the full range window. Both ends are scaled by tan(Betabn):
        /// for example, a window from -10 to 10 with tan(Betabn) = 0.5 gives -5 to 5.
        /// </summary>
        internal override TInterval GetMeshingInterval(TInterval AExtInterval)
        {
            if (AExtInterval.IsNaN)
                AExtInterval = GetExtInterval();

            return new TInterval(AExtInterval.Start * Math.Tan(FlankNominals.Betabn), AExtInterval.End * Math.Tan(FlankNominals.Betabn));
        }

        /// <summary>
        /// Copies through the protected constructor, so the copy's EvaluationMode starts at
        /// FitLead.
        /// </summary>
        public IObjectNX CopyObject() => new TGearLead(this);
    } //TGearLead
} //namespace
