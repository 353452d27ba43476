/*
 * Evaluates one transverse section of a rotor: it reads the fit and deviation options from the
 * evaluation XML, fits the measured points to the rotor nominals, optionally sorts and filters
 * them, and writes the offset, mean section height and points into the results node.
 * DoInit_ReadEvaluationInfo must run before DoBasicEvaluation, because it sets Options and
 * DeviationDirection, which the fit uses. DoBasicEvaluation then fills Fit_params, _Points, Z00
 * and ValidPoints, and writes the fitted offset back into the shared Nominals. The interface
 * methods and DoStorePoints only read that evaluated state. They pick points per tooth and flank,
 * near the tip or root circle, or nearest a nominal outline point, and Dist compares the Z00
 * heights of two sections.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MSXML2;
    using Zenlelio.DortaRa.InvoluteNX.Common;
    using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
    using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
    using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

    /// <summary>
    /// Absolute section measurement for Rotor objects. (result of touching-like measurement along the tooth surface axially)
    /// </summary>
    public class TRotorTransverseSection : TRotorSection, IGetFlankPoints, IGetCirclePoints, IGetCirclePointsByIndex, IOutlinePointResultsNX, IPointResultsNX, IDistancedObject, IMeasuringPointsObjectNX
    {
        /// <summary>
        /// Global settings for the in the measurement
        /// <see cref="TRotorSection.ABSOLUTE"/> for absolute measurements, like touch or straight scan <br/>
        /// <see cref="TRotorSection.SELECT_FLANK_LEFT"/> for left flank measurements, like optical scans, axial sections <br/>
        /// <see cref="TRotorSection.SELECT_FLANK_RIGHT"/> for right flank measurements, like optical scans, axial sections <br/>
        /// <see cref="TRotorSection.ROTATION"/> for circular scans <br/>
        /// <see cref="TRotorSection.Z_EQUIDISTANT"/> Under development - using z equidistant point distribution <br/>
        /// <see cref="TRotorSection.OLD_MODEL"/> for compatibility with older versions <br/>
        /// <see cref="TRotorSection.PREEVALUATED"/> for results of algorithmic scanning <br/>
        /// <see cref="TRotorSection.NOMINAL_WEIGHT"/> for evaluation with individual weighting parameters for the points, taken from the nominal profile definition <br/>
        /// <see cref="TRotorSection.NOMINAL_POINT_MASK"/> for evaluation with individual point masks for the points, taken from the nominal profile definition <br/>
        /// <see cref="TRotorSection.SYNTHETIC_NOMINAL"/> Under development - evluate measurement at nominal points
        /// </summary>
        protected RotorEvaluationMask Options;

        /// <summary>
        /// Selected tooth by counting number,  values from 0 to Zz-1, -1 for none <br/>
        /// 
        /// </summary>
        public int SelectedCountingNumber
        { get; protected set; }

        /// <summary>
        /// Height of the section (mean nominal height of the valid points).
        /// </summary>
        public double Z00
        { get; protected set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="AWorkpiece"></param>
        /// <param name="AObjectManager"></param>
        /// <param name="ARotorNominals"></param>
        /// <param name="AName"></param>
        public TRotorTransverseSection(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TRotorNominals ARotorNominals, string AName)
            : base(AWorkpiece, AObjectManager, ARotorNominals, AName)
        {
            // -1 means no tooth is selected. In the synthetic branch of DoBasicEvaluation the
            // tooth filter only applies when the value lies in [0, Zz).
            SelectedCountingNumber = -1;
            // This default equals the result of the "gauss" condition, so a section whose options
            // are never read still fits with the offset bit.
            Options = RotorEvaluationMask.Offset;
            // Z00 stays NaN until DoBasicEvaluation computes it, and Dist returns NaN while it is
            // NaN.
            Z00 = double.NaN;
        }

        /// <summary>
        /// The copy constructor used by CopyObject copies the three fields of this class after the
        /// base class has copied its own state.
        /// </summary>
        public TRotorTransverseSection(TRotorTransverseSection ASourceObject)
            : base(ASourceObject)
        {
            SelectedCountingNumber = ASourceObject.SelectedCountingNumber;
            Options = ASourceObject.Options;
            Z00 = ASourceObject.Z00;
        }

        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            WorkpieceResult lResult;
            // The base class must read its evaluation info successfully first, because
            // EvaluationNode, ResultsNode and Workpiece are used below.
            if ((lResult = base.DoInit_ReadEvaluationInfo()).IsNotOK()) return lResult;

            var lOptions = EvaluationNode.GetNode("options");
            // An unknown deviation_direction does not fail the read; it logs a warning and falls
            // back to Transverse.
            DeviationDirection = lOptions.GetOption("deviation_direction", "transverse")
                .TryConvertToDeviationDirection(TDeviationDirection.Transverse,
                    item => Workpiece.Logger?.Warn($"invalid value: '{item}' for options.option.deviation_direction. fallback to: 'transverse'"));

            var lOption = EvaluationNode.GetNode("options");
            // A missing "condition" option defaults to "gauss". An explicit empty value leaves
            // Options as it was, which is Offset after the first constructor.
            var lFitMode = lOption.GetOption("condition", "gauss");
            switch (lFitMode)
            {
                case "gauss":
                    Options = RotorEvaluationMask.Offset;
                    break;

                case "gauss_with_nominal_weight":
                    Options = RotorEvaluationMask.NominalPointWeight;
                    break;

                case "gauss_with_nominal_point_mask":
                    Options = RotorEvaluationMask.NominalPointMask;
                    break;

                case "gauss_with_nominal_point_mask_synthetic":
                    Options = RotorEvaluationMask.NominalPointSynthetic;
                    break;

                case "":
                    break;
                default:
                    // The default case only records the error here; the early return with error
                    // info follows after the switch.
                    lResult = WorkpieceResult.InvalidEvaluationInformation;
                    Workpiece.Logger?.Error($"invalid fitmode for transverse section id: '{ID}' : '{lFitMode}' {{62C23DCE-9C1E-4814-9708-B2ACFEB4ED29}}");
                    break;
            }

            if (lResult.IsNotOK())
            {
                return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_option", "{62C23DCE-9C1E-4814-9708-B2ACFEB4ED29}", WorkpieceResult.InvalidEvaluationInformation);
            }

            // "fitting" is optional. The value "axis" adds the Center bit on top of the condition
            // mode, so "gauss" plus "axis" gives Offset | Center. An empty value adds nothing, and
            // any other value fails the read.
            lFitMode = lOption.GetOption("fitting", "");
            if (lFitMode == "axis")
            {
                Options |= RotorEvaluationMask.Center;
            }
            else if (lFitMode.Length > 0)
            {
                lResult = WorkpieceResult.InvalidEvaluationInformation;
                Workpiece.Logger?.Error($"invalid fitmode for transverse_section id: '{ID}' : '{lFitMode}' {{E849D2CE-AD69-4ED7-978F-22E02CBEFC96}}");
            }

            if (lResult.IsNotOK())
            {
                return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_option", "{8BFA0572-A68F-4243-889E-7BBD5FD7D735}", WorkpieceResult.InvalidEvaluationInformation);
            }

            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            // A pre-evaluated section returns at once, so neither the fit, the offset, Z00 nor the
            // points are updated for it.
            if (IsPreEvaluated) return WorkpieceResult.NoError;

            TErrorInfo lError;
            WorkpieceResult lResult;
            // On success DoGetActiveTestRange always returns a NaN height interval, so only the
            // radius range restricts the fit.
            if ((lResult = DoGetActiveTestRange(out var lRadiusRange, out var lMainHeightRange)) != WorkpieceResult.NoError) return lResult;

            lRadiusRange.Normalize();
            lMainHeightRange.Normalize();

            // The point statuses are reset before this run's fits and filters set their flags.
            _Points.ResetStatus();

            // preprocessing
            Fit_params = new TRotorFitResult();

            // The bestfit option is read only when it is enabled, and its value is an object
            // selector whose evaluated offset this section reuses.
            var lRefModel = EvaluationNode.GetNode("options/option[@name='bestfit']").WhereIsEnabled().GetAttributeValue("value");
            if (!lRefModel.IsNullOrEmpty())
            {
                TCommonRootObject lRefTransformObj = null;
                var lFoundObjects = Workpiece.SelectObjects(lRefModel);
                // Only exactly one matching object is used. No match aborts with an error, while
                // several matches only log a warning and fall through to the nominal offset below.
                switch (lFoundObjects.Count)
                {
                    case 0:
                        Workpiece.Logger?.Error($"can not find transformation: '{lRefModel}' {{D90F5A65-8FDF-4B1B-8B36-16692745FE01}}");
                        return WorkpieceResult.InvalidEvaluationInformation;
                    case 1:
                        lRefTransformObj = lFoundObjects[0];
                        break;
                    default:
                        Workpiece.Logger?.Warn($"transformation is not defined clearly: '{lRefModel}' - no transformation {{D58BDC50-5542-403A-A7CC-B2753DF2908B}}");
                        break;
                }

                // A section that names itself as bestfit source is skipped, so its offset comes
                // from the nominals instead.
                if (lRefTransformObj != null && lRefTransformObj.ID != ID)
                {
                    var lEvaluationSteps = default(EvaluationSteps);
                    // The source object is evaluated first at the same stage, so its results node
                    // holds an "offset" value to read.
                    if (lRefTransformObj.DoEvaluation(AEvaluationStage, out lEvaluationSteps).IsNotOK())
                    {
                        Workpiece.Logger?.Warn($"source of bestfit is not evaluable {{CE3D1476-5D2B-4677-AFAF-104015935748}}");
                        return WorkpieceResult.EvaluationError;
                    }

                    Fit_params.Offset = lRefTransformObj.ResultsNode.GetValue("offset", double.NaN);

                    // With an offset taken over, the offset fit is switched off and the Rotation
                    // bit is set, so the later fits start from this given offset. The offset node
                    // records the source object's ID.
                    if (!Fit_params.Offset.IsNaN())
                    {
                        Options &= ~RotorEvaluationMask.Offset;
                        Options |= RotorEvaluationMask.Rotation;
                        Fit_params.Status = RotorEvaluationMask.Offset;

                        var lOffsetNode = ResultsNode.GetNode("offset");
                        if (lOffsetNode == null) lOffsetNode = ResultsNode.AddElement("offset");
                        lOffsetNode.SetValue(Fit_params.Offset).SetAttributeValue("based_on_id", lRefTransformObj.ID);
                    }
                }
            }

            // This is reached without bestfit, when the source has no usable offset, or when the
            // selector is ambiguous; the nominal offset is then the starting value.
            if (Fit_params.Offset.IsNaN())
            {
                Fit_params.Offset = Nominals.Offset;
                Fit_params.Status = RotorEvaluationMask.Offset;
            }

            // Filter and outlier parameters are only looked up inside an enabled sort_and_filter
            // option; without it both stay null.
            var lSortAndFilter = EvaluationNode.GetNode("options/option[@name='sort_and_filter']").WhereIsEnabled();
            var lFilter = lSortAndFilter?.GetNode("parameter[@name='filter']").WhereIsEnabled();
            var lOutlier = lSortAndFilter?.GetNode("parameter[@name='eliminate_outliers']").WhereIsEnabled();
            if (lSortAndFilter != null)
            {
                // Calculate fit in absolute mode to build partitially corrected heights.
                var lEvalOptions = Options & (RotorEvaluationMask.Offset | RotorEvaluationMask.Rotation);
                // The preliminary fit uses only the Offset and Rotation bits and passes -1 instead
                // of SelectedCountingNumber, so its parameters can seed the later fit.
                lError = RotorMath.Rotorflaeche2013(Nominals, Nominals, lEvalOptions, _Points, Fit_params, TRotorFlankDirection.Default, lRadiusRange, lMainHeightRange, -1);
                if (lError != null) return ResultsNode.SetErrorInfo(Workpiece?.Logger, lError.Message,lError.GUID, lError.WorkpieceResult);

                // Set the ROTATE bit to calculate the fit with the previously
                // calculated fit parameters in the following steps.
                Options |= RotorEvaluationMask.Rotation;

                // Curve positions must be computed before DoSortPoints can order the points along
                // the spline.
                DoSetBogen();

                if (lSortAndFilter != null)
                {
                    DoSortPoints();
                }

                // Rekonstruktion mit Softfilter
                if (lFilter != null || lOutlier != null)
                {
                    var lOptimizeNode = ResultsNode.GetNodeExt("filter", true, false);
                    // Gap marking runs first, and filtering and outlier removal only run when it
                    // returned no error. The period passed is the parameter span of all teeth, for
                    // example Zz = 4 and SplineParameterEnd = 1 give 4.
                    lError = GalreriaCommon.DoMarkGaps(_Points, lFilter, lOptimizeNode);
                    if (lError == null)
                    {
                        lError = GalreriaCommon.DoFilterAndOutlier(_Points, lFilter, lOutlier, lOptimizeNode, Nominals.Zz * Nominals.Shape.SplineParameterEnd);
                    }

                    if (lError != null)
                    {
                        ResultsNode.SetErrorInfo(Workpiece?.Logger, lError.Message, lError.GUID, lError.WorkpieceResult);
                        // An InvalidEvaluationInformation error is written to the results but the
                        // evaluation goes on; any other error aborts it.
                        if (lError.WorkpieceResult != WorkpieceResult.InvalidEvaluationInformation)
                        {
                            return lError.WorkpieceResult;
                        }
                    }

                    // At least one point must remain that is neither a gap nor outside the range,
                    // otherwise the final fit has nothing to work on.
                    if (_Points.Where(item => !item.Status.TestOneFlag(StatusMask.Gap | StatusMask.Outside)).Count() < 1)
                    {
                        return WorkpieceResult.EvaluationError;
                    }

                }
                else
                {
                    // Without filter or outlier parameters the sorted points only get their gaps
                    // marked.
                    _Points.MarkGaps();
                }
            }

            // delayed fit, after the has points beens sorted
            lError = RotorMath.Rotorflaeche2013(Nominals, Nominals, Options, _Points, Fit_params, TRotorFlankDirection.Default, lRadiusRange, lMainHeightRange, SelectedCountingNumber);
            // The final fit uses the full Options and SelectedCountingNumber. After
            // sort_and_filter the Rotation bit is set, so this fit continues from the preliminary
            // parameters, and any error aborts the evaluation.
            if (lError != null) return ResultsNode.SetErrorInfo(Workpiece?.Logger, lError.Message, lError.GUID, lError.WorkpieceResult);

            // Curve positions are recomputed because the final fit changed Fit_params.
            DoSetBogen();

            if (lSortAndFilter == null)
            {
                var lOptimizeNode = ResultsNode.GetNodeExt("filter", true, false);
                // Without sort_and_filter, lFilter is always null here, and the error returned by
                // gap marking is not checked.
                GalreriaCommon.DoMarkGaps(_Points, lFilter, lOptimizeNode);
            }



            // These points exclude gaps, outside and skipped points but keep Invalid ones, unlike
            // the ValidPoints count further down.
            var lPointResultValid = from pt in _Points
                                    where !pt.Status.TestOneFlag(StatusMask.Gap | StatusMask.Outside | StatusMask.Skip)
                                    select pt;
            // Z00 is the mean nominal Z of those points. For example, valid points at heights 10,
            // 12 and 14 give 12; with no valid point it is NaN.
            Z00 = (lPointResultValid.Count() > 0) ? lPointResultValid.Sum(pt => pt.NominalXYZ.Z) / lPointResultValid.Count() : double.NaN;
            ResultsNode.SetValue("z00", Z00);

            // This block only runs for the "gauss_with_nominal_point_mask_synthetic" condition,
            // which sets the NominalPointSynthetic bit.
            if ((Options & RotorEvaluationMask.NominalPointSynthetic) > 0)
            {
                // Synthetic points need nominals defined in the transverse plane; otherwise only a
                // warning is logged and the measured points are kept.
                if (Nominals.Shape.DefinitionPlane != RotordefinitionPlane.Transverse)
                {
                    Workpiece.Logger?.Warn($"Wrong option nominal_point_mask_synthetic with axial shape nominals: {ID}' {{A21C5429-730A-4BA4-84B6-CCDDF5E395E6}}");

                }
                else
                {
                    // build new measurement point set
                    List<RotorSectionNomdev> lPoints = GalreriaRotorSection.DoCalculateNominalDeviations(this);

                    // copy results
                    TRotorPointResult[] lMeanPoints = new TRotorPointResult[lPoints.Count()];
                    for (int i = 0; i < lPoints.Count(); i++)
                    {
                        // Each nominal deviation entry becomes a nominal surface point at the
                        // parameter of its spline, at height Z00, on its tooth and with the
                        // current fit parameters.
                        TRotorPointResult lNominalPoint = RotorMath.TransverseSurfacepoint(Nominals, Nominals, Nominals.Shape[lPoints[i].splineNo].SplineParameter, Z00, lPoints[i].toothIndex, Fit_params);
                        // The synthetic point is moved from the nominal position along the nominal
                        // normal by the deviation, signed by InternalExternal, so the same
                        // deviation moves internal and external rotors in opposite directions.
                        TMeasuringPoint lTmpPnt = new TMeasuringPoint(lNominalPoint.NominalXYZ + (Nominals.InternalExternal.AsDouble()) * lNominalPoint.NominalUVW * lPoints[i].nomDeviation,
                                                                        0.0, StatusMask.None);
                        lMeanPoints[i] = new TRotorPointResult(lTmpPnt);
                        // OriginalXYZ is set to the synthetic position, so DoStorePoints writes
                        // the synthetic coordinates.
                        lMeanPoints[i].OriginalXYZ = lMeanPoints[i].XYZ;
                        lMeanPoints[i].CurveLengthPos = lPoints[i].curveParameter;
                        lMeanPoints[i].FN = lPoints[i].nomDeviation;
                        lMeanPoints[i].T = lNominalPoint.T;
                        lMeanPoints[i].V = lNominalPoint.V;
                        lMeanPoints[i].ToothIndex = lNominalPoint.ToothIndex;
                        lMeanPoints[i].NominalXYZ = lNominalPoint.NominalXYZ;
                        lMeanPoints[i].NominalUVW = lNominalPoint.NominalUVW;
                        lMeanPoints[i].SplineDirection = lNominalPoint.SplineDirection;
                        lMeanPoints[i].HelixDirection = lNominalPoint.HelixDirection;
                        lMeanPoints[i].Segmentnumber = lNominalPoint.Segmentnumber;
                        lMeanPoints[i].ShapePointIndex = lNominalPoint.ShapePointIndex;
                        lMeanPoints[i].FlankDirection = lNominalPoint.FlankDirection;
                        lMeanPoints[i].ResetStatus(lNominalPoint.Status);
                        // A flag counts only when both shape points around the point's segment
                        // carry it. Fix, Ignored and Protuberance map to Referencepoint, Invalid
                        // and TempRoot.
                        NominalMask lStateMask = Nominals.Shape[lMeanPoints[i].ShapePointIndex].Status & Nominals.Shape[lMeanPoints[i].ShapePointIndex + 1].Status;
                        if (lStateMask.TestOneFlag(NominalMask.Fix)) lMeanPoints[i].SetFlags(StatusMask.Referencepoint);
                        if (lStateMask.TestOneFlag(NominalMask.Ignored)) lMeanPoints[i].SetFlags(StatusMask.Invalid);
                        if (lStateMask.TestOneFlag(NominalMask.Protuberance)) lMeanPoints[i].SetFlags(StatusMask.TempRoot);

                        // Filter
                        if (!lRadiusRange.IsNaN)
                        {
                            // Points outside the test range are flagged Outside rather than
                            // removed, so the array keeps one entry per deviation.
                            if (!lMeanPoints[i].NominalXYZ.Radius.IsInInterval(lRadiusRange))
                            {
                                lMeanPoints[i].SetFlags(StatusMask.Outside);
                            }
                        }
                        if (!lMainHeightRange.IsNaN)
                        {
                            if (!lMeanPoints[i].NominalXYZ[2].IsInInterval(lMainHeightRange))
                            {
                                lMeanPoints[i].SetFlags(StatusMask.Outside);
                            }

                        }
                        // When a valid tooth is selected, points on every other tooth are flagged
                        // Outside.
                        if (SelectedCountingNumber >= 0 && SelectedCountingNumber < Nominals.Zz)
                        {
                            if (lMeanPoints[i].ToothIndex != SelectedCountingNumber)
                            {
                                lMeanPoints[i].SetFlags(StatusMask.Outside);
                            }
                        }

                    }

                    // Sorting by curve position gives the synthetic set the same ordering as the
                    // sorted measured points.
                    lMeanPoints.SortAscending(pt => pt.CurveLengthPos);

                    // From here on, the queries, the stored points and the ValidPoints count below
                    // use the synthetic points instead of the measured ones.
                    this._Points = lMeanPoints;

                }
            }

            // The fitted offset is written back into the shared Nominals object, so every user of
            // those nominals sees it after this evaluation.
            Nominals.Offset = Fit_params.Offset;

            var lOffsetN = ResultsNode.GetNode("offset");
            if (lOffsetN == null) lOffsetN = ResultsNode.AddElement("offset");
            lOffsetN.SetValue(CommonMath.NormalizeAngle(Fit_params.Offset,true));

            // ValidPoints additionally excludes Invalid points, so it can be smaller than the
            // count used for Z00.
            var lPtCount = _Points.Where(item => !item.Status.TestOneFlag(StatusMask.Gap | StatusMask.Outside | StatusMask.Invalid | StatusMask.Skip)).Count();
            ValidPoints = lPtCount;

            // A transformation with only a translation is written when the fitted center is not at
            // the origin.
            if (Fit_params.FitCenter.Norm > 0)
            {
                TTransformationInfo lTInfo = new TTransformationInfo(Fit_params.FitCenter, TMatrix3x3.Identity, Workpiece.IDManager.GenerateID(GenerateNumberID.TransformationID));
                lTInfo.Write(ResultsNode);
            }

            // F is derived from the measured deviations in the DeviationDirection read at init.
            PointResultExtension.Set_F_InDeviationDirection(_Points, DeviationDirection);

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Runs every enabled task of the four types in this order. The results of the helper calls
        /// are not checked, and the method always returns NoError.
        /// </summary>
        protected override WorkpieceResult DoAdditionalEvaluations()
        {
            /* calculation of rotor form deviations */
            foreach (var lDefNode in EvaluationNode.GetNodes("tasks/task[@type='calculate form_deviations']").WhereIsEnabled())
            {
                GalreriaRotorSection.DoCalculateRotorFormdeviation(this, lDefNode);
            }

            /* calculation of nominal point deviations */
            foreach (var lDefNode in EvaluationNode.GetNodes("tasks/task[@type='calculate nominal_point_deviations']").WhereIsEnabled())
            {
                GalreriaRotorSection.DoCalculateNominalDeviationsTask(this, lDefNode);
            }

            /* calculation of rotor tolerance overrun */
            foreach (var lDefNode in EvaluationNode.GetNodes("tasks/task[@type='calculate tolerance-overrun']").WhereIsEnabled())
            {
                GalreriaRotorSection.DoCalculateRotorToleranceOverrun(this, lDefNode);
            }

            /* calculation of rotor segment radial offsets */
            foreach (var lDefNode in EvaluationNode.GetNodes("tasks/task[@type='calculate segment_radial_offsets']").WhereIsEnabled())
            {
                GalreriaRotorSection.DoCalculateRotorSegmentRadialOffsets(this, lDefNode);
            }

            return WorkpieceResult.NoError;
        }

        protected override void DoStorePoints(bool AStoreAllPoints)
        {
            // The point count includes every point, whatever its status; pointscount_on_shape
            // below excludes gaps, outside, invalid and skipped points.
            var lAmountOfPoints = _Points.Length;

            var lMP = ResultsNode.AddElement("measuring_points").SetAttributeValue("pointscount", lAmountOfPoints);

            if ((Options & RotorEvaluationMask.NominalPointSynthetic) > 0)
            {
                lMP.SetAttributeValue("mode", "synthetic");
            }

            var lAmountOfPointsUsed = _Points.Where(pt => !pt.Status.TestOneFlag(StatusMask.Gap | StatusMask.Outside | StatusMask.Invalid | StatusMask.Skip)).Count();
            lMP.SetAttributeValue("pointscount_on_shape", lAmountOfPointsUsed);

            // The tooth count is rounded up so it can serve as the integer modulus for the tooth
            // numbers below.
            int lCutSplinesToothWise = CommonMath.RoundUp(Nominals.Zz);
            if (AStoreAllPoints)
            {
                for (int i = 0; i < lAmountOfPoints; i++)
                {
                    var lLoc = lMP.AddElement("point");
                    lLoc.SetAttributeValue("x", _Points[i].OriginalXYZ.X, false);
                    lLoc.SetAttributeValue("y", _Points[i].OriginalXYZ.Y, false);
                    lLoc.SetAttributeValue("z", _Points[i].OriginalXYZ.Z, false);
                    lLoc.SetAttributeValue("rT", _Points[i].TasterRadius, false);
                    lLoc.SetAttributeValue("d", _Points[i].NominalXYZ.Radius * 2.0);
                    lLoc.SetAttributeValue("h", _Points[i].NominalXYZ.Z);

                    lLoc.SetAttributeValue("f", _Points[i].F, false);
                    lLoc.SetAttributeValue("u", _Points[i].NominalUVW.X);
                    lLoc.SetAttributeValue("v", _Points[i].NominalUVW.Y);
                    lLoc.SetAttributeValue("w", _Points[i].NominalUVW.Z);

                    lLoc.SetAttributeValue("nom_index", Nominals.Shape[_Points[i].ShapePointIndex].OriginalIndex);
                    // The tooth number is 1-based and includes the shape point's tooth shift;
                    // adding the tooth count first keeps the sum non-negative. For example, Zz =
                    // 5, ToothIndex 0 and shift -1 give (0 - 1 + 5) % 5 + 1 = 5.
                    lLoc.SetAttributeValue("tooth_no", (_Points[i].ToothIndex + Nominals.Shape[_Points[i].ShapePointIndex].OriginalToothShift + lCutSplinesToothWise) % lCutSplinesToothWise + 1);
                    lLoc.SetAttributeValue("status", _Points[i].Status.ToString());
                }
            }
        }

        /// <summary>
        /// Read configuration from XML, check if enabled, compute radius range and if needed the corresponding height range
        /// </summary>
        /// <param name="ARadius"> Radius range</param>
        /// <param name="AMainHeight"> Height range</param>
        /// <returns> WorkpieceResult.TE8 in case of wrong configuration</returns>
        protected WorkpieceResult DoGetActiveTestRange(out TInterval ARadius, out TInterval AMainHeight)
        {
            AMainHeight = null;

            // The configured value is a diameter interval, so each end is halved to get radii.
            var lUserRange = EvaluationNode.GetNode("ranges").GetNode("range[@specific='base']")
                                              .GetNode("D").Get_DiameterInterval();

            ARadius = new TInterval(lUserRange.Start / 2, lUserRange.End / 2);

            // A missing range comes back as the TInterval.NaN instance itself. The fallback is the
            // root-to-tip radius interval, widened by half its own length.
            if (ReferenceEquals(lUserRange, TInterval.NaN))
            {
                // no tooth range defined by user; fallback to nominal CYL: additional PlateSurface computation required
                ARadius = new TInterval(Nominals.RootRadius, Nominals.TipRadius);
                ARadius.Normalize();
                ARadius.Spread(ARadius.Length / 2);
            }


            // A range of (almost) zero width cannot restrict the fit, so it is reported as invalid
            // evaluation information.
            if (ARadius.Length <= 1e-13)
            {
                return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_main_range", "{70EB22B9-D3E0-4166-936F-2A1E3585FD46}", WorkpieceResult.InvalidEvaluationInformation);
            }

            // The height is not restricted for a transverse section.
            AMainHeight = TInterval.NaN;

            return WorkpieceResult.NoError;
        }

        protected virtual void DoSetBogen()
        {
            // After SetBogen assigns curve positions, any point that lies before the first point
            // is moved one full period (Zz times SplineParameterEnd) later. For example, with Zz =
            // 3 and an end of 1, a first point at 2.8 and a later one at 0.1 turn the latter into
            // 3.1, so positions increase from the first point without a wrap.
            _Points.SetBogen(FilterMode.fmFilterProjectedShape, Nominals, Nominals);
            for (int i = 1; i < _Points.Count(); i++)
            {
                if (_Points[i].CurveLengthPos < _Points[0].CurveLengthPos)
                {
                    _Points[i].CurveLengthPos += Nominals.Zz * Nominals.Shape.SplineParameterEnd;
                }

            }
        }

        protected WorkpieceResult DoSortPoints()
        {
            // The sort follows the spline elements and this section's Charakteristic, and it
            // always reports NoError.
            _Points.SortPoints(ElementMode.Spline, this.Charakteristic);
            return WorkpieceResult.NoError;
        }

        #region IGetFlankPoints Member

        /// <summary>
        /// Returns the discrete set of measuring points intersecting with the Tooth AxSection lines.
        /// </summary>
        /// <param name="ACounting"></param>
        /// <param name="AFlankDirection"></param>
        /// <param name="ACollectPointsNX"></param>
        /// <param name="ADiameterRange"></param>
        /// <param name="AHeightRange"></param>
        /// <returns></returns>
        CommonResult IGetFlankPoints.GetFlankPoints(int ACounting, TFlankDirection AFlankDirection, out IPointResultsNX ACollectPointsNX, TInterval ADiameterRange, TInterval AHeightRange)
        {
            var lPointSet = new TMeasuringPointSet();
            // The output stays null unless a matching point is found, so callers must check it
            // even when the method returns NoError.
            ACollectPointsNX = null;

            if (_Points == null || _Points.Count() == 0) { return CommonResult.GeneralError; }

            // The acceptance threshold for FN is the first point's probe radius. Below 0.1 it
            // falls back to TipRadius times Pitch divided by 5, for example 50 * 0.2 / 5 = 2.
            double lTasterradiusThreshold = _Points.First().TasterRadius;
            if (lTasterradiusThreshold < 0.1)
            {
                lTasterradiusThreshold = Nominals.TipRadius * Nominals.Pitch / 5.0;
            }

            // ACounting is 1-based here, hence ToothIndex + 1. Flank directions are compared
            // through their numeric values.
            var lPointResult = from item in _Points
                               where item.FlankDirection.AsDouble() == AFlankDirection.AsDouble()
                                     && item.ToothIndex + 1 == ACounting
                                     && Math.Abs(item.FN) < lTasterradiusThreshold
                               select item;
            if (lPointResult.Count() > 0)
            {
                ACollectPointsNX = lPointResult.GetPoints(ADiameterRange, AHeightRange);
            }

            return CommonResult.NoError;
        }

        #endregion

        #region IGetCirclePoints Member
        /// <summary>
        /// Returns the discrete set of measuring points intersecting with the tooth root (nominal cyl) or tooth tip cylinder (nominalcyl + 2*1/2profile height).
        /// </summary>
        /// <param name="ACounting">Tooth number, range [1,Zz]</param>
        /// <param name="ACirclePosition">Root or tip position </param>
        /// <param name="AReadMeasuringPointsNX"></param>
        /// <returns></returns>
        CommonResult IGetCirclePoints.GetPoints(int ACounting, TCircleLocation ACirclePosition, out IReadMeasuringPointsNX AReadMeasuringPointsNX)
        {
            var lPointSet = new TMeasuringPointSet();
            // The half-pitch angular shift moves the counting boundaries. It is cleared when
            // exactly one of "tip" and "counting gaps" holds, so tip on teeth and root on gaps use
            // no shift.
            double lAngularDirectionMidPitch = Nominals.AngularDirection * Nominals.Pitch * 0.5;

            if (ACirclePosition == TCircleLocation.Tip ^ Nominals.TeethCountingGaps == TCountingType.Gaps) lAngularDirectionMidPitch = 0;

            // threshold distance between nomimal cylinder and z range of the section
            var lRadiusThreshold = new TInterval(Nominals.TipRadius, Nominals.RootRadius).Length / 2;

            // When the target is the tip and InternalExternal is not -1, or the root and it is -1,
            // the point farthest from the fit center is chosen; in the other cases the nearest one
            // is.
            if (ACirclePosition == TCircleLocation.Tip ^ (int)Nominals.InternalExternal == -1)
            {
                var lPointResult = from item in _Points
                                   where !item.Status.TestOneFlag(StatusMask.Gap | StatusMask.Outside) &&
                                         Nominals.CalculateCountingIndex(item.XYZ.PolarAngle - lAngularDirectionMidPitch, item.XYZ.Z) == ACounting
                                   select item;

                if (lPointResult.Count() > 0)
                {
                    // external or left flank
                    var lFoundPoint = lPointResult.First();

                    // This distance is the plain distance from the fitted center (the Radius of
                    // the difference vector), not a squared value.
                    var lDistToFitSquared = (lFoundPoint.XYZ - Fit_params.FitCenter).Radius;

                    foreach (var item in lPointResult)
                    {
                        var lTestValueSquared = (item.XYZ - Fit_params.FitCenter).Radius;
                        if (lTestValueSquared > lDistToFitSquared)
                        {
                            lFoundPoint = item;

                            lDistToFitSquared = (item.XYZ - Fit_params.FitCenter).Radius;

                        }
                    }

                    // The chosen point is only accepted when its distance, minus the target radius
                    // and the signed probe radius, is within the tolerance. For example, tip 50,
                    // probe 1, external and distance 52 give |52 - 50 - 1| = 1 < 5.
                    if (Math.Abs(lDistToFitSquared - ((ACirclePosition == TCircleLocation.Tip) ? Nominals.TipRadius : Nominals.RootRadius) - Nominals.InternalExternal.AsDouble() * lFoundPoint.TasterRadius) < lRadiusThreshold)
                    {
                        lPointSet.AddPoint(new TMeasuringPoint(lFoundPoint.XYZ, lFoundPoint.TasterRadius, StatusMask.None));
                    }
                }
            }
            else
            {
                // This mirrors the branch above but keeps the point nearest to the fit center.
                var lPointResult = from item in _Points
                                   where !item.Status.TestOneFlag(StatusMask.Gap | StatusMask.Outside) &&
                                         Nominals.CalculateCountingIndex(item.XYZ.PolarAngle - lAngularDirectionMidPitch, item.XYZ.Z) == ACounting
                                   select item;

                if (lPointResult.Count() > 0)
                {
                    // internal or right flank
                    var lFoundPoint = lPointResult.First();

                    var lDistToFitSquared = (lFoundPoint.XYZ - Fit_params.FitCenter).Radius;

                    foreach (var item in lPointResult)
                    {
                        var lTestValueSquared = (item.XYZ - Fit_params.FitCenter).Radius;
                        if (lTestValueSquared < lDistToFitSquared)
                        {
                            lFoundPoint = item;
                            lDistToFitSquared = (item.XYZ - Fit_params.FitCenter).Radius;
                        }
                    }

                    if (Math.Abs(lDistToFitSquared - ((ACirclePosition == TCircleLocation.Tip) ? Nominals.TipRadius : Nominals.RootRadius) - Nominals.InternalExternal.AsDouble() * lFoundPoint.TasterRadius) < lRadiusThreshold)
                    {
                        lPointSet.AddPoint(new TMeasuringPoint(lFoundPoint.XYZ, lFoundPoint.TasterRadius, StatusMask.None));
                    }
                }
            }

            // At most one point is returned; an empty set with NoError means no point of that
            // tooth was close enough to the circle.
            AReadMeasuringPointsNX = lPointSet;

            return CommonResult.NoError;
        }
        #endregion

        #region IGetCirclePointsByIndex Member
        /// <summary>
        /// Returns points of a given outline point (AOutlinePointIndex)
        /// </summary>
        /// <param name="ACounting">Tooth number, range [1,Zz]</param>
        /// <param name="ACirclePosition"></param>
        /// <param name="AOutlinePointIndex"></param>
        /// <param name="AReadMeasuringPointsNX"></param>
        /// <returns></returns>
        CommonResult IGetCirclePointsByIndex.GetPoints(int ACounting, TCircleLocation ACirclePosition, int AOutlinePointIndex, out IReadMeasuringPointsNX AReadMeasuringPointsNX)
        {
            var lPointSet = new TMeasuringPointSet();

            #region different offset and gap handling Rotor transverse
            double lAngularDirectionMidPitch = Nominals.AngularDirection * Nominals.Pitch * 0.5;
            // In VDI counting mode the half-pitch shift points the other way.
            if (Nominals.TeethCountingIndexMode == TCountingIndexMode.VDI) lAngularDirectionMidPitch *= -1.0;
            // Ignore AngularDirection with gap
            if (ACirclePosition == TCircleLocation.Tip ^ Nominals.TeethCountingGaps == TCountingType.Gaps) lAngularDirectionMidPitch = 0;
            #endregion

            // The index is range-checked against the shape count, although the lookup below
            // matches it as text against OriginalIndex and OriginalIndex2.
            if (AOutlinePointIndex < 0 || AOutlinePointIndex >= Nominals.Shape.Count)
            {
                Workpiece.Logger?.Error($"Collect circle points - Cannot find outline point index: {AOutlinePointIndex} {{43053CF4-8E09-425F-B662-32C54BD7BFA0}}");
                AReadMeasuringPointsNX = null;
                return CommonResult.GeneralError;
            }

            // Get the point Parameter
            double lLookUpParameter = double.NaN;
            for (int i = 0; i < Nominals.Shape.Count; i++)
            {
                if (Nominals.Shape.Points[i].OriginalIndex == AOutlinePointIndex.ToString() ||
                     Nominals.Shape.Points[i].OriginalIndex2 == AOutlinePointIndex.ToString())
                {
                    // The parameter is moved into the neighbouring period according to the sign of
                    // the shift and then advanced by ACounting periods. For example, with an end
                    // of 1, a parameter of 0.2, a positive shift and ACounting 3, it becomes 1.2
                    // and then 4.2.
                    lLookUpParameter = Nominals.Shape.Parameter(i);

                    if (lAngularDirectionMidPitch > 0.0 && lLookUpParameter < 0.5 * Nominals.Shape.SplineParameterEnd) lLookUpParameter += Nominals.Shape.SplineParameterEnd;
                    if (lAngularDirectionMidPitch < 0.0 && lLookUpParameter > 0.5 * Nominals.Shape.SplineParameterEnd) lLookUpParameter -= Nominals.Shape.SplineParameterEnd;

                    lLookUpParameter += ACounting * Nominals.Shape.SplineParameterEnd;
                    break;
                }
            }

            // used spline parameter range (one tooth)
            var lSplineParameterEnd = Nominals.Zz * Nominals.Shape.SplineParameterEnd;

            if (!lLookUpParameter.IsNaN())
            {
                // Get the closest point respecting the spline parameter

                var lPointResult = from item in _Points
                                   where !item.Status.TestOneFlag(StatusMask.Gap | StatusMask.Outside) &&
                                         Nominals.CalculateCountingIndex(item.XYZ.PolarAngle - lAngularDirectionMidPitch, item.XYZ.Z) == ACounting
                                   select item;

                if (lPointResult.Count() > 0)
                {
                    // get the point with the smallest parameter distance
                    var lFoundPoint = lPointResult.First();
                    // The search keeps the point whose curve position is closest to the target
                    // parameter.
                    var lDistSq = Math.Abs(lFoundPoint.CurveLengthPos - lLookUpParameter);

                    foreach (var pt in lPointResult)
                    {
                        var lTestValue = pt.CurveLengthPos - lLookUpParameter;
                        // Differences larger than half the span are wrapped around. For example,
                        // with a span of 4 a difference of 3.5 counts as -0.5.
                        if (lTestValue > 0.5 * lSplineParameterEnd)
                        {
                            lTestValue -= lSplineParameterEnd;
                        }
                        if (lTestValue < -0.5 * lSplineParameterEnd)
                        {
                            lTestValue += lSplineParameterEnd;
                        }

                        if (Math.Abs(lTestValue) < lDistSq)
                        {
                            lFoundPoint = pt;
                            lDistSq = Math.Abs(lTestValue);
                        }
                    }

                    // create result point set
                    lPointSet.AddPoint(new TMeasuringPoint(lFoundPoint.XYZ, lFoundPoint.TasterRadius, StatusMask.None));
                }
            }
            else
            {
                // An index that is in range but matches no OriginalIndex text leaves the parameter
                // NaN and ends here.
                Workpiece.Logger?.Error($"Collect circle points - Cannot find outline point index: {AOutlinePointIndex}  {{16B34EEC-77D0-4CA9-9DC0-9A35E4305B37}}");
                AReadMeasuringPointsNX = null;
                return CommonResult.GeneralError;
            }

            AReadMeasuringPointsNX = lPointSet;

            return CommonResult.NoError;
        }
        #endregion

        #region IDistancedObject Member
        /// <summary>
        /// Only two transverse sections have a distance, the height difference between them; any
        /// other object, or a NaN Z00 on either side, gives NaN.
        /// </summary>
        double IDistancedObject.Dist(IDistancedObject AOtherObject)
        {
            if (AOtherObject is TRotorTransverseSection lDstObj)
            {
                return Math.Abs(Z00 - lDstObj.Z00);
            }

            return double.NaN;
        }
        #endregion

        /// <summary>
        /// Creates a copy of this section
        /// </summary>
        /// <returns></returns>
        public IObjectNX CopyObject()
        {
            // The copy is built through the copy constructor, so it has this section's tooth
            // selection, options and Z00.
            return new TRotorTransverseSection(this);
        }
    }
}
