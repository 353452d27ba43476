/*
 * Evaluates one gear profile scan from its measuring points. Range definitions and the fit mode
 * are read from the evaluation XML first. The stored range definitions are then used to prepare
 * reference values (mean Z, reference roll angle), flag points outside the span of all ranges, and
 * supply intervals to callers. Points are sorted by Alpha, and filter path lengths are set
 * according to the scan type. Deviations are regressed over roll length (rb·tan Alpha) and the
 * enabled profile tasks run on the result. The actual quadratic and slope regressions stored there
 * are read back later by CalculateRegressionCorrection.
 */
using System;
using System.Linq;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

using MSXML2;


namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
	public class TGearProfile : TGearSurfacePointobject, IMeasuringPointsObjectNX 
  {
        #region Pendant to C style functions

        /// <summary>
        /// Delegates a double value for the sorting functions
        /// </summary>
        /// <param name="AItem">point</param>
        /// <returns></returns>
        public static double PointSortingAccessFunc(TInvolutePointResult AItem)
        {
            // Used as the sort key in DoSortPoints, so points are ordered by Alpha, the angle the
            // class later turns into roll length via rb·tan(Alpha).
            return AItem.Alpha;
        }

        #endregion Pendant to C style functions

        #region Data

        /// <summary>
        /// Only assigned in DoInit_ReadEvaluationInfo; every later Find on it depends on that step
        /// having run first.
        /// </summary>
        protected TGearProfileRangeDefinitions RangeDefinitions;

        /// <summary>
        /// Reports the mean Z of the measuring points as the reference height; the setter throws,
        /// so the value can only change through Z00.
        /// </summary>
        public override double ReferenceHeight
        {
            get
            {
                return (Z00);
            }
            protected set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Stays NaN until DoStoreAveragePosition has run with at least one measuring point.
        /// </summary>
        public double Z00 { get; protected set; } = double.NaN;

        #endregion Data

        #region Initialization / Ctors / Dtors

        public TGearProfile(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager,
                                       TGearNominals AGearNominals, string AName = "profile")
            : base(AWorkpiece, AObjectManager, AGearNominals, AName)
        {
            EvaluationMode = EvalMode.FitProfile;
        }

        protected TGearProfile(TGearProfile ASourceObject)
            : base(ASourceObject)
        {
            // Assigned after the base copy, so a copy always starts in FitProfile, whatever mode
            // the source had reached.
            EvaluationMode = EvalMode.FitProfile;
        }

        #endregion Initialization / Ctors / Dtors

        #region Protected Methodes

        /// <summary>
        /// Regressions of the ranges over the deviations along the roll length, and the profile tasks on them.
        /// </summary>
        protected override WorkpieceResult DoAdditionalEvaluations()
        {
            WorkpieceResult result;
            // If the base fails, or there are no points, its result is returned unchanged and no
            // regressions or tasks run.
            if ((result = base.DoAdditionalEvaluations()).IsNotOK() || _Points == null)
                return result;
            double rb = FlankNominals.Rb;
            var regressions = new TGearProfileRangeRegressions(RangeDefinitions);
            // Drops points with NaN deviation or any of the Invalid, Skip or Outlier flags. Each
            // remaining point becomes (roll length, deviation), sorted by roll length; e.g. rb =
            // 50 and Alpha = 0.2 rad give X = 50·tan 0.2 ≈ 10.14.
            var points = _Points.Where(p => !double.IsNaN(p.F) && !p.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Skip | StatusMask.Outlier))
                .Select(p => new TVector2D(rb * Math.Tan(p.Alpha), p.F)).OrderBy(p => p.X).ToArray();
            // A failure is written to the results node and returned, so no actual regressions are
            // stored and no task runs.
            var error = regressions.CalculateRegressions(points, _RegressionWithWeight);
            if (error != null)
                return ResultsNode.SetErrorInfo(Workpiece?.Logger, error.Message, error.GUID, error.WorkpieceResult);
            var main = regressions.Find(item => item.Definition.Type == RangeSpecific.Base);
            ActualQuadraticRegression = main.Regression;
            // The slope regression is the chord of the base range's quadratic fit between its
            // roll-length ends. E.g. fit values 1 at L.Start = 2 and 3 at L.End = 12 give a line
            // with slope 0.2.
            ActualSlopeRegression = CommonMath.CalculateLine(new TVector2D(main.Definition.L.Start, main.Definition.L.Start.PolynomValue(main.Regression)),
                new TVector2D(main.Definition.L.End, main.Definition.L.End.PolynomValue(main.Regression)));
            regressions.Store(ResultsNode);

            // An explicit "interval" child with df/da diameters overrides the range. Otherwise the
            // range's L or L_Extension is used, depending on AExtension, and a null range yields
            // null.
            GalreriaProfile<TGearProfileRangeDefinition>.FuncGetRangeInterval getInterval = (AOptionNode, ARange, AExtension) =>
            {
                var interval = AOptionNode?.GetNode("interval");
                if (interval != null)
                    return new TInterval(interval.GetAttributeValue("df", double.NaN).DiameterToRho(2 * rb), interval.GetAttributeValue("da", double.NaN).DiameterToRho(2 * rb));
                return ARange == null ? null : (AExtension ? ARange.L_Extension : ARange.L);
            };
            // Without a "value" attribute the reference is the pitch diameter 2·R0, converted to
            // roll length like every other position here.
            GalreriaProfile<TGearProfileRangeDefinition>.FuncGetReferencePosition getReference = AOptionNode =>
                AOptionNode.GetAttributeValue("value", 2 * FlankNominals.R0).DiameterToRho(2 * rb);
            FuncConvertModelBaseToDiameter toDiameter = ARho => ARho.RhoToDiameter(2 * rb);
            // Only enabled tasks run, in document order; task types not listed below are skipped
            // silently.
            foreach (IXMLDOMNode task in EvaluationNode.GetNodes("tasks/task").WhereIsEnabled())
            {
                switch (task.GetAttributeValue("type", ""))
                {
                    // Both Falpha variants share one handler, which receives the task node to tell
                    // them apart.
                    case "calculate Falpha":
                    case "calculate signedFalpha":
                        GalreriaProfile<TGearProfileRangeDefinition>.DoCalculate_Falpha(this, regressions, getInterval, getReference, Nominals.InternalExternal, task);
                        break;
                    case "calculate fHalpha":
                        GalreriaProfile<TGearProfileRangeDefinition>.DoCalculate_fHalpha(this, regressions, getInterval, toDiameter, Nominals.InternalExternal, task, 1.0);
                        break;
                    case "calculate ffalpha":
                        GalreriaProfile<TGearProfileRangeDefinition>.DoCalculate_ffalpha(this, regressions, getInterval, task);
                        break;
                }
            }
            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            WorkpieceResult wpResult;
            
            if ((wpResult = base.DoInit_ReadEvaluationInfo()).IsNotOK())
                return wpResult;


            // Built from the base radius so the definitions can hold both diameters (D) and roll
            // lengths (L). A read failure returns only if HandleError reports it as not OK.
            RangeDefinitions  = new TGearProfileRangeDefinitions(FlankNominals.Rb);
            if (!RangeDefinitions.ReadRanges(this.EvaluationNode)) 
                if ((wpResult = base.HandleError(RangeDefinitions)).IsNotOK()) 
                  return wpResult;
            
            ///
            /// Set Evaluation Mode in case of VDI Evaluation it depend more or less on the main range which is used
            /// as reference for the evaluation in cases where this isn't possible we calculate a slope regression
            /// and take the shape.
            /// 
            string fitMode = DOMDatastore.GetOption(this.EvaluationNode.GetNode("options"), "fit_compatibility", "vdi");
            // "best_fit" keeps the FitProfile mode set by the constructor. Any other value,
            // including the "vdi" default, picks crowning when the base range uses parabolic
            // relief regression, else slope.
            switch (fitMode)
            {
                case "best_fit":
                    break;
                case "vdi":
                default:
                    if (RangeDefinitions.Find((item) => item.Type == RangeSpecific.Base).ReliefRegression == TReliefRegression.Parabolic)
                        this.EvaluationMode = EvalMode.VDIRuleProfileCrowning;
                    else
                        this.EvaluationMode = EvalMode.VDIRuleProfileSlope;
                   break;
            }

            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
        {
            WorkpieceResult wpResult;
            if ((wpResult = base.DoPrepareEvaluation(AEvaluationStage)).IsNotOK())
                return wpResult;

            // Runs before the reference roll angle is set, so Z00 and its "z00" result are in
            // place for later stages.
            this.DoStoreAveragePosition();

            //
            // ReferenceRollAngle is used for the VDI-Rules
            //
            TGearProfileRangeDefinition rangeDef = RangeDefinitions.Find((TGearProfileRangeDefinition item) => item.Type == RangeSpecific.Base);
            // Mean roll length of the base range divided by Rb gives an angle; e.g. L = 4..16 mm
            // and Rb = 50 mm give 10 / 50 = 0.2 rad.
            this.ReferenceRollAngle = rangeDef.L.Mean / FlankNominals.Rb;
            return WorkpieceResult.NoError;
        }

        private void DoStoreAveragePosition()
        {
            // With zero points, Z00 keeps its previous value (NaN initially) and nothing is
            // written to the results.
            int cnt = MeasuringPoints.Count;
            if (cnt > 0)
            {
                double sum = 0;
                for (int i = 0; i < cnt; i++)
                    sum += MeasuringPoints[i].XYZ[2];  
                
                Z00 = sum / cnt;
                this.ResultsNode.SetValue("z00", Z00);
            }
        }

        internal override WorkpieceResult DoGetActiveTestRange(out TInterval ARadius, out TInterval AMainHeight)
        {
            ARadius = null;
            AMainHeight = null;
            TProfileRangeDefinition range = RangeDefinitions.Find((TGearProfileRangeDefinition item) => item.Type == RangeSpecific.Base);
            if (range == null)
            {
                return DOMDatastore.SetErrorInfo(this.ResultsNode, Workpiece?.Logger, "missing evaluation_main_range",
                                          "{861AA8CF-4186-470B-8AF2-4A2378824C69}", WorkpieceResult.InvalidEvaluationInformation);
            }
            // Range diameters are halved into radii, e.g. D = 90..110 gives 45..55.
            ARadius = new TInterval(range.D.Start / 2.0, range.D.End / 2.0);
            // Rejects a NaN interval or one no longer than 0.0001, which also catches reversed or
            // degenerate ranges.
            if (ARadius.IsNaN || ARadius.Length <= 0.0001)
            {
                return DOMDatastore.SetErrorInfo(this.ResultsNode, Workpiece?.Logger, "invalid evaluation_main_range",
                                        "{5BB76C5C-18D0-41A6-B80B-E45AD1BEE5EA}", WorkpieceResult.InvalidEvaluationInformation);
            }
            // Profile evaluation does not restrict height, so the main height is unbounded.
            AMainHeight = TInterval.Infinity;
            return WorkpieceResult.NoError;
        }

        protected override void DoMarkExtRange()
        {
            // Starts empty and grows to span the start and end diameters of every range
            // definition.
            TInterval extRange = new TInterval();
            foreach (TGearProfileRangeDefinition item in RangeDefinitions)
            {
                extRange.Expand(item.D.End);
                extRange.Expand(item.D.Start);
            }
            foreach (TInvolutePointResult point in this._Points)
            {
                // A point is compared by its nominal diameter (twice its radius), with the bounds
                // counted as inside. Points outside the span get ExtOutside.
                if (!extRange.IsIncluding(2 * point.NominalXYZ.Radius, true))
                {
                    point.SetFlags(StatusMask.ExtOutside);
                }
            }
        }

        protected override void DoSetBogen(TFilterBase AFilterBase)
        {
            double rb = FlankNominals.Rb;
            double beta = FlankNominals.Betabn;
            bool noResult = false;
            // Reference always uses rolling length. CurvePath projects by scan type and falls back
            // to contact path. ContactPath uses contact path, and any other base leaves the path
            // lengths untouched.
            switch (AFilterBase)
            {
                case TFilterBase.Reference:
                    noResult = this._Points.SetBogen(FilterMode.fmFilterRollingLength, rb, beta);
                    break;
                case TFilterBase.CurvePath:
                    if (ScanType == ElementMode.AxialProfile)
                        noResult = this._Points.SetBogen(FilterMode.fmFilterProjectedAxialProfile, rb, beta);
                    else if (ScanType == ElementMode.TransverseProfile || ScanType == ElementMode.Profile)
                        noResult = this._Points.SetBogen(FilterMode.fmFilterProjectedProfile, rb, beta);
                    else
                        noResult = this._Points.SetBogen(FilterMode.fmFilterContactPath, rb, beta);
                    break;
                case TFilterBase.ContactPath:
                    noResult = this._Points.SetBogen(FilterMode.fmFilterContactPath, rb, beta);
                    break;
                default:
                    break;
            }
            // SetBogen returning true means some points were closer than 1E-7 mm and were marked
            // as outliers; this only logs a warning.
            if (noResult) this.Workpiece?.Logger.Warn("Profile Scan ID: " + base.ID.ToString() + " has measuring points with distances below 1E-7 mm. Some points marked as outlier {91B5D1CD-F46B-435F-8810-73CAC1A5CFB7}");
            // The scan type checks come after SetBogen, so path lengths are already set when a
            // Lead or Mesh error is recorded.
            if (ScanType == ElementMode.Lead)
            {
                DOMDatastore.SetErrorInfo(this.ResultsNode, Workpiece?.Logger, "Mismatch profile scan <==> lead scan!",
                                          "{DBB731E9-434A-4509-999B-E1B125DEE8F7}", WorkpieceResult.EvaluationError);
                return;
            }
            if (ScanType == ElementMode.Mesh)
            {
                DOMDatastore.SetErrorInfo(this.ResultsNode, Workpiece?.Logger, "Profile scan does not match transverse or axial plane either!",
                                          "{3F2B15D5-FDA1-4C1B-BF92-9C229161268F}", WorkpieceResult.EvaluationError);
                return;
            }

        }

        protected override WorkpieceResult DoSortPoints()
        {
            // Charakteristic is handed to the point list with the Alpha key.
            this._Points.SortPoints(PointSortingAccessFunc, Charakteristic);
            return WorkpieceResult.NoError;
        }

        private double GetLengthFactor()
        {
            double result = 1.0;
            return result;
        }

        /// <summary>
        /// Converts a roll length to a diameter using the base diameter 2·Rb.
        /// </summary>
        private double ConvertModelBaseToDiameter(double ADiameter)
        {
            return InvoluteMath.RhoToDiameter(ADiameter, FlankNominals.Rb * 2);
        }

        /// <summary>
        /// Inverse of ConvertModelBaseToDiameter: diameter to roll length over the base diameter
        /// 2·Rb.
        /// </summary>
        private double ConvertDiameterToModelBase(double ADiameter)
        {
            return InvoluteMath.DiameterToRho(ADiameter, FlankNominals.Rb * 2);
        }

        private TInterval GetInterval(IXMLDOMNode ASourceNode, TGearProfileRangeDefinition ARangeDefinition,
                                            bool ADefaultIsExtension)
        {
            // Without a source node, the range's extension or main roll-length interval is used; a
            // null range gives null.
            if (ASourceNode == null)
            {
                return ADefaultIsExtension ? ARangeDefinition?.L_Extension
                                                  :
                                             ARangeDefinition?.L;
            }
            IXMLDOMNode dataNode = ASourceNode.GetNode("interval");
            // The df and da diameters become the interval's roll-length bounds, with NaN when an
            // attribute is absent.
            return new TInterval(InvoluteMath.DiameterToRho(dataNode.GetAttributeValue("df", double.NaN), FlankNominals.Rb * 2),
                                 InvoluteMath.DiameterToRho(dataNode.GetAttributeValue("da", double.NaN), FlankNominals.Rb * 2));
        }

        private double GetReferencePosition(IXMLDOMNode ASourceNode)
        {
            string refValue = ASourceNode.GetAttributeValue("value", "pitch_diameter");

            // The string is resolved by FlankNominals; a NaN result falls back to the pitch
            // diameter 2·R0 before conversion to roll length.
            double refDiameter = FlankNominals.GetDiameterFromString(refValue);
            if (refDiameter.IsNaN()) refDiameter = FlankNominals.R0 * 2;
            return InvoluteMath.DiameterToRho(refDiameter, FlankNominals.Rb * 2);
        }

        protected override void SetIntervalStatus(TInterval diameterInterval, TInterval heightInterval, StatusMask mask)
        {
            // A NaN interval or an empty mask flags nothing. heightInterval is not consulted,
            // since only the nominal diameter is tested.
            if (diameterInterval.IsNaN || mask == 0) return;
            foreach (TInvolutePointResult point in this._Points)
            {
                if (!IntervalExtension.IsInInterval(2 * point.NominalXYZ.Radius, diameterInterval))
                {
                    point.SetFlags(mask);
                }
            }
        }

        protected override TErrorInfo DoCheckScanType()
        {
            // Only a Lead scan produces a returned error, which the caller can act on.
            if (ScanType == ElementMode.Lead)
            {
                return new TErrorInfo("Profile scan seems to be lead type!",
                                          "{3F2B15D5-FDA1-4C1B-BF92-9C229161268F}", WorkpieceResult.EvaluationError);
            }
            // Any other type except transverse or axial, including Profile and Mesh, only records
            // an error on the results node. The method still returns null.
            if (ScanType != ElementMode.TransverseProfile && ScanType != ElementMode.AxialProfile)
            {
                DOMDatastore.SetErrorInfo(this.ResultsNode, Workpiece?.Logger, "Profile scan does not match transverse or axial plane either!",
                                          "{3F2B15D5-FDA1-4C1B-BF92-9C229161268F}", WorkpieceResult.EvaluationError);
            }
            return null;
        }

        #endregion Protected Methodes

        #region Public Methodes

        public override double CalculateRegressionCorrection(TInvolutePointResult APoint, CompositeMode AMode)
        {
            switch(AMode)
            {
                // Nominal modes evaluate the base range's crowning or slope modification at the
                // point's roll length. A missing base range records an error and yields 0.
                case CompositeMode.Nominal_Crowning_Substracted:
                    TGearProfileRangeDefinition definition = RangeDefinitions.Find((item) => item.Type == RangeSpecific.Base);
                    if(definition == null)
                    {
                        DOMDatastore.SetErrorInfo(this.ResultsNode, Workpiece?.Logger, "missing evaluation_main_range",
                                           "{3F4D7919-5BE0-4CF0-ACE8-63E589E7B8AB}", WorkpieceResult.InvalidEvaluationInformation);
                        return 0.0;
                    }
                    return CommonMath.PolynomValue(Math.Tan(APoint.Alpha) * FlankNominals.Rb, definition.CrowningModification.Regression);
                case CompositeMode.Nominal_Slope_Substracted:
                    definition = RangeDefinitions.Find((item) => item.Type == RangeSpecific.Base);
                    if (definition == null)
                    {
                        DOMDatastore.SetErrorInfo(this.ResultsNode, Workpiece?.Logger, "missing evaluation_main_range",
                                           "{3F4D7919-5BE0-4CF0-ACE8-63E589E7B8AB}", WorkpieceResult.InvalidEvaluationInformation);
                        return 0.0;
                    }
                    return CommonMath.PolynomValue(Math.Tan(APoint.Alpha) * FlankNominals.Rb, definition.SlopeModification.Regression);
                case CompositeMode.Actual_Slope_Substracted:
                    // Uses the actual slope regression, so it reflects the last run of
                    // DoAdditionalEvaluations.
                    return CommonMath.PolynomValue(Math.Tan(APoint.Alpha) * FlankNominals.Rb, this.ActualSlopeRegression);
                case CompositeMode.Actual_Crowning_Substracted:
                    // The difference of the quadratic fit and its chord leaves only the crowning
                    // part, evaluated at roll length rb·tan(Alpha).
                    return CommonMath.PolynomValue(Math.Tan(APoint.Alpha) * FlankNominals.Rb, this.ActualQuadraticRegression - this.ActualSlopeRegression);
                default:
                    return 0.0;
            }
        }

        internal override double CalculateRegressionCorrection(TInvolutePointResult APoint, TVector3D AMeanSlopeRegression)
        {
            // Evaluates a mean slope regression supplied by the caller at the point's roll length.
            return CommonMath.PolynomValue(Math.Tan(APoint.Alpha) * FlankNominals.Rb, AMeanSlopeRegression);
        }

        internal override TInterval GetExtInterval()
        {
            // Same span as DoMarkExtRange builds: all range start and end diameters, starting from
            // an empty interval.
            TInterval extInterval = new TInterval();
            foreach (TGearProfileRangeDefinition item in RangeDefinitions)
            {
                extInterval.Expand(item.D.End);
                extInterval.Expand(item.D.Start);
            }
            return extInterval;
        }

        internal override TInterval GetMeshingInterval(TInterval AExtInterval)
        {
            // A NaN argument falls back to the span of all range diameters before conversion to
            // roll length over 2·Rb.
            if (AExtInterval.IsNaN)
                AExtInterval = GetExtInterval();
            return new TInterval(DOMDatastore.DiameterToRho(AExtInterval, 2.0 * FlankNominals.Rb));
        }

        public IObjectNX CopyObject()
        {
            // Uses the protected copy constructor, so the copy's evaluation mode is reset to
            // FitProfile.
            return new TGearProfile(this);
        }

        #endregion Public Methodes
    }
}
