/*
 * Holds the nominal geometry of a worm. It loads that geometry from the XML datastore and answers
 * the tooth-thickness, sphere-measurement, counting-angle and deviation queries built on it.
 * Almost every query branches on Model. For ZI it delegates to the embedded GearBaseNominals,
 * which is loaded only for that model. For every other model it works on the left and right Flanks
 * through RotorMath. DoLoadNominals must run first: it sets Model, Dm, Mx and ToothThicknessR0 and
 * then loads both flanks, which are constructed with a reference to this object and so share its
 * state.
 */
using System;
using MSXML2;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Worm
{
    /// <summary>
    /// Worm variant of the offset nominals; the ZI/non-ZI split below decides which of
    /// GearBaseNominals or Flanks carries the actual geometry for a given call.
    /// </summary>
    public class TWormNominals : TOffsetNominals
    {
        /// <summary>
        /// Tool geometry read from the shared basics node during loading; the two angles are stored
        /// in radians, and missing values stay NaN.
        /// </summary>
        internal TWormTool ToolData;

        public TWormModel Model { get; private set; }

        /// <summary>
        /// Tooth thickness at the reference radius, filled at the end of loading from an explicit
        /// value, from GearBaseNominals (ZI), from relative_tooththickness, or from a half-pitch
        /// default.
        /// </summary>
        public double ToothThicknessR0 { get; internal set; }

        /// <summary>
        /// Gets the distance of the tooththickness reference plane from the Tool Axis
        /// </summary>
        public double ToothThicknessReferenceHeight { get; internal set; }

        /// <summary>
        /// Left and right flank nominals; both are created in the constructor with this as owner
        /// and loaded last in DoLoadNominals, left before right.
        /// </summary>
        public TFlankNominalsContainer<TWormNominals, TWormFlankNominals> Flanks { get; private set; }

        /// <summary>
        /// Involute gear data used by every ZI branch; it is loaded only when Model is ZI, so for
        /// other models it keeps its constructor defaults.
        /// </summary>
        public TGearNominals GearBaseNominals;

        /// <summary>
        /// Reference radius is derived from Dm both ways, e.g. Dm = 40 reads as 20, and setting 20
        /// stores Dm = 40.
        /// </summary>
        public override double ReferenceRadius
        {
            get { return 0.5 * Dm; }
            protected set { Dm = 2.0 * value; }
        }

        public TWormNominals()
        {
            ToolData = new TWormTool();
            Flanks = new TFlankNominalsContainer<TWormNominals, TWormFlankNominals>(new TWormFlankNominals(this),
                new TWormFlankNominals(this));
            GearBaseNominals = new TGearNominals();
        }

        /// <summary>
        /// Loads in a fixed order: base data, helix check, worm model, tool data, ZI gear data, Dm,
        /// Mx, lead angle, thickness reference and ToothThicknessR0, then both flanks; the first
        /// failing step returns its error and later steps are skipped.
        /// </summary>
        protected override WorkpieceResult DoLoadNominals(IWorkpieceNX ARootWorkpiece, IXMLDOMNode ABasicdataNode)
        {
            var result = base.DoLoadNominals(ARootWorkpiece, ABasicdataNode);
            if (result.IsNotOK())
                return result;

            // A worm needs a hand, so a straight helix direction is rejected as invalid nominal
            // data before anything else is read.
            if (HelixDirection == THelixDirection.Straight)
                return DOMDatastore.SetErrorInfo(ARootWorkpiece.ResultsNode.parentNode,
                    ARootWorkpiece?.Logger,
                    EvaluationError.IsInvalidNominalData("helix_direction"),
                    "{DD9FF53B-49F4-4B4A-A31A-A72856D94F16}",
                    WorkpieceResult.InvalidNominalParameter);


            // The basics data node without a direction attribute holds values shared by both
            // flanks; the per-direction nodes are consulted only as a fallback for the axial
            // module.
            var sharedDataNode = ARootWorkpiece.DataStore.GetNode(@"gear_data_interface_format/nominals/basics/data[not(@direction)]");   
            {
                string worm_model = sharedDataNode.GetValue("worm_model", "");
                // The model code must be exactly two characters; a missing entry defaults to an
                // empty string and fails here.
                if (worm_model.Length!=2)
                    return DOMDatastore.SetErrorInfo(ARootWorkpiece.ResultsNode.parentNode,
                        ARootWorkpiece?.Logger,
                        "Worm model not defined",
                        "{E2875C7C-3A52-4D1B-8F97-CD098676CD8F}",
                        WorkpieceResult.InvalidNominalParameter);

                
                // The callback sets result to InvalidNominalParameter on an unparseable code, so
                // the following IsNotOK check is what actually rejects it; ZI is only the fallback
                // value given to the converter.
                Model = WormModelExtension.TryConvertToWormModel(worm_model, TWormModel.ZI,
                    invalidModel =>
                    {
                        result = WorkpieceResult.InvalidNominalParameter;
                    });

                if (result.IsNotOK())
                {
                    return DOMDatastore.SetErrorInfo(ARootWorkpiece.ResultsNode.parentNode,
                        ARootWorkpiece?.Logger,
                        "Worm model not defined",
                        "{E2875C7C-3A52-4D1B-8F97-CD098676CD8F}",
                        WorkpieceResult.InvalidNominalParameter);
                }
                
                
                    // Missing tool values come back as NaN and stay NaN through the
                    // degree-to-radian conversion.
                    ToolData.ToolLeadAngle =
                        sharedDataNode.GetValue("tool_lead_angle", double.NaN)
                            .DegToRad();
                    ToolData.ToolAngle =
                        sharedDataNode.GetValue("tool_angle", double.NaN)
                            .DegToRad();
                    ToolData.ToolWidth =
                        sharedDataNode.GetValue("tool/@width_on_reference_diameter", double.NaN);
                    ToolData.ToolDiameter =
                        sharedDataNode.GetValue("tool/@reference_diameter", double.NaN);
                    // Without an explicit tool_distance, the default is half the sum of the tool
                    // and worm reference diameters, e.g. 80 and 40 give 60; if either diameter is
                    // missing the result is NaN.
                    ToolData.ToolDistance = sharedDataNode.GetValue("tool_distance",
                        0.5 * (ToolData.ToolDiameter + sharedDataNode.GetValue("reference_diameter", double.NaN)));
                

                // GearBaseNominals is loaded from the same workpiece only for ZI worms, and before
                // any of its values are used below.
                if (Model == TWormModel.ZI)
                {
                    GearBaseNominals.Load(ARootWorkpiece);
                }

                // The reference diameter is mandatory for every model; ReferenceRadius and the
                // non-ZI diameter lookups all derive from it.
                Dm = sharedDataNode.GetValue("reference_diameter", double.NaN);
                if (Dm.IsNaN())
                {
                    return DOMDatastore.SetErrorInfo(ARootWorkpiece.ResultsNode.parentNode,
                        ARootWorkpiece?.Logger,
                        EvaluationError.IsInvalidNominalData("reference_diameter"),
                        "{A5A3AE77-F9EA-4B7F-B279-BF137C097ECC}",
                        WorkpieceResult.InvalidNominalParameter);
                }

                // When no shared axial module is given, the directional values are combined;
                // missing values are not treated as an error here.
                Mx = sharedDataNode.GetValue("axial_module", double.NaN);

                if (Mx.IsNaN())
                {
                   // Left and right basics nodes are read only for this fallback.
                   var left  = ARootWorkpiece.DataStore
                        .GetNode(@"gear_data_interface_format/nominals/basics/data[@direction='left']");
                   var right = ARootWorkpiece.DataStore
                        .GetNode(@"gear_data_interface_format/nominals/basics/data[@direction='right']");

                    var mx_left  = left.GetValue("axial_module", double.NaN);
                    var mx_right = right.GetValue("axial_module", double.NaN);

                    if (mx_left.IsNaN())
                    {
                        Mx = mx_right;
                    }
                    else if (mx_right.IsNaN())
                    {
                        Mx = mx_left;
                    }
                    else
                    {
                        // Both sides present are averaged, e.g. 2.0 and 2.1 give 2.05; one missing
                        // side takes the other, and both missing leave Mx as NaN.
                        Mx = 0.5*(mx_right + mx_left);
                    }
                }

                // Only the magnitude of Gamma is used, so the hand has no effect on the
                // cosine/sine projections below; a missing lead angle (NaN) aborts loading.
                double beta = Math.Abs(Gamma);
                if (beta.IsNaN())
                {
                    return DOMDatastore.SetErrorInfo(ARootWorkpiece.ResultsNode.parentNode,
                        ARootWorkpiece?.Logger,
                        EvaluationError.IsInvalidNominalData("lead_angle"),
                        "{06C5FE88-A753-4E97-B721-BB8637EBB7A5}",
                        WorkpieceResult.InvalidNominalParameter);
                }

                // The thickness reference height is taken from the tooththickness_reference value,
                // or else from the reference_height attribute of the tooththickness node; it may
                // remain NaN.
                ToothThicknessReferenceHeight =
                    sharedDataNode.GetValue("tooththickness_reference", double.NaN);
                if (ToothThicknessReferenceHeight.IsNaN())
                {
                    ToothThicknessReferenceHeight = sharedDataNode.GetNode("tooththickness")
                        .GetAttributeValue("reference_height", double.NaN);
                }


                // Reset to NaN so the fallback chain below can tell whether any source supplied a
                // value.
                ToothThicknessR0 = double.NaN;
                // An explicit thickness is read when there is no addendum modification or the
                // model is not ZI.
                if (sharedDataNode.GetValue("addendum_modification", double.NaN).IsNaN() ||
                    Model != TWormModel.ZI)
                {
                    ToothThicknessR0 = sharedDataNode.GetValue("tooththickness", double.NaN);

                    // The direction attribute defaults to Transverse; any direction other than
                    // Transverse or Axial leaves the value as given.
                    switch (sharedDataNode.GetValue("tooththickness/@direction", "")
                        .TryConvertToDeviationDirection(TDeviationDirection.Transverse))
                    {
                        case TDeviationDirection.Transverse:
                            // Example: 3.0 with beta = 0.1 rad becomes 3.0 * cos(0.1) ≈ 2.985.
                            ToothThicknessR0 *= Math.Cos(beta);
                            break;
                        case TDeviationDirection.Axial:
                            ToothThicknessR0 *= Math.Sin(beta);
                            break;
                    }
                }

                // For ZI this value always replaces whatever was read above, taken from the loaded
                // involute gear data projected with sin(beta).
                if (Model == TWormModel.ZI)
                {
                    ToothThicknessR0 = GearBaseNominals.TransverseToothThicknessR0*
                                       Math.Sin(beta); //Tooththickness at radius reference
                }

                // Only when no source has produced a value yet is the thickness derived from
                // relative_tooththickness as a fraction of the axial pitch Mx * π.
                if (ToothThicknessR0.IsNaN()) //relative to axial module
                {
                    double tooththicknessReferenceRelative =
                        sharedDataNode.GetValue("relative_tooththickness", double.NaN);

                    // Values below 0 or at or above 1 are rejected; a missing value (NaN) passes
                    // this check because both comparisons are false, and ToothThicknessR0 then
                    // stays NaN.
                    if (tooththicknessReferenceRelative < 0.0 || tooththicknessReferenceRelative >= 1.0)
                    {
                        return DOMDatastore.SetErrorInfo(ARootWorkpiece.ResultsNode.parentNode,
                            ARootWorkpiece?.Logger,
                            EvaluationError.IsInvalidNominalData("relative_tooththickness"),
                            "{590E9AF0-A2A2-42C2-A84D-8E2243AAC187}",
                            WorkpieceResult.InvalidNominalParameter);
                    }

                    if (Model == TWormModel.ZI)
                    {
                        // Example for ZI: Mx = 2, fraction 0.5, beta = 0.1 gives 2 * π * 0.5 /
                        // tan(0.1) ≈ 31.31.
                        ToothThicknessR0 =
                            Mx*Math.PI*tooththicknessReferenceRelative/Math.Tan(beta);
                    }
                    else
                    {
                        // Example for other models: Mx = 2, fraction 0.5, beta = 0.1 gives 2 * π *
                        // 0.5 * cos(0.1) ≈ 3.126.
                        ToothThicknessR0 =
                            Mx*Math.PI*tooththicknessReferenceRelative*Math.Cos(beta);
                    }


                }

                // Non-ZI worms without any thickness input fall back to half the axial pitch, the
                // same result as a relative thickness of 0.5; ZI worms get no default here.
                if (ToothThicknessR0.IsNaN() && Model != TWormModel.ZI)
                {
                    ToothThicknessR0 =
                        0.5*Mx*Math.PI*Math.Cos(beta);
                    //When relative tooththickness is not defined for non-involute worms for compatibility
                }
            }

            // Flanks are loaded only after all shared values above are set; a failure on the left
            // flank returns before the right one is loaded.
            result = Flanks[TFlankDirection.Left].Load(ARootWorkpiece, this, TFlankDirection.Left);
            if (result.IsNotOK())
                return result;

            result = Flanks[TFlankDirection.Right].Load(ARootWorkpiece, this, TFlankDirection.Right);

            return result;
        }

        /// <summary>
        /// Writes derived diameters and then each flank's additional data; a failure in the base or
        /// left step stops before the later writes.
        /// </summary>
        protected override WorkpieceResult DoStoreAdditionals(IWorkpieceNX ARootWorkpiece, IXMLDOMNode AAdditionaldataNode)
        {
            var result = base.DoStoreAdditionals(ARootWorkpiece, AAdditionaldataNode);

            if (result.IsNotOK())
                return result;

            if (Model == TWormModel.ZI)
            {
                // ZI diameters are written as twice the radii held by GearBaseNominals.
                AAdditionaldataNode.SetValue("base_diameter", (2.0 * GearBaseNominals.Rb));
                AAdditionaldataNode.SetValue("pitch_diameter", (2.0 * GearBaseNominals.R0));
                AAdditionaldataNode.SetValue("operating_pitch_diameter",
                    (2.0 * GearBaseNominals.Rv));
            }
            else
            {
                // Other models have no separate base or operating circle written, so Dm is written
                // as the pitch diameter.
                AAdditionaldataNode.SetValue("pitch_diameter", Dm);
            }

            if ((result = Flanks[TFlankDirection.Left].StoreAdditionals(ARootWorkpiece)).IsNotOK())
            {
                return result;
            }

            if ((result = Flanks[TFlankDirection.Right].StoreAdditionals(ARootWorkpiece)).IsNotOK())
            {
                return result;
            }

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// ZI delegates to the gear data; other models measure the thickness at ARadius in the
        /// axial section, and AZ00 is not used on that path.
        /// </summary>
        public override double DoCalculateNominalToothThickness(double AZ00, double ARadius)
        {
            if (Model == TWormModel.ZI)
            {
                return GearBaseNominals.DoCalculateNominalToothThickness(AZ00, ARadius);
            }
            else
            {
                return NominalTooththickness(ARadius, TDeviationDirection.Axial);
            }
        }

        /// <summary>
        /// For non-ZI the distance comes from RotorMath with a sphere radius of half the diameter
        /// and zero offsets; the evaluation radius, status mask and coordinates it returns are
        /// discarded.
        /// </summary>
        public override double DoCalculateNominalSphereDistance(double AZ00, double ASphereDiameter)
        {
            if (Model == TWormModel.ZI)
            {
                return GearBaseNominals.DoCalculateNominalSphereDistance(AZ00, ASphereDiameter);
            }
            else
            {
                double evaluation_radius;
                StatusMask status_mask;
                TVector3D coords;
                return RotorMath.SphereDistance(this, Flanks[TFlankDirection.Left], Flanks[TFlankDirection.Right],
                    0.5 * ASphereDiameter, 0, 0, AZ00,
                    out evaluation_radius, out status_mask, out coords);
            }
        }

        /// <summary>
        /// Turns a flank best-fit offset into a counting angle through the overload that matches
        /// the model; a NaN offset ends the calculation with NaN.
        /// </summary>
        public override double CalculateFeedin(System.Collections.Generic.IEnumerable<TPointResult> APoints, TFlankDirection AFlankDirection, int APresetCountingNo)
        {
            double offset = CalculateFlankBestfitOffset(APoints, AFlankDirection);
            if (offset.IsNaN())
                return double.NaN;

            // For VDI counting on gaps, the right flank's offset is shifted by one pitch, with its
            // sign set by InternalExternal.
            if (TeethCountingIndexMode == TCountingIndexMode.VDI && 
                AFlankDirection == TFlankDirection.Right &&
                TeethCountingGaps == TCountingType.Gaps)
            {
                offset += InternalExternal.AsDouble()*Pitch;
            }


            if (Model == TWormModel.ZI)
            {
                return DoCalculateTeethCountingAngle(AFlankDirection, offset, APresetCountingNo);
            }
            else
            {
                // Non-ZI counting works from a rotor fit result that carries the offset with 0.0
                // as its second value.
                var fitresult = new TRotorFitResult(offset, 0.0);

                return DoCalculateTeethCountingAngle(fitresult, APresetCountingNo);
            }


        }

    
        /// <summary>
        /// Returns the nominal sphere distance and, through the out parameters, the axial steps of
        /// the sphere against each flank; when the distance is NaN both steps are NaN.
        /// </summary>
        public override double DoCalculateNominalSphereSteps(double AZ00, double ASphereDiameter, out double ALeftStep, out double ARightStep)
        {
            double sphere_distance;
            if (Model == TWormModel.ZI)
            {
                sphere_distance = GearBaseNominals.DoCalculateNominalSphereSteps(AZ00, ASphereDiameter, out ALeftStep, out ARightStep);
            }
            else
            {
                double evaluation_radius;
                StatusMask status_mask;

                TVector3D coords;
                sphere_distance = RotorMath.SphereDistance(this, Flanks[TFlankDirection.Left], Flanks[TFlankDirection.Right],
                    0.5 * ASphereDiameter, 0, 0, AZ00,
                    out evaluation_radius, out status_mask, out coords);

                // Steps are computed at the evaluation radius that RotorMath found for the sphere
                // contact.
                if (!sphere_distance.IsNaN())
                {
                    // Left
                    double phi_flank_right = Flanks[TFlankDirection.Left].Shape.FindParameterAtRadius(evaluation_radius, TRotorFlankDirection.Left);


                    // The same point result is reused for both flanks; only T is changed for the
                    // second one, and V stays 0.0.
                    TRotorPointResult rotorPointResult = new TRotorPointResult()
                    {
                        T = phi_flank_right,
                        V = 0.0
                    };
                    var rotorFitResult = new TRotorFitResult(0.0, 0);
                    RotorMath.CalculateSurfacepoint(this, Flanks[TFlankDirection.Left], ref rotorPointResult,
                        rotorFitResult);
                    // The step is the sphere radius times the third component of the nominal flank
                    // normal; the left flank's value is written to ARightStep.
                    ARightStep = 0.5 * ASphereDiameter * rotorPointResult.NominalUVW[2];

                    // Right
                    double phi_flank_left = Flanks[TFlankDirection.Right].Shape.FindParameterAtRadius(evaluation_radius, TRotorFlankDirection.Right);
                    rotorPointResult.T = phi_flank_left;
                    RotorMath.CalculateSurfacepoint(this, Flanks[TFlankDirection.Right], ref rotorPointResult,
                        rotorFitResult);
                    // Likewise, the right flank's value is written to ALeftStep.
                    ALeftStep = 0.5 * ASphereDiameter * rotorPointResult.NominalUVW[2];
                }
                else
                {
                    ARightStep = double.NaN;
                    ALeftStep = double.NaN;
                }
            }

            return sphere_distance;
        }

        /// <summary>
        /// Returns the spherecenter position rotated by Z00.
        /// </summary>
        public override TVector3D DoCalculateNominalSpherePosition(double AOffsetRight, double AOffsetLeft, double AZ00, double ASphereDiameter)
        {
            // ZI positions are accepted only if they are not NaN and the sphere actually contacts
            // the flank at the resulting radius.
            if (Model == TWormModel.ZI)
            {
                var flanknominalLeft = GearBaseNominals.DoCalculateNominalSpherePosition(AOffsetRight, AOffsetLeft,
                    AZ00, ASphereDiameter);
                if (!flanknominalLeft.IsNaN &&
                    GearBaseNominals.TestSphereContactOnFlank(flanknominalLeft.Radius, ASphereDiameter / 2))
                    return flanknominalLeft;
                else
                    return TVector3D.NaN;
            }
            else
            {
                double evaluation_radius;
                StatusMask status_mask;
                TVector3D nominalXYZ;
                // The offsets are passed through to RotorMath here, unlike in the distance
                // calculations, which pass zeros.
                RotorMath.SphereDistance(this, Flanks[TFlankDirection.Left], Flanks[TFlankDirection.Right],
                    0.5 * ASphereDiameter, AOffsetRight, AOffsetLeft, AZ00,
                    out evaluation_radius, out status_mask, out nominalXYZ);
                // A reported calculation problem makes the position NaN even if coordinates were
                // returned.
                if (status_mask.TestOneFlag(StatusMask.CalculationProblems))
                    nominalXYZ = TVector3D.NaN;

                // Contact outside the flank range also yields NaN, since TestSphereContactOnFlank
                // always reports contact for non-ZI models.
                if (IsInFlankRange(evaluation_radius))
                    return nominalXYZ;
                else
                    return TVector3D.NaN;
            }
        }


        /// <summary>
        /// Berechnet den Wert des Zaehlwinkels eines gegebenen Radius zwischen dem
        /// angegebenen Zahn und Zahn 1 am Teilzylinder für den rechten Flankensummenlehren Durchgang.
        /// 
        /// Berechnet den Phase0 derart, daß die Sollflankentangentialabweichungen durch Drehen
        /// des Werkstückes gegen den Uhrzeigersinn schlanker werden. (Hier, nicht global!)
        /// Zaehlradien, an denen die Tangente nahe am Wälzzylinder anliegt und Phi0 kleiner als - Pi/2 werden trotzdem
        /// größer - Pi/2, wenn sie auf der falschen Seite des Nullpunkts liegen.
        /// Der Phase0 kann daher auch außerhalb des Intervalls -PI bzw. PI liegen.
        /// 
        /// Der Phi0 ist Teil der Rotorwerte.
        /// </summary>
        public double DoCalculateTeethCountingAngle(TRotorFitResult AFitResult, int APresetToothNo)
        {
            

            // This overload serves only non-ZI worms and throws for ZI, which must use the
            // flank/angle overload.
            if (Model == TWormModel.ZI)
            {
                throw new Exception("wrong code path for involute worms {F515879D-8EEE-4DEC-A11D-CBA6FB0FB86F}");
            }

            double phi_counting;
            if (((IShapeNominals)Flanks[TFlankDirection.Left]).DefinitionPlane==RotordefinitionPlane.Normal)
            {
                // For normal-plane flank definitions the axial offset is turned into an angle as
                // -offset * hand * 2 / (Mx * Zz) and normalized, e.g. offset 1, hand +1, Mx 2, Zz
                // 1 gives -1 rad; otherwise the offset is already used as the angle.
                phi_counting = (-AFitResult.Offset * HelixDirection.AsDouble()*2.0/ Mx / Zz).NormalizeAngle();
            }
            else
            {
                phi_counting = AFitResult.Offset;
            }


            // Phi0 is updated only for a valid angle, so a NaN result leaves the previous Phi0 in
            // place.
            if (!double.IsNaN(phi_counting))
                Phi0 = BaseAngleFromPresetTooth(phi_counting, APresetToothNo);

            return phi_counting;
        }


        /// <summary>
        /// ZI-only counterpart: it throws unless the model is ZI and the gear data has a positive
        /// R0, i.e. GearBaseNominals was loaded, then copies the gear's Phi0 when the angle is
        /// valid.
        /// </summary>
        public double DoCalculateTeethCountingAngle(TFlankDirection AFlankDirection, double APhiBase,
            int APresetToothNo)
        {
            
            if (GearBaseNominals.R0 <= 0 || Model != TWormModel.ZI)
            {
                throw new Exception("wrong code path for not involute worms {C8B365A3-CFD6-40AE-A073-B55E09CE835B}");
            }

            double phi_counting = GearBaseNominals.DoCalculateTeethCountingAngle(AFlankDirection, APhiBase, APresetToothNo);

            if (!double.IsNaN(phi_counting))
                Phi0 = GearBaseNominals.Phi0;
            return phi_counting;
        }


        /// <summary>
        /// Calculates the Toothrthickness at the evaluation radius AEvaluationRadius.
        /// This depends on the module modification.
        ///
        /// The deviation direction is parameterized because of ISO 21771, which defines the toothtickness as normal to the helix
        /// and differs from the bevel and hypoid tooththickness which ist tangential.
        /// </summary>
        public double NominalTooththickness(double AEvaluationRadius, TDeviationDirection ADefinitionPlane)
        {
            // The angle is computed here from Mx, Zz and Dm rather than taken from Gamma, e.g. Mx
            // 2, Zz 1, Dm 40 gives atan(0.05) ≈ 0.04996 rad.
            var beta = Math.Atan(Mx * Zz / Dm);

            // A radius the flank shape cannot reach yields NaN, which is returned at once; the
            // right flank is checked the same way.
            var left_flank_parameter = Flanks[TFlankDirection.Left].Shape.FindParameterAtRadius(AEvaluationRadius, TRotorFlankDirection.Left);
            if (left_flank_parameter.IsNaN())
            {
                return left_flank_parameter;
            }

            TRotorPointResult rotorPointResult_left =
                RotorMath.AxialSurfacepoint(this, Flanks[TFlankDirection.Left],
                    left_flank_parameter, 0.0, 0, new TRotorFitResult(0, 0));
           
            var right_flank_parameter = Flanks[TFlankDirection.Right].Shape.FindParameterAtRadius(AEvaluationRadius, TRotorFlankDirection.Right);
            if (right_flank_parameter.IsNaN())
            {
                return right_flank_parameter;
            }


            TRotorPointResult rotorPointResult_right =
                RotorMath.AxialSurfacepoint(this, Flanks[TFlankDirection.Right],
                    right_flank_parameter, 0.0, 0, new TRotorFitResult(0, 0));





            // The raw thickness is the axial (Z) distance between the left and right flank points
            // at the same radius.
            double b_n0 = Math.Abs(rotorPointResult_left.NominalXYZ[2] - rotorPointResult_right.NominalXYZ[2]);

            // For gap counting the tooth width is subtracted from the axial pitch, rounded to 12
            // significant digits, e.g. Mx 2 gives 6.28319 - 3.0 = 3.28319.
            if (TeethCountingGaps == TCountingType.Gaps)
            {
                b_n0 = CommonMath.RoundToSignificantDigits(Mx*Math.PI, 12) - b_n0;
            }

            // Normal scales by cos(beta) and Axial divides by tan(beta); any other direction
            // returns the axial distance unchanged.
            if (ADefinitionPlane == TDeviationDirection.Normal)
            {
                b_n0 *= Math.Cos(beta); // jetzt auf Normalschnitt projizieren
            }

            if (ADefinitionPlane == TDeviationDirection.Axial)
            {
                b_n0 /= Math.Tan(beta); // jetzt auf Stirnschnitt projizieren
            }



            return b_n0;
        }


        /// <summary>
        /// Maps a diameter name to a value; an empty name means the pitch diameter, and names not
        /// listed here go to the base class, whose non-finite results become NaN.
        /// </summary>
        public override double GetDiameterFromString(string ADiameterName)
        {
            switch (ADiameterName)
            {
                case "":
                case "pitch_diameter":
                    if (Model == TWormModel.ZI)
                        return (GearBaseNominals.R0 * 2.0);
                    else
                        return Dm;
                case "reference_diameter":
                    return Dm;
                case "operating_pitch_diameter":
                    if (Model == TWormModel.ZI)
                        return (GearBaseNominals.Rv * 2.0);
                    else return Dm;
                default:
                {
                    var res = base.GetDiameterFromString(ADiameterName);
                    if (res.IsDoubleFinite())
                        return res;
                    return double.NaN;
                }
            }
        }


        /// <summary>
        /// ZI delegates; other models run the rotor fit for counting, starting from the current
        /// Offset, over all given points.
        /// </summary>
        public override double CalculateFlankBestfitOffset(
            System.Collections.Generic.IEnumerable<TPointResult> APoints, TFlankDirection AFlankDirection)
        {
            if (Model == TWormModel.ZI)
            {
                return GearBaseNominals.CalculateFlankBestfitOffset(APoints, AFlankDirection);
            }
            else
            {
                var rotorFitResult0 = new TRotorFitResult(Offset, 0);
                TRotorPointResult[] rotorPointResult = APoints.Select(item => new TRotorPointResult(item)).ToArray();


                // A non-null return from the rotor fit is treated as failure and turns the offset
                // into NaN; otherwise the offset held by the fit result is returned.
                if (RotorMath.Rotorflaeche2013(this, Flanks[AFlankDirection],
                        RotorEvaluationMask.CalculateForCounting,
                        rotorPointResult, rotorFitResult0, AFlankDirection.ToRotorFlankDirection(),
                        TInterval.Infinity, TInterval.Infinity, -1)!= null)
                        rotorFitResult0.Offset= double.NaN;
                return rotorFitResult0.Offset;
            }
        }


        internal override double DoCalculateRadialToothThicknessDeviation(double APhiLeft, double APhiRight,
            double AHeight, double ARadius)
        {
            // ZI takes radial deviations from the gear data; other models use the base-class
            // calculation.
            if (Model == TWormModel.ZI)
            {
                return GearBaseNominals.DoCalculateRadialToothThicknessDeviation(APhiLeft, APhiRight, AHeight, ARadius);
            }
            return base.DoCalculateRadialToothThicknessDeviation(APhiLeft, APhiRight, AHeight, ARadius);
        }

        internal override double DoCalculateRadialGapThicknessDeviation(double APhiLeft, double APhiRight,
            double AHeight, double ARadius)
        {
            if (Model == TWormModel.ZI)
            {
                return GearBaseNominals.DoCalculateRadialGapThicknessDeviation(APhiLeft, APhiRight, AHeight, ARadius);
            }
            return base.DoCalculateRadialGapThicknessDeviation(APhiLeft, APhiRight, AHeight, ARadius);
        }

        internal override double DoCalculateAxialToothThicknessDeviation(double APhiLeft, double APhiRight,
            double AHeight, double ARadius)
        {
            if (Model == TWormModel.ZI)
            {
                return GearBaseNominals.DoCalculateAxialToothThicknessDeviation(APhiLeft, APhiRight, AHeight, ARadius);
            }
            else //For calculation it is analogous to ELL
            {
                // Non-ZI: the angle difference right minus left, signed by InternalExternal and
                // hand, converted from a transverse to an axial value at ARadius.
                return InternalExternal.AsDouble()*HelixDirection.AsDouble()*(APhiRight - APhiLeft)*
                       GetConversionFactor(ARadius, TDeviationDirection.Transverse, TDeviationDirection.Axial);
            }
        }

        internal override double DoCalculateAxialGapThicknessDeviation(double APhiLeft, double APhiRight,
            double AHeight,
            double ARadius)
        {
            if (Model == TWormModel.ZI)
            {
                return GearBaseNominals.DoCalculateAxialGapThicknessDeviation(APhiLeft, APhiRight, AHeight, ARadius);
            }
            else
            {
                // The gap version uses left minus right, so for the same inputs it is the negative
                // of the axial tooth thickness deviation.
                return InternalExternal.AsDouble()*HelixDirection.AsDouble()*(APhiLeft - APhiRight)*
                       GetConversionFactor(ARadius, TDeviationDirection.Transverse, TDeviationDirection.Axial);
            }
        }


        /// <summary>
        /// The offset between the middle of the floor of a tooth space and the middle of the top of
        /// the nearest neighboring tooth (positive if this tooth is right of the tooth space center line)
        /// </summary>
        internal override double NeighboringToothOffset()
        {
            // Non-ZI worms report no offset between tooth-space floor and neighbouring tooth top.
            if (Model == TWormModel.ZI)
            {
                return GearBaseNominals.NeighboringToothOffset();
            }
            else
            {
                return 0;
            }
        }


        /// <summary>
        /// Non-ZI models always report contact, which is why their sphere-position check relies on
        /// IsInFlankRange instead.
        /// </summary>
        public bool TestSphereContactOnFlank(double ASphereCenterRadius, double ASphereRadius)
        {
            if (Model == TWormModel.ZI)
                return GearBaseNominals.TestSphereContactOnFlank(ASphereCenterRadius, ASphereRadius);
            return true;
        }
    }
}
