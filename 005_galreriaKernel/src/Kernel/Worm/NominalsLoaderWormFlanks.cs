/*
 * Loads one flank's worm nominals from the workpiece XML data store and turns them into either
 * involute parameters (model ZI) or a sampled profile of radius versus axial position (models ZA,
 * ZN, ZK). Load reads the tool angle, tool width, ZK tool diameter and distance, axial module and
 * lead angle, falling back to the shared worm nominals, then calls CalculateShape, which picks a
 * sampler by worm model. ZN sampling uses R2NormalShape and NormalShapeCoords, and ZK sampling
 * uses the ZKPoint Newton solver. The points build a TNominalShape, which StoreAdditionals later
 * writes back under the module's results node together with the lead and the involute values.
 */
using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Common.Numerics;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using CommonMath = Zenlelio.DortaRa.InvoluteNX.Common.CommonMath;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Worm
{
    #region TWormFlankNominals

    /// <summary>
    /// Per-flank worm data; tool values are kept in ToolData, and GearFlankNominals links to the
    /// matching gear flank so ZI worms can reuse involute quantities.
    /// </summary>
    public class TWormFlankNominals : TFlankNominals<TWormNominals>, IShapeNominals
    {
        #region Properties

        /// <summary> Tool angle on one side. </summary>
        public double ToolAngle { get { return ToolData.ToolAngle; } protected set { ToolData.ToolAngle = value; } }

        /// <summary> Tool width on reference diameter. </summary>
        public double ToolWidth { get { return ToolData.ToolWidth; } protected set { ToolData.ToolWidth = value; } }

        /// <summary> Reference diameter of the ZK tool. </summary>
        public double ToolDiameter { get { return ToolData.ToolDiameter; } protected set { ToolData.ToolDiameter = value; } }

        /// <summary> Distance between axes for ZK tool. </summary>
        public double ToolDistance { get { return ToolData.ToolDistance; } protected set { ToolData.ToolDistance = value; } }

        /// <summary>
        ///     Gets the worm's <see cref="Lead" />.
        /// </summary>
        public double Lead => CommonMath.RoundToSignificantDigits(Mx * Math.PI * BaseNominals.Zz, 12);

        /// <summary>
        ///     Gets the worm's <see cref="Axialpitch" />.
        /// </summary>
        public double Axialpitch => CommonMath.RoundToSignificantDigits(Mx * Math.PI, 12);

        /// <summary> Axial module. </summary>
        public double Mx { get; protected set; }

        /// <summary> Lead angle at reference diameter. </summary>
        public double Gamma { get; protected set; }

        /// <summary>
        /// Taken from the base gear nominals for this flank's direction in Load; for ZI worms Load
        /// and CalculateInvoluteParameter write into it directly.
        /// </summary>
        public TGearFlankNominals GearFlankNominals;

        /// <summary>
        /// Backing store for the ToolAngle, ToolWidth, ToolDiameter and ToolDistance properties;
        /// per flank, separate from the base nominals' ToolData, which only serves as a fallback.
        /// </summary>
        protected TWormTool ToolData;

        /// <summary>
        /// Stays null for ZI worms, because CalculateShape returns before building a shape;
        /// DefinitionPlane and the outline export dereference it.
        /// </summary>
        public TNominalShape Shape { get; internal set; } = null;
        public RotordefinitionPlane DefinitionPlane { get { return Shape.DefinitionPlane; } }
        /// <summary>
        /// The samplers step by Length/(POINTS_PER_SHAPE-1), so the first and last of the 150
        /// samples fall exactly on the interval ends.
        /// </summary>
        const int POINTS_PER_SHAPE = 150;
        /// <summary>
        /// Fraction of the root-to-tip span by which the sampled range is spread, so the profile
        /// reaches beyond the nominal tooth.
        /// </summary>
        const double SHAPE_EXTENSION_FACTOR = 0.2;

        #endregion

        #region Methods

        /// <summary>
        /// Load assigns BaseNominals again, so the object can be rebound to other base nominals
        /// after construction.
        /// </summary>
        public TWormFlankNominals(TWormNominals ABaseNominals) : base(ABaseNominals)
        {
            // A fresh tool record per flank, so the protected property setters never write into
            // the base nominals' tool data.
            ToolData = new TWormTool();
        }

        /// <summary>
        /// Reads this flank's data in a fixed order: helix direction, tool data by model, Mx, then
        /// Gamma from Mx. Any missing required value returns an error result; otherwise the result
        /// of CalculateShape is returned.
        /// </summary>
        public WorkpieceResult Load(IWorkpieceNX ARootWorkpiece, TWormNominals ABaseNominals, TFlankDirection ADirection)
        {
            BaseNominals = ABaseNominals;
            Direction = ADirection;
            GearFlankNominals = ABaseNominals.GearBaseNominals.Flanks[ADirection];

            // Selects the basics data element whose direction attribute matches this flank, so
            // left and right flanks can carry different values.
            IXMLDOMNode lNode = ARootWorkpiece.DataStore.GetNode("gear_data_interface_format/nominals/basics/data[@direction='" + ADirection.ConvertToString() + "']");
            // A missing or unconvertible direction attribute falls back to the base nominals'
            // helix direction.
            HelixDirection = lNode.GetValue("helix_angle/@direction", string.Empty).TryConvertToHelixDirection(ABaseNominals.HelixDirection);

            if (ABaseNominals.Model != TWormModel.ZI) // ZA, ZN, ZK
            {
                // The file stores degrees; NaN is used as the default so a missing value can be
                // detected and replaced by the base tool angle.
                ToolAngle = lNode.GetValue("tool_angle", double.NaN).DegToRad();
                if (ToolAngle.IsNaN())
                {
                    ToolAngle = ABaseNominals.ToolData.ToolAngle;
                }

                ToolWidth = lNode.GetValue("tool/@width_on_reference_diameter", ABaseNominals.ToolData.ToolWidth);
                // Missing width is only fatal when ToothThicknessR0 is also NaN; the ZK shape
                // derives the width from that thickness.
                if (ToolWidth.IsNaN() && ABaseNominals.ToothThicknessR0.IsNaN())
                {
                    return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger, "Worm tool width not defined", "{6FF2BDAB-66E7-4AAB-B0A4-C873FF28827F}", WorkpieceResult.InvalidEvaluationInformation);
                }
            }
            else // CON
            {
                // Values are read in degrees and default to the base gear values, converted to
                // degrees so the default survives the DegToRad conversion unchanged; the helix
                // angle sign then follows this flank's HelixDirection.
                GearFlankNominals.Beta0n = lNode.GetValue("helix_angle", ABaseNominals.GearBaseNominals.Beta0n.RadToDeg()).DegToRad().AdjustBetaSign(HelixDirection);
                GearFlankNominals.Alpha0n = lNode.GetValue("pressure_angle", ABaseNominals.GearBaseNominals.Alpha0n.RadToDeg()).DegToRad();
                // This value is replaced later by CalculateInvoluteParameter, which recomputes
                // Alpha0t with atan(tan(α0n)/cos(β0n)).
                GearFlankNominals.Alpha0t = GearFlankNominals.Alpha0n / Math.Cos(GearFlankNominals.Beta0n);
                GearFlankNominals.Mn = lNode.GetValue("normal_module", ABaseNominals.GearBaseNominals.Mn);
            }

            if (ABaseNominals.Model == TWormModel.ZK)
            {
                ToolDiameter = lNode.GetValue("tool/@reference_diameter", ABaseNominals.ToolData.ToolDiameter);
                // Default centre distance is the mean of the tool and worm reference diameters,
                // e.g. tool 100 and Dm 40 give 70.
                ToolDistance = lNode.GetValue("tool_distance", 0.5 * (ToolDiameter + ABaseNominals.Dm));
                // Non-positive or missing distances fall back to the base tool data; only a
                // still-missing value is an error below.
                if (ToolDistance.IsNaN() || ToolDistance <= 0.0)
                {
                    ToolDistance = ABaseNominals.ToolData.ToolDistance;
                }

                if (ToolDistance.IsNaN())
                {
                    return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger, "Worm ZK tool not defined", "{085D7CFE-7BC3-463E-8D02-73728C027DD1}", WorkpieceResult.InvalidEvaluationInformation);
                }
            }

            Mx = lNode.GetValue("axial_module", ABaseNominals.Mx);
            if (Mx.IsNaN() && ABaseNominals.Model == TWormModel.ZI)
            {
                // For ZI worms without an axial module it follows from the normal module and the
                // helix angle; e.g. Mn = 2, β = 80° gives Mx = 2/sin 80° ≈ 2.031.
                Mx = GearFlankNominals.Mn / Math.Sin(Math.Abs(ABaseNominals.GearBaseNominals.Beta0n));
            }

            // tan γ = lead/(π·Dm) = Mx·Zz/Dm; e.g. Mx = 2, Zz = 2, Dm = 40 gives atan(0.1) ≈
            // 5.71°, signed by the helix direction. It becomes NaN when Mx or Dm is NaN.
            Gamma = HelixDirection.AsDouble() * Math.Atan(Mx * BaseNominals.Zz / ABaseNominals.Dm);
            if (Gamma.IsNaN())
            {
                double lBeta = lNode.GetValue("helix_angle", double.NaN).DegToRad();
                if (lBeta.IsNaN())
                {
                    Gamma = ABaseNominals.Gamma;
                }
                else
                {
                    // Lead angle as the complement of the helix angle, e.g. β = 84° gives γ = 6°,
                    // with the sign from HelixDirection.
                    Gamma = (Math.PI / 2 - Math.Abs(lBeta)) * HelixDirection.AsDouble();
                }
            }

            if (Gamma.IsNaN() || Mx.IsNaN())
            {
                return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger, "Worm lead not defined", "{AF3F5B2A-3527-473B-BDC9-A6CA79A50C3D}", WorkpieceResult.InvalidEvaluationInformation);
            }

            // Requires Mx, Gamma and the model's tool data set above.
            return CalculateShape(ARootWorkpiece);
        }

        /// <summary>
        /// ZK Cylinder-helix contact, more general model for axial contact for hollow-type tools which can cut in the TCC-physic of a standard involute gear.
        /// </summary>
        TNominalShapePoint[] CalculateZKShape()
        {
            // Each sample is solved by ZKPoint. A failure returns null, which CalculateShape
            // reports as an error.
            List<TNominalShapePoint> lPoints = new List<TNominalShapePoint>();

            if (ToolWidth.IsNaN())
            {
                // Derives the tool width from the normal pitch minus the tooth thickness; it stays
                // NaN if ToothThicknessR0 is NaN.
                ToolWidth = Mx * Math.PI * Math.Cos(Gamma) - BaseNominals.ToothThicknessR0;
            }

            TInterval lShapeStartEnd = new TInterval(BaseNominals.RootRadius, BaseNominals.TipRadius);
            lShapeStartEnd.Normalize();
            lShapeStartEnd.Spread(SHAPE_EXTENSION_FACTOR * lShapeStartEnd.Length);
            // Radius at which the half width 0.5*ToolWidth + (r - Dm/2)*tan(ToolAngle) of the
            // straight tool flank reaches zero. The range start is kept 1% above it.
            double lRtLimit = 0.5 * (BaseNominals.Dm - ToolWidth / Math.Tan(ToolAngle));
            if (lShapeStartEnd.Start < 1.01 * lRtLimit)
            {
                lShapeStartEnd.Start = 1.01 * lRtLimit;
            }

            double lT;
            double lIncrement = lShapeStartEnd.Length / (POINTS_PER_SHAPE - 1);
            for (int lPoint = 0; lPoint < POINTS_PER_SHAPE; lPoint++)
            {
                // Converts the sampled worm radius into a tool radius for ZKPoint, which starts
                // its search from rho = ToolDistance - rTool, i.e. the sampled radius.
                lT = ToolDistance - (lShapeStartEnd.Start + lPoint * lIncrement);
                TErrorInfo lZKError = ZKPoint(lT, out double lXi, out _, out _, out double lZeta);
                if (lZKError != null)
                {
                    return null;
                }
                // ZKPoint works with |Gamma|, so handedness and flank side are applied afterwards
                // through the sign of the axial coordinate.
                lZeta *= -BaseNominals.HelixDirection.AsDouble() * Direction.AsDouble();
                if (BaseNominals.TeethCountingGaps == TCountingType.Teeth)
                {
                    // For Teeth counting, the profile is shifted by half an axial pitch (π*Mx/2),
                    // measuring from the tooth centre instead of the gap.
                    lZeta += -BaseNominals.HelixDirection.AsDouble() * Direction.AsDouble() * Math.PI * Mx * 0.5;
                }

                // If the previous point's radius exceeds the newly solved radius, that point is
                // dropped; only the immediately preceding point is checked.
                if (lPoints.Count > 0 && lPoints.Last().Radius > lXi)
                {
                    lPoints.RemoveAt(lPoints.Count - 1);
                }

                var lPoint2 = new TNominalShapePoint(RotordefinitionPlane.Transverse, lXi, lZeta);
                lPoints.Add(lPoint2);
            }

            // When the solved radii start above the range start, a point at the start radius with
            // the first point's axial value extends the profile downward.
            if (lPoints.First().Radius > lShapeStartEnd.Start)
            {
                lPoints.Insert(0, new TNominalShapePoint(RotordefinitionPlane.Transverse, lShapeStartEnd.Start, lPoints.First().XY.Y));
            }

            return lPoints.ToArray();
        }

        /// <summary>
        ///     Line-helix contact, assuming a cylindrical core on a cylindrical worm with a rectangular profile in the center
        /// section. The face width of the profile depends on the tip and root radii of the workpiece and the tools crest
        /// width or tip edge width. With known pitch diameter, centre distance and normal tooth thickness of Y (Zn worms),
        /// or Z(Zk worms) without involute pressure angle are derived for this rectangular profile. This leads to the
        /// gears or worms such as those similar to DIN 3961 13.106 (Zn gears) and DIN 3961 13.120 (Zk worms).
        /// </summary>
        TNominalShapePoint[] CalculateZNShape()
        {
            List<TNominalShapePoint> lPoints = new List<TNominalShapePoint>();

            TInterval lShapeStartEnd;

            // Without a given tool width, it starts from half the normal pitch and is refined
            // below so the axial profile at the pitch radius fits the target.
            if (ToolWidth.IsNaN())
            {
                ToolWidth = 0.5 * Mx * Math.PI * Math.Cos(Gamma);

                // Target axial width at the pitch radius; half an axial pitch by default, or from
                // ToothThicknessR0 when that is known.
                double lTHelper = 0.5 * Axialpitch;

                if (!BaseNominals.ToothThicknessR0.IsNaN()) // tS0 is known
                {
                    lTHelper = BaseNominals.ToothThicknessR0 / Math.Sin(Math.Abs(BaseNominals.HelixAngle));
                    ToolWidth = (Mx * Math.PI - lTHelper) * Math.Cos(Gamma);
                }

                // Internal worms swap tooth and gap, so both the target and the tool width become
                // the complement within one pitch.
                if (BaseNominals.InternalExternal == TInternalExternal.Internal)
                {
                    lTHelper = Axialpitch - lTHelper;
                    ToolWidth = Mx * Math.PI * Math.Cos(Gamma) - ToolWidth;
                }

                TVector2D lp;
                double lDelta;
                do // iterate for correcting the tool width to better fit the space width.
                {
                    // R2NormalShape turns the pitch radius into the profile parameter;
                    // NormalShapeCoords returns the axial half width there.
                    lp = NormalShapeCoords(R2NormalShape(0.5 * BaseNominals.Dm));
                    // Mismatch between the gap left by twice the half width and the target; the
                    // correction is scaled to the normal section by cos(Gamma). The loop ends only
                    // when the mismatch falls to 1e-7 or below.
                    lDelta = Axialpitch - 2.0 * lp[1] - lTHelper;
                    ToolWidth += lDelta * Math.Cos(Gamma);
                } while (Math.Abs(lDelta) > 1e-7);
            }

            lShapeStartEnd = new TInterval(BaseNominals.RootRadius, BaseNominals.TipRadius);
            lShapeStartEnd.Normalize();
            lShapeStartEnd.Spread(SHAPE_EXTENSION_FACTOR * lShapeStartEnd.Length);
            // The sampled range is mapped from flank radii to the NormalShapeCoords parameter, so
            // the resulting radii span the spread root-to-tip interval.
            lShapeStartEnd.Start = R2NormalShape(lShapeStartEnd.Start);
            lShapeStartEnd.End = R2NormalShape(lShapeStartEnd.End);
            double lRtLimit = 0.5 * (BaseNominals.Dm - ToolWidth / Math.Tan(ToolAngle));
            if (lShapeStartEnd.Start < 1.01 * lRtLimit)
            {
                lShapeStartEnd.Start = 1.01 * lRtLimit;
            }

            double lIncrement = lShapeStartEnd.Length / (POINTS_PER_SHAPE - 1);
            double lt;
            for (int lPoint = 0; lPoint < POINTS_PER_SHAPE; lPoint++)
            {
                lt = lShapeStartEnd.Start + lPoint * lIncrement;
                TVector2D lP = NormalShapeCoords(lt);
                lP[1] *= HelixDirection.AsDouble() * Direction.AsDouble();

                // The half-pitch shift applies when exactly one of Teeth counting and internal
                // toothing holds, because internal toothing already swaps tooth and gap.
                if (BaseNominals.TeethCountingGaps == TCountingType.Teeth ^ BaseNominals.InternalExternal == TInternalExternal.Internal)
                {
                    lP[1] -= HelixDirection.AsDouble() * Direction.AsDouble() * Math.PI * Mx * 0.5;
                }

                // Endpoints are flagged as CoordinatesCalculatedBySeries; CalculateShape sets the
                // same flag again.
                var lPoint2 = new TNominalShapePoint(RotordefinitionPlane.Transverse, lP.X, lP.Y, (lPoint == 0 || lPoint == POINTS_PER_SHAPE - 1)
                    ? NominalMask.CoordinatesCalculatedBySeries : NominalMask.None);
                lPoints.Add(lPoint2);
            }

            return lPoints.ToArray();
        }

        /// <summary>
        /// Line-helix contact, for a conical/hyperboloid-core on a cylindrical worm assuming a triangular profile in the centre section,
        /// with the root radius suppressed to be an optimal sharp edge. The tooth thickness, radius of the pitch line and centre distance,
        /// that the narrowest position of the triangular profile is at the root radius, depends on the tip radius of the workpiece and
        /// the fixed toothing’s pressure angle (ISO 4468 1003; DIN 3960). They are similar to the worms according to ANSI B 6.2-1968).
        /// </summary>
        TNominalShapePoint[] CalculateZAShape()
        {
            List<TNominalShapePoint> lPoints = new List<TNominalShapePoint>();

            // Converts the tooth thickness to the axial section; internal worms use the complement
            // within one axial pitch (π*Mx).
            double lToothWidth = BaseNominals.ToothThicknessR0 / Math.Cos(Gamma);
            if (BaseNominals.InternalExternal == TInternalExternal.Internal)
            {
                lToothWidth = Mx * Math.PI - lToothWidth;
            }

            TInterval lStartEndRange = new TInterval(BaseNominals.RootRadius, BaseNominals.TipRadius);
            lStartEndRange.Normalize();
            lStartEndRange.Spread(SHAPE_EXTENSION_FACTOR * lStartEndRange.Length);
            double R, phi;

            double lIncrement = lStartEndRange.Length / (POINTS_PER_SHAPE - 1);
            for (int lPoint = 0; lPoint < POINTS_PER_SHAPE; lPoint++)
            {
                R = lStartEndRange.Start + lPoint * lIncrement;
                // Straight-sided axial profile: the half width grows by tan(ToolAngle) per unit
                // below the pitch radius. E.g. Dm = 40, R = 21, tan = 0.364 and width 3 give
                // 1.136.
                phi = (0.5 * BaseNominals.Dm - R) * Math.Tan(ToolAngle) + 0.5 * lToothWidth;
                phi *= -HelixDirection.AsDouble() * Direction.AsDouble();
                var lPoint2 = new TNominalShapePoint(RotordefinitionPlane.Transverse, R, phi, (lPoint == 0 || lPoint == POINTS_PER_SHAPE - 1)
                    ? NominalMask.CoordinatesCalculatedBySeries : NominalMask.None);
                lPoints.Add(lPoint2);
            }

            return lPoints.ToArray();
        }

        public WorkpieceResult CalculateShape(IWorkpieceNX ARootWorkpiece)
        {
            // Stays empty if BaseNominals.Model matches none of the cases.
            TNominalShapePoint[] lPoints = { };

            switch (BaseNominals.Model)
            {
                case TWormModel.ZI:
                    // ZI worms get involute parameters only; no Shape is built.
                    return CalculateInvoluteParameter();
                case TWormModel.ZA:
                    lPoints = CalculateZAShape();
                    break;
                case TWormModel.ZN:
                    lPoints = CalculateZNShape();
                    break;
                case TWormModel.ZK:
                    lPoints = CalculateZKShape();
                    if (lPoints == null)
                    {
                        return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger, "No solution for cone-helix contact", "{1E9A02FC-DAEE-4DFC-8367-190391C18D2C}", WorkpieceResult.InvalidEvaluationInformation);
                    }
                    break;
            }
            // Marks the range ends for the ZK profile, whose sampler sets no status flags.
            lPoints.First().Status |= NominalMask.CoordinatesCalculatedBySeries;
            lPoints.Last().Status |= NominalMask.CoordinatesCalculatedBySeries;

            // Point order is reversed when the teeth counting direction and the flank direction
            // have the same sign.
            if (BaseNominals.TeethCountingDirection.AsDouble() * Direction.AsDouble() > 0)
            {
                Array.Reverse(lPoints);
            }

            Shape = new TNominalShape();
            // Initialization failures are passed on to the workpiece result with their own message
            // and identifier.
            TErrorInfo lErrorInfo = Shape.Initialize(lPoints, RotordefinitionPlane.Transverse, BaseNominals, BaseNominals.Dm, Mx);
            if (lErrorInfo != null)
            {
                return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger, lErrorInfo.Message, lErrorInfo.GUID, lErrorInfo.WorkpieceResult);
            }

            Shape.FirstFlank = Direction.ToRotorFlankDirection();
            // Resets the spline start position to zero.
            Shape.SplineStart = 0d;

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Get flank nominals for worms according to standard DIN 3975 and DIN 3960.
        /// </summary>
        /// <returns> Always <see cref="WorkpieceResult.NoError"/>. </returns>
        public WorkpieceResult CalculateInvoluteParameter()
        {
            // manufacturing cylinder radius
            GearFlankNominals.Rv = 0.5 * BaseNominals.Dm + BaseNominals.GearBaseNominals.Xn * GearFlankNominals.Mn * BaseNominals.InternalExternal.AsDouble();
            // transverse pressure angle (Alpha0t) and base helix angle (Betabn)
            GearFlankNominals.Alpha0t = Math.Atan(Math.Tan(BaseNominals.GearBaseNominals.Alpha0n) / Math.Cos(GearFlankNominals.Beta0n));
            // Base helix angle from sin βb = sin β·cos αn, using the base gear normal pressure
            // angle rather than the flank's own value.
            GearFlankNominals.Betabn = Math.Asin(Math.Sin(GearFlankNominals.Beta0n) * Math.Cos(BaseNominals.GearBaseNominals.Alpha0n));

            // base and reference radius
            GearFlankNominals.Rb = 0.5 * BaseNominals.Dm * Math.Cos(GearFlankNominals.Alpha0t);
            // The reference radius is the worm pitch radius; for Rb above, cos(Alpha0t) times it
            // gives the base radius.
            GearFlankNominals.R0 = 0.5 * BaseNominals.Dm;

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Writes derived values under results/&lt;ModuleName&gt;/additionals. Non-ZI models need
        /// Shape from a successful Load; ZI models write no outline.
        /// </summary>
        public virtual WorkpieceResult StoreAdditionals(IWorkpieceNX ARootWorkpiece)
        {
            IXMLDOMNode lRootNode = ARootWorkpiece.DataStore.GetNodeExt("gear_data_interface_format/results/" + ARootWorkpiece.ModuleName + "/additionals");
            // Removes this flank's earlier basics data so repeated calls do not accumulate
            // duplicate entries.
            lRootNode.DeleteNodes($"basics/data[@direction = '{Direction.ConvertToString()}']");

            // Basics are written only when this flank's axial module differs exactly from the
            // shared one.
            if (Mx != BaseNominals.Mx)
            {
                IXMLDOMNode lNode = lRootNode.GetNodeExt("basics")?.AddElement("data")?.SetAttributeValue("direction", Direction.ConvertToString());
                // Missing parent or element creation yields GeneralError before any value is
                // written.
                if (lNode is null)
                {
                    return WorkpieceResult.GeneralError;
                }

                lNode.SetValue("pz", Lead);
                if (BaseNominals.Model == TWormModel.ZI)
                {
                    lNode.SetValue("base_diameter", GearFlankNominals.Rb * 2.0);
                    lNode.SetValue("pitch_diameter", GearFlankNominals.R0 * 2.0);
                    lNode.SetValue("operating_pitch_diameter", GearFlankNominals.Rv * 2.0);
                    lNode.SetValue("transverse_pressure_angle", GearFlankNominals.Alpha0t.RadToDeg());
                    lNode.SetValue("base_helix_angle", GearFlankNominals.Betabn.RadToDeg());
                }
            }
            if (BaseNominals.Model != TWormModel.ZI)
            {
                // An outline element with one point element per shape point is added under the
                // direction-specific shape node.
                IXMLDOMNode lNodeOutline = lRootNode?.GetNodeExt("shape[@direction='" + Direction.ConvertToString() + "']", true, true).AddElement("outline");
                for (int lPoint = 0; lPoint < Shape.Points.Length; lPoint++)
                {
                    IXMLDOMElement lNodePoint = lNodeOutline.AddElement("point");
                    // Each point stores its original index, radius (r), axial coordinate (z),
                    // status flags and mark.
                    lNodePoint.setAttribute("no", Shape.Points[lPoint].OriginalIndex);
                    lNodePoint.setAttribute("r", Shape.Points[lPoint].XY.X);
                    lNodePoint.setAttribute("z", Shape.Points[lPoint].XY.Y);
                    lNodePoint.setAttribute("status", Shape.Points[lPoint].Status.AsString());
                    lNodePoint.setAttribute("mark", Shape.Points[lPoint].Mark);
                }
            }

            return WorkpieceResult.NoError;
        }
        #endregion

        #region ZK worm helper functions
        /// <summary>
        /// ZK contact formalism
        /// </summary>
        public TErrorInfo ZKPoint(double rTool, out double rho, out double phi, out double psi, out double zeta)
        {
            //assuming pitch cylinder is at distance
            rho = ToolDistance - rTool;
            // Starting guesses: zero worm angle, tool angle π, and half the tool width as axial
            // coordinate.
            phi = 0.0;
            psi = Math.PI;
            zeta = 0.5 * ToolWidth;
            // Handedness is removed here; CalculateZKShape applies the sign to zeta afterwards.
            double lGamma = Math.Abs(Gamma);

            double[] lRightSideVector = new double[4];
            double[,] lCoefficientMatrix = new double[4, 4];
            TErrorInfo lErrorInfo = null;
            double lSumVector;

            // iterate the position
            int lCounter = 0;
            do
            {
                // Each row holds the negated partial derivatives of one residual with respect to
                // (rho, phi, psi, zeta), so solving against the residual vector yields a Newton
                // correction.
                lCoefficientMatrix[0, 0] = -Math.Cos(phi);
                lCoefficientMatrix[0, 1] = rho * Math.Sin(phi);
                lCoefficientMatrix[0, 2] = -rTool * Math.Sin(psi);
                lCoefficientMatrix[0, 3] = 0.0;
                lCoefficientMatrix[1, 0] = -Math.Sin(phi);
                lCoefficientMatrix[1, 1] = -rho * Math.Cos(phi);
                lCoefficientMatrix[1, 2] = rTool * Math.Cos(lGamma) * Math.Cos(psi);
                lCoefficientMatrix[1, 3] = 0.0;
                lCoefficientMatrix[2, 0] = 0.0;
                lCoefficientMatrix[2, 1] = -Mx * BaseNominals.Zz / 2;
                lCoefficientMatrix[2, 2] = rTool * Math.Cos(psi) * Math.Sin(lGamma);
                lCoefficientMatrix[2, 3] = -1.0;
                lCoefficientMatrix[3, 0] = rTool * Math.Cos(psi) * Math.Sin(phi) * Math.Tan(ToolAngle) +
                                           Math.Cos(phi) * (-rTool * Math.Sin(lGamma) -
                                                            rTool * Math.Cos(lGamma) * Math.Sin(psi) * Math.Tan(ToolAngle));
                lCoefficientMatrix[3, 1] = rho * rTool * Math.Cos(phi) * Math.Cos(psi) * Math.Tan(ToolAngle) -
                                           rho * Math.Sin(phi) * (-rTool * Math.Sin(lGamma) -
                                                                  rTool * Math.Cos(lGamma) * Math.Sin(psi) *
                                                                  Math.Tan(ToolAngle));
                lCoefficientMatrix[3, 2] = -rho * rTool * Math.Cos(lGamma) * Math.Cos(psi) * Math.Cos(phi) *
                                           Math.Tan(ToolAngle) +
                                           -0.5 * Mx * BaseNominals.Zz * rTool * Math.Cos(psi) * Math.Sin(lGamma) * Math.Tan(ToolAngle) +
                                           -rho * rTool * Math.Sin(phi) * Math.Sin(psi) * Math.Tan(ToolAngle);
                lCoefficientMatrix[3, 3] = 0.0;
                // The residual equations share the lead parameter 0.5*Mx*Zz, which equals
                // Lead/(2π), and the tool flank offset ToolWidth/2 - (rTool - ToolDistance +
                // Dm/2)*tan(ToolAngle).
                lRightSideVector[0] = -ToolDistance + rho * Math.Cos(phi) - rTool * Math.Cos(psi);
                lRightSideVector[1] = rho * Math.Sin(phi) -
                                      rTool * Math.Cos(lGamma) * Math.Sin(psi) -
                                      Math.Sin(lGamma) * (ToolWidth / 2 -
                                                          (rTool - ToolDistance + 0.5 * BaseNominals.Dm) *
                                                          Math.Tan(ToolAngle));
                lRightSideVector[2] = zeta + 0.5 * Mx * BaseNominals.Zz * phi -
                                      rTool * Math.Sin(lGamma) * Math.Sin(psi) -
                                      -Math.Cos(lGamma) * (ToolWidth / 2 -
                                                           (rTool - ToolDistance + 0.5 * BaseNominals.Dm) *
                                                           Math.Tan(ToolAngle));
                lRightSideVector[3] = -rho * rTool * Math.Cos(psi) * Math.Sin(phi) * Math.Tan(ToolAngle) -
                                      rho * Math.Cos(phi) * (-rTool * Math.Sin(lGamma) -
                                                             rTool * Math.Cos(lGamma) * Math.Sin(psi) * Math.Tan(ToolAngle)) -
                                      0.5 * Mx * BaseNominals.Zz * (rTool * Math.Cos(lGamma) -
                                                                    rTool * Math.Sin(lGamma) * Math.Sin(psi) * Math.Tan(ToolAngle));

                int lStatus = LUSolver.Solve(lCoefficientMatrix, lRightSideVector, out double[] lResult);
                // Angular corrections are scaled by rho and rTool so the convergence test sums
                // lengths only.
                lSumVector = Math.Abs(lResult[0]) + Math.Abs(rho * lResult[1]) + Math.Abs(rTool * lResult[2]) + Math.Abs(lResult[3]);
                rho += lResult[0];
                phi += lResult[1];
                psi += lResult[2];
                zeta += lResult[3];
                lCounter++;
                // Stops with an error after 46 iterations or when the LU solve reports a nonzero
                // status. The correction from that iteration is still applied.
                if (lCounter > 45 || lStatus != 0)
                {
                    lErrorInfo = new TErrorInfo("No solution for cone-helix contact", "{1E9A02FC-DAEE-4DFC-8367-190391C18D2C}", WorkpieceResult.InvalidEvaluationInformation); // Compute point on ZK2 worm failed
                }
            } while (lSumVector > 1e-7 && lErrorInfo == null);

            return lErrorInfo;
        }
        #endregion

        #region ZN worm helper functions
        /// <summary>
        /// R to ZN.
        /// </summary>
        protected double R2NormalShape(double ARf)
        {
            // Holds sin|Gamma|, not an angle.
            double gamma = Math.Sin(Math.Abs(Gamma));
            double tanAlpha = Math.Tan(ToolAngle);
            // Positive root of t²(1 + s²tan²α) + s²(0.5W + (t - Dm/2)tanα)² - R² = 0 with s =
            // sin|Gamma|. It inverts the radius returned by NormalShapeCoords, giving the
            // parameter t whose point lies at radius ARf.
            return (
                           CommonMath.Sqr(gamma) * tanAlpha * (-ToolWidth + BaseNominals.Dm * tanAlpha) +
                           Math.Sqrt(
                               4 * CommonMath.Sqr(ARf) - CommonMath.Sqr(gamma) * CommonMath.Sqr(ToolWidth) +
                               4 * CommonMath.Sqr(gamma) * tanAlpha *
                               (0.5 * BaseNominals.Dm * ToolWidth + (-CommonMath.Sqr(0.5 * BaseNominals.Dm) + CommonMath.Sqr(ARf)) * tanAlpha)
                           )
                   ) / (2 + 2 * CommonMath.Sqr(gamma) * CommonMath.Sqr(tanAlpha));
        }

        /// <summary>
        /// Calclate point coordinates in Zn calculation module for shape element
        /// (t = distance from worm axis to related point)
        /// </summary>
        protected TVector2D NormalShapeCoords(double ARf)
        {
            TVector2D lTVector2D = new TVector2D();
            // Half width of the straight-sided tool at distance ARf from the axis, widened by
            // tan(ToolAngle) above the pitch radius.
            double lHelper1 = 0.5 * ToolWidth + (ARf - 0.5 * BaseNominals.Dm) * Math.Tan(ToolAngle);
            double lHelper2 = lHelper1 * Math.Sin(Math.Abs(Gamma));
            // The offset projected by sin|Gamma| lies across the radial line, so the point's
            // radius is the hypotenuse of the two.
            lTVector2D[0] = CommonMath.Hypot(ARf, lHelper2);
            double lHelper3 = Math.Atan(lHelper2 / ARf);
            // The polar angle of the offset times Lead/(2π) (0.5*Mx*Zz) gives its axial shift, and
            // cos(Gamma) times the half width adds the direct axial part.
            lTVector2D[1] = 0.5 * lHelper3 * Mx * BaseNominals.Zz + Math.Cos(Gamma) * lHelper1;
            return lTVector2D;
        }
        #endregion
    }
    #endregion
}
