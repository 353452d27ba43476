/*
 * Fits a measured gear gauge to its nominal gear and derives gauge features from the fit.
 * DoCopyPoints, or the ICopyGaugePointsNX sources in DoBasicEvaluation, fill the shared _Points
 * array. KernelMath2.PassVerzahnung then fits those points inside the Base range, and ToothAngle,
 * FitRotation, FitCenter and Z00 are kept from that fit. DoAdditionalEvaluations needs those
 * fields, so the basic evaluation must run first. Its task handlers write effective tooth or gap
 * thickness, axis position and taper, and the bearing curve into ResultsNode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear.Interfaces;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;


namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
	/// <summary>
	/// Klasse zum Messen einer Lehre
	/// Implementiert Standardfunktionen
	/// </summary>
	public partial class TGearGauge : TCommonRootPointResultsObject< TGaugePointResult >, IGetTransformationInfo, IBearingCurvePoints
    {
        /// <summary>
        /// Builds _Points from MeasuringPoints after the base copy succeeds. The counting angle is
        /// computed once per loop pass with fixed inputs (right flank, counting value 0), so every
        /// point gets the same tooth index. If that angle is NaN, the slot is left as the resize
        /// made it. The method returns NoError whether or not any point was filled.
        /// </summary>
        protected override WorkpieceResult DoCopyPoints(ITransformation ATransformation)
        {
            WorkpieceResult Result;
            if ((Result = base.DoCopyPoints(ATransformation)).IsNotOK())
            {
                return Result;
            }

            if (MeasuringPoints.Count > 0)
            {
                Array.Resize(ref _Points, MeasuringPoints.Count);
                for (int Index = 0; Index < MeasuringPoints.Count; Index++)
                {
                    TFlankDirection FlanckDirection = TFlankDirection.Right;

                    double Counting0 = 0.0;

                    double TempAngle = Nominals.DoCalculateTeethCountingAngle(FlanckDirection, Counting0, -1);
                    if (!double.IsNaN(TempAngle))
                    {
                        int TempIndex = Nominals.CalculateCountingIndex(TempAngle);

                        // create a point result for assessment
                        _Points[Index] = new TGaugePointResult(new TInvolutePointResult(MeasuringPoints[Index]), TempIndex, FlanckDirection);

                        // transform XYZ coordinate
                        _Points[Index].XYZ = ATransformation.Transform(_Points[Index].XYZ);

                        // Keeps a separate copy of the transformed coordinate, so later changes to
                        // XYZ do not alter TransformedXYZ.
                        _Points[Index].TransformedXYZ = new TVector3D(_Points[Index].XYZ);
                    }
                }
            }

            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoInitEvaluation()
        {
            WorkpieceResult Result;

            // The base initialisation must succeed before the evaluation info is derived from the
            // current options.
            if ((Result = base.DoInitEvaluation()).IsNotOK())
            {
                return Result;
            }



            // ermittel evaluation info aus den aktuellen options
            if ((Result = DoInit_DetermineEvaluationInfo(null)).IsNotOK())
            {
                return Result;
            }

            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            WorkpieceResult Result = WorkpieceResult.NoError;


            if ((Result = base.DoInit_ReadEvaluationInfo()).IsNotOK())
            {
                return Result;
            }


            // Reads the gauge options; each invalid value is logged and replaced by a default
            // rather than failing the evaluation.
            MSXML2.IXMLDOMNode OptionsNode = EvaluationNode.GetNode("options");

            DeviationDirection = DeviationDirectionExtension.TryConvertToDeviationDirection(
                OptionsNode.GetOption("deviation_direction", "transverse"), 
                TDeviationDirection.Transverse,
                item => { Workpiece.Logger?.Warn($"invalid value: '{item}' for options.option.deviation_direction. fallback to: 'transverse'"); });

            GaugeFitMode = OptionsNode.GetOption("condition", TGaugeFit.ConditionGauss.ConvertToString()).ConvertToGaugeFit();

            // Each "fitting" value only removes flags from AllParam: "no_axis" drops Axis,
            // "no_position_axis" drops Position and Axis, and "entire" or any unknown value keeps
            // every parameter.
            GaugeFitOptions = TGaugeFitOption.AllParam; // standard
            switch( OptionsNode.GetOption( "fitting", "entire" ) )
            {
                case "no_axis": GaugeFitOptions = TGaugeFitOption.AllParam & (~TGaugeFitOption.Axis); break;
                case "no_position_axis": GaugeFitOptions = TGaugeFitOption.AllParam & (~(TGaugeFitOption.Position | TGaugeFitOption.Axis)); break;
                case "entire": break;
                default: Workpiece.Logger?.Warn($"invalid value: '{OptionsNode.GetOption("fitting", string.Empty)}' for options.option.fitting. fallback to: 'entire'"); break;
            }

            // A failed range read is turned into the error result, but the fit options above stay
            // assigned.
            RangeDefinitions = new TFlankRangeDefinitions();
            if (!RangeDefinitions.ReadRanges(EvaluationNode))
            {
                Result = HandleError<TFlankRangeDefinition>(RangeDefinitions);
            }

            return Result;
        }

        protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
        {
            WorkpieceResult Result;

            if ((Result = base.DoPrepareEvaluation(AEvaluationStage)).IsNotOK())
            {
                return Result;
            }

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Collects the working points, fits them to the nominal gear within the Base range, and
        /// stores the fit for the later tasks. A non-null TErrorInfo from the fit is logged and
        /// returned. The axis transformation is written only at the Full stage.
        /// </summary>
        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            int Index = 0;
            if (_Points != null)
            {
                Index = _Points.Count();
            }

            // Accumulate all SourcePOs that represent Measured Points
            if (SourcePOs.Count() > 0)
            {
                // when SourcePOs are defined don't take the nominals into account
                Index = 0;
            }

            // retrieve the source types to save the references to the measuring objects that yielded points
            MSXML2.IXMLDOMNode SourceTypes = ResultsNode.GetNodeExt("sourcetypes", true, true);

            EvaluationSteps Steps = default;

            foreach (TCommonRootObject Measuring in SourcePOs)
            {
                ICopyGaugePointsNX MainGaugePoints = Measuring as ICopyGaugePointsNX;
                if (MainGaugePoints != null)
                {
                    // Each source is evaluated at the same stage first, so its points are current
                    // before they are read.
                    Measuring.DoEvaluation(AEvaluationStage, out Steps);

                    // Grows the array by the source's full count. The resize after the loop trims
                    // it back to the points actually read, because GetWorkingPoint may reject some
                    // indices.
                    Array.Resize(ref _Points, Index + MainGaugePoints.Count);

                    int BeforeIndex = Index;

                    for (int I = 0; I < MainGaugePoints.Count; I++)
                    {
                        if (MainGaugePoints.GetWorkingPoint(
                            I,
                            out double WorkingX,
                            out double WorkingY,
                            out double WorkingZ,
                            out TFlankDirection FlankDirection,
                            out int Tooth) == CommonResult.NoError)
                        {
                            MainGaugePoints.GetOriginalPoint(I,
                                                         out double OriginalX,
                                                         out double OriginalY,
                                                         out double OriginalZ,
                                                         out double Phi0,
                                                         out StatusMask Status);

                            // Combines the working coordinates with the original point's Phi0 and
                            // status. The original coordinates are not used.
                            _Points[Index] = new TGaugePointResult(new TInvolutePointResult(new TMeasuringPoint(
                                                WorkingX, WorkingY, WorkingZ, Phi0, Status)), Tooth, FlankDirection);
                            Index++;
                        }
                    }
                    // A source is referenced under sourcetypes only if it contributed at least one
                    // point.
                    if (Index > BeforeIndex)
                    {
                        SourceTypes.GetNodeExt( $"ref[@type='{Measuring.ResultsNode.nodeName}']", true, false);
                    }
                    Array.Resize(ref _Points, Index);
                }
            }

            WorkpieceResult GetRangeResult = DoGetActiveTestRange(out TInterval RMain, out TInterval ZMain);
            if (GetRangeResult != WorkpieceResult.NoError)
            {
                return GetRangeResult;
            }

            // order the intervals
            RMain.Normalize();
            ZMain.Normalize();

            TInterval ZInterval = TInterval.NaN;
            foreach (TGaugePointResult EachPoint in _Points)
            {
                ZInterval.Expand(EachPoint.OriginalXYZ[2]);
            }

            // The axial spread of the original Z values must reach a tenth of the base radius.
            // Example: with Rb = 40 the threshold is 4, so points spanning z = 1..3 (length 2)
            // switch the axis fit off. The field is changed in place, so the flag stays cleared
            // until DoInit_ReadEvaluationInfo assigns the options again.
            if (ZInterval.Length < 0.1 * Nominals.Rb)
            {
                // withut z being taken into account there's no way to get the fit correctly
                GaugeFitOptions &= ~TGaugeFitOption.Axis;
            }

            // Z00, the mean of the measured height range, is the height at which
            // DoCalculateGaugeAxis later evaluates the fitted axis.
            Z00 = ZInterval.Mean;

            TErrorInfo PassVerzahnungResult = KernelMath2.PassVerzahnung(
                    ref _Points,
                    RMain,
                    ZMain,
                    GaugeFitMode,
                    GaugeFitOptions,
                    Nominals,
                    out double Parameter_Delta,
                    out double Parameter_ZOffset,
                    out double Parameter_Psi_Winkel,
                    out double Parameter_OffsetAngle,
                    out TVector3D Parameter_OffsetCenter,
                    out TMatrix3x3 Parameter_FitRotataion);

            if (PassVerzahnungResult != null)
            {
                Workpiece.Logger?.Error(PassVerzahnungResult.Message);
                Workpiece.Logger?.Error(PassVerzahnungResult.GUID);
                return PassVerzahnungResult.WorkpieceResult;
            }

            ToothAngle = Parameter_OffsetAngle;
            FitRotation = Parameter_FitRotataion;
            FitCenter = Parameter_OffsetCenter;

            if (AEvaluationStage == EvaluationStage.Full)
            {
                // Each full evaluation gets a freshly generated transformation ID. The
                // Transformation property exposes this object.
                AxisTransformationInfo = new TTransformationInfo(Parameter_OffsetCenter, Parameter_FitRotataion, Workpiece.IDManager.GenerateID(GenerateNumberID.TransformationID));

                AxisTransformationInfo.Write(ResultsNode);
            }

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Replaces any earlier probe_diameters nodes with one list of distinct probe diameters, in
        /// order of first appearance. Each diameter is twice TasterRadius, formatted with the
        /// invariant culture, and duplicates are detected on that string. Example: radii 1.5, 1.5,
        /// 0.75 give "3" and "1.5".
        /// </summary>
        protected void DoDetermineGaugeProbeDiameter()
        {
            // remove all probe_diameters entries from the ResultsNode first
            while (ResultsNode.DeleteNode("probe_diameters"))
            { }

            List<string> DiameterList = new List<string>();
            for (int Index = 0; Index < _Points.Length; Index++)
            {
                string DiameterString = (_Points[Index].TasterRadius * 2).ToString(System.Globalization.CultureInfo.InvariantCulture); ;
                if (!DiameterList.Contains(DiameterString))
                {
                    DiameterList.Add(DiameterString);
                }
            }

            MSXML2.IXMLDOMNode ProbeDiameterNode = ResultsNode.AddElement("probe_diameters");

            foreach (string DiameterString in DiameterList)
            {
                MSXML2.IXMLDOMNode DiameterNode = ProbeDiameterNode.AddElement("probe_diameter");
                DiameterNode.SetValue(DiameterString);
            }

        }

        /// <summary>
        /// Only the range of type Base is used. If it is missing, both out intervals stay null and
        /// an InvalidEvaluationInformation error is recorded on ResultsNode.
        /// </summary>
        protected WorkpieceResult DoGetActiveTestRange(out TInterval AMainDiameter, out TInterval AMainHeight)
        {
            AMainDiameter = null;
            AMainHeight = null;
            TFlankRangeDefinition ActualRange = RangeDefinitions.Find(item => item.Type == RangeSpecific.Base);
            if (ActualRange == null)
            {
                return ResultsNode.SetErrorInfo<WorkpieceResult>(
                    Workpiece?.Logger,
                    "missing evaluation_main_range",
                    "{C255560C-EA18-42F1-B7DB-6719132A096D}",
                    WorkpieceResult.InvalidEvaluationInformation
                );
            }

            AMainDiameter = new TInterval(ActualRange.D.Start, ActualRange.D.End);
            AMainHeight = new TInterval(ActualRange.Z.Start, ActualRange.Z.End);

            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoBasicEvaluationFinalize(WorkpieceResult APreviousBasicEvaluationResult)
        {
            // Probe diameters are written whatever the earlier result was, and that result is
            // passed through unchanged.
            DoDetermineGaugeProbeDiameter();

            return APreviousBasicEvaluationResult;
        }

        /// <summary>
        /// Runs every enabled thickness, gap and axis task, but only the first enabled
        /// bearing-curve task. The task handlers' results are not checked, and the method always
        /// returns NoError.
        /// </summary>
        protected override WorkpieceResult DoAdditionalEvaluations()
        {
            // looping all tasks for calculation of tooth thickness
            foreach (MSXML2.IXMLDOMNode TaskNode in EvaluationNode.GetNodes("tasks/task[@type='calculate tooth_thickness_effective']").WhereIsEnabled())
            {
                DoCalculateToothOrGapthickness_effective(TaskNode);
            }

            // looping all tasks for calculation of gap thickness
            foreach (MSXML2.IXMLDOMNode TaskNode in EvaluationNode.GetNodes("tasks/task[@type='calculate gap_thickness_effective']").WhereIsEnabled())
            {
                DoCalculateToothOrGapthickness_effective(TaskNode, true);
            }

            // looping all tasks for calculation of axis
            foreach (MSXML2.IXMLDOMNode TaskNode in EvaluationNode.GetNodes("tasks/task[@type='calculate gauge_axis']").WhereIsEnabled())
            {
                DoCalculateGaugeAxis(TaskNode);
            }

            MSXML2.IXMLDOMNode BearingCurveTask = EvaluationNode.GetNode("tasks/task[@type='calculate bearing_curve']").WhereIsEnabled();

            if (BearingCurveTask != null )
            {
                // An unknown deviation direction falls back to Normal.
                KernelMath2.DoCalculateBearingCurve(
                    BearingCurveTask.GetOption("deviation_direction", "normal").TryConvertToDeviationDirection( TDeviationDirection.Normal, dev_string => {  new System.IndexOutOfRangeException( "{031B4C11-60AC-4567-8EFC-CD0372DC43D5}" + dev_string); }),
                    Nominals,
                    _Points,
                    out BearingCurve );


                ResultsNode.GetNodeExt("feature[@type='bearing_curve_count']", true, true)
                           .SetAttributeValue("name", "bearing_curve_count")
                           .SetAttributeValue("tid", BearingCurveTask.GetAttributeValue("tid", -1))
                           .SetAttributeValue("value", BearingCurve.Count());

            }

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Fe is the radial offset from the origin of the fitted axis point at height Z00. That
        /// point is (0, 0, Z00) rotated by the transposed fit rotation and then shifted by
        /// FitCenter. Ft is the tilt of the axis over the face width. Example: FitRotation[2,0] =
        /// 0.001, FitRotation[2,1] = 0 and FaceWidth = 20 give Ft = 0.02.
        /// </summary>
        internal WorkpieceResult DoCalculateGaugeAxis(MSXML2.IXMLDOMNode ATaskNode)
        {
            // feature named 'fe' determines the calculated but unsummetric position
            MSXML2.IXMLDOMNode FeNode = ATaskNode.CreateResultFeatureNode(ResultsNode, ATaskNode.GetFeatureNode("fe"));
            // feature named 'ft' determines the calculated taper of the axis
            MSXML2.IXMLDOMNode FtNode = ATaskNode.CreateResultFeatureNode(ResultsNode, ATaskNode.GetFeatureNode("ft"));

            // Nothing is computed when the task requests neither feature.
            if (FeNode == null && FtNode == null)
            {
                return WorkpieceResult.NoError;
            }

            TVector3D tmp = TVector3D.Zero;
            tmp[2] = Z00;
            tmp = TMatrix3x3.Transpose(FitRotation) * tmp + FitCenter;

            double Fe = CommonMath.Hypot(tmp[0], tmp[1]);
            double Ft = Nominals.FaceWidth * CommonMath.Hypot(FitRotation[2, 1], FitRotation[2, 0]);
            FeNode.SetAttributeValue("value", Fe);
            FtNode.SetAttributeValue("value", Ft);

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Converts the fitted half-angle at the requested diameter into an arc length. The result
        /// is a tooth thickness, or with AAsGap a gap width, that is written as feature Sv or Ev.
        /// </summary>
        internal WorkpieceResult DoCalculateToothOrGapthickness_effective(MSXML2.IXMLDOMNode ATaskNode, bool AAsGap = false)
        {
            MSXML2.IXMLDOMNode EffectiveNode = ATaskNode.CreateResultFeatureNode(ResultsNode, ATaskNode.GetFeatureNode(AAsGap ? "Ev" : "Sv"));

            if (EffectiveNode == null)
            {
                return WorkpieceResult.NoError;
            }



            string elementdiameter = ATaskNode.GetOption("diameter", "");

            // From here on, "diameter" holds the radius.
            double diameter = Nominals.GetDiameterFromString(elementdiameter) / 2; // convert diameter to radius

            // beta_x is the helix angle at that radius, scaled from the reference radius R0
            // through tan(Beta0n).
            double beta_x = Math.Atan(Math.Tan(Nominals.Beta0n) * diameter / Nominals.R0);

            TDeviationDirection DeviationDirection = ATaskNode.GetOption("deviation_direction", "normal").TryConvertToDeviationDirection(TDeviationDirection.Normal, dev_string => {  new System.IndexOutOfRangeException( "{0E4B59CB-D0D1-4D90-982E-09DE4BCDDCB9}" + dev_string); });

            double Factor = double.NaN;
            // Factor projects the transverse arc onto the requested direction. For the axial
            // direction, beta_x = 0 (a spur gear) makes it infinite. A direction not listed leaves
            // Factor as NaN, and the written value then becomes NaN.
            switch (DeviationDirection)
            {
                case TDeviationDirection.Axial: Factor = 1.0 / Math.Tan(Math.Abs(beta_x)); break;
                case TDeviationDirection.Normal: Factor = Math.Cos(beta_x); break;
                case TDeviationDirection.Transverse: Factor = 1.0; break;
            }

            // Tb is the angular pitch. Example: Zz = 20 gives Tb ≈ 0.31416.
            double Tb = 2 * Math.PI / Nominals.Zz;
            // The flank angle at the radius is doubled to span the whole tooth. External gears use
            // the right flank and all others the left.
            double effective = InvoluteMath.GetPhiAtRadius(diameter, ToothAngle, Nominals.Rb, Nominals.Betabn, 0, (Nominals.InternalExternal == TInternalExternal.External) ? TFlankDirection.Right : TFlankDirection.Left, TNominalOrientation.Traditional) * 2.0;
            effective = CommonMath.NormalizeAngle(effective);
            if (AAsGap)
            {
                // The gap is the pitch minus the tooth angle. Example: 0.31416 − 0.15 = 0.16416
                // rad, and at radius 50 in the transverse direction that gives about 8.21.
                effective = Tb - effective;
            }
            effective = effective * diameter * Factor;

            EffectiveNode.SetAttributeValue("value", effective);

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Assigned in DoInit_ReadEvaluationInfo. DoGetActiveTestRange depends on it.
        /// </summary>
        protected TFlankRangeDefinitions RangeDefinitions { get; private set; }

        #region IBearingCurvePoints

        /// <summary>
        /// Returns null on success and a TErrorInfo for an index outside 0..ResultsCount−1. In that
        /// case both outputs stay NaN.
        /// </summary>
        public TErrorInfo GetResults(int AIndex, out double AReference, out double AValue)
        {
            AReference = double.NaN;
            AValue = double.NaN;

            if (AIndex < 0 || AIndex >= ResultsCount)
            {
                return new TErrorInfo(
                    "Index out of bounds within BearingCurve",
                    "{20A94E1E-DC5E-489E-8385-7A888B0219A7}",
                    WorkpieceResult.GeneralError);
            }
            AReference = BearingCurve[AIndex].X;
            AValue = BearingCurve[AIndex].Y;
            return null;

        }

        public int ResultsCount => BearingCurve.Length;

        /// <summary>
        /// Set only by a Full-stage basic evaluation.
        /// </summary>
        public ITransformation Transformation => AxisTransformationInfo;
        #endregion

    }
}
