/*
 * Evaluates nominal rotor flank surfaces and fits measured points to them. TransverseSurfacepoint
 * and AxialSurfacepoint turn a spline parameter T, a height or angle V and a tooth index into a
 * nominal 3D point with unit normal, spline tangent and helix tangent, applying whichever fit
 * terms (Offset, DMx, DR, FitCenter, FitRotation) the fit status enables; CalculateSurfacepoint
 * picks one of them by the shape's definition plane. Footpoint iterates T and V until a measured
 * point lies on the nominal normal, and EstimateFootpoint supplies its start value by sampling the
 * spline. Rotorflaeche2013 wraps both in a least-squares loop over normal equations that updates a
 * shared TRotorFitResult, seeded by FeedInParameter. The tooth thickness, sphere, base tangent and
 * pitch routines reuse the same point evaluation and foot point search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Common.Numerics;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    /// <summary>
    /// Stateless static helpers: every method works only on its arguments, and the two constants
    /// below are shared by all iteration loops, so changing them changes convergence everywhere at
    /// once.
    /// </summary>
    public static class RotorMath
    {
        /// <summary>
        /// Shared convergence tolerance: Footpoint, SphereDistance and BaseTangentLength stop once
        /// their step or residual sum drops below it, Rotorflaeche2013 compares its step measure
        /// Epsilon2 with it, and the tooth gap corrections in Footpoint and CheckSegment step back
        /// from a shape point parameter by exactly this amount.
        /// </summary>
        private const double Epsilon = 1.0e-7;
        /// <summary>
        /// Iteration cap shared by Footpoint (beyond it the foot point becomes NaN, and after MaxIt
        /// / 2 = 1200 steps a looser exit is allowed), Rotorflaeche2013 (nIter) and SphereDistance
        /// (k).
        /// </summary>
        private const int MaxIt = 2400;

        /// <summary>
        ///     Calculates a surface point on a Transverse or Axial rotor nominal
        /// </summary>
        /// <param name="ABaseNominals">Basic nominal values of the rotor</param>
        /// <param name="ANominals">Nominal values of the shape</param>
        /// <param name="ATransverseSplineParam">Transverse shape spline parameter</param>
        /// <param name="Az">Height</param>
        /// <param name="ATooth">Tooth number</param>
        /// <param name="AFitParams">Fit parameters</param>
        public static TRotorPointResult TransverseSurfacepoint(
            TOffsetNominals ABaseNominals,
            IShapeNominals ANominals,
            double ATransverseSplineParam,
            double Az,
            int ATooth,
            TRotorFitResult AFitParams)
        {
            // When T or V is NaN this object is returned as constructed: T, V and ToothIndex are
            // not copied into it and no flag is set here.
            var sfpos = new TRotorPointResult();

            if (double.IsNaN(ATransverseSplineParam) || double.IsNaN(Az))
                return sfpos;

            // The int cast drops any fraction of Zz; the value is used as the divisor that spreads
            // 2π over the tooth indices and scales the helix twist.
            var Zz = (int)ABaseNominals.Zz;

            var Mx = ANominals.Mx;
            // Only when the AxialModul bit is set in the fit status does the fitted DMx shift Mx;
            // Rotorflaeche2013 sets that status to its evaluation mode, so the derivative it
            // builds and the geometry evaluated here use the same Mx.
            if ((AFitParams.Status & RotorEvaluationMask.AxialModul) > 0)
                Mx = ANominals.Mx + AFitParams.DMx;

            // Normalize shape parameter and calculate tangential position

            sfpos.T = ATransverseSplineParam;
            // V and ToothIndex must be in the result before normalization, because the shape's
            // NormalizeSplineParameter takes the whole result by ref and may rewrite T, V and
            // ToothIndex together.
            sfpos.V = Az;
            sfpos.ToothIndex = ATooth;

            sfpos.ResetStatus(0);
            // Status is cleared first so only this call's outcome remains; an int.MinValue return,
            // which Footpoint treats as a normal calculated at the start or end of an open shape,
            // is recorded as FootPointHelixModDirection.
            if (ANominals.Shape.NormalizeSplineParameter(ref sfpos) == int.MinValue)
                sfpos.ResetStatus(StatusMask.FootPointHelixModDirection);

            // The normalized T is read back so the spline is sampled inside its parameter range.
            ATransverseSplineParam = sfpos.T;

            // Spline coordinates in transverse section

            var ProfilePoint = ANominals.Shape.SplineCoords(ATransverseSplineParam, out sfpos.ShapePointIndex);
            // The first derivative gives the profile tangent in the transverse plane; it is
            // rotated with the point below so both stay consistent.
            var Derivatives = ANominals.Shape.SplineDerivatives(1, ATransverseSplineParam);
            // In-plane radius of the profile point, needed to scale it radially when a radial
            // offset is fitted.
            var r = CommonMath.Hypot(ProfilePoint[0], ProfilePoint[1]);

            // Add radial offset

            if ((AFitParams.Status & RotorEvaluationMask.RadialOffset) > 0)
            {
                // Scales the point so its radius grows by exactly DR without changing its
                // direction, e.g. r = 40 and DR = 0.5 give Scale = 1.0125 and a new radius of
                // 40.5.
                var Scale = (r + AFitParams.DR) / r;

                ProfilePoint[0] = Scale * ProfilePoint[0];
                ProfilePoint[1] = Scale * ProfilePoint[1];
            }

            // Polar placement of the tooth: Offset plus AngularDirection · 2π · ToothIndex / Zz,
            // e.g. Zz = 4, ToothIndex 1 and AngularDirection 1 add π/2.
            var Polarangle = AFitParams.Offset + ABaseNominals.AngularDirection * 2 * Math.PI * sfpos.ToothIndex / Zz;
            // Helix twist grows linearly with height: 2 · h · Az / Mx / Zz, where h is the helix
            // direction as a double; with Mx = 10, Zz = 4, Az = 20 and h = 1 the section turns by
            // 1 rad.
            if (ANominals.HelixDirection != THelixDirection.Straight)
                Polarangle += 2.0 * ANominals.HelixDirection.AsDouble() * Az / Mx / Zz;

            // The radial offset is applied before this rotation, so DR acts along the profile's
            // own radius rather than a fixed axis.
            var RotationMatrix = TMatrix2x2.Rotation(Polarangle);
            ProfilePoint = RotationMatrix * ProfilePoint;
            // The derivative is rotated by the same angle so the tangent stays attached to the
            // rotated point.
            Derivatives = RotationMatrix * Derivatives;

            var nominalXYZ = new TVector3D();
            nominalXYZ[0] = ProfilePoint[0];
            nominalXYZ[1] = ProfilePoint[1];
            // The transverse section lies in the plane z = Az before any fit center or rotation is
            // applied.
            nominalXYZ[2] = Az;
            // The fitted center only shifts the position; direction vectors are unaffected by a
            // translation.
            if ((AFitParams.Status & RotorEvaluationMask.Center) > 0)
                nominalXYZ += AFitParams.FitCenter;

            sfpos.NominalXYZ = nominalXYZ;

            // Stays zero for straight shapes, which makes the helix tangent the plain z axis.
            var dhh = new TVector2D(0.0, 0.0);

            if (ANominals.HelixDirection != THelixDirection.Straight)
            {
                // Derivative of the rotated point with respect to Az: rotating (x, y) by
                // 2h·Az/(Mx·Zz) changes it by (−y, x) · 2h/(Mx·Zz) per unit height, so the helix
                // tangent below has a z component of exactly 1 (Footpoint relies on this).
                dhh[0] = -2.0 * ANominals.HelixDirection.AsDouble() * ProfilePoint[1] / Mx / Zz;
                dhh[1] = 2.0 * ANominals.HelixDirection.AsDouble() * ProfilePoint[0] / Mx / Zz;
            }

            // Helix tangent per unit height; it is deliberately not normalized so its z component
            // stays 1.
            var HelixDirection = new TVector3D(dhh[0], dhh[1], 1.0);

            sfpos.HelixDirection = HelixDirection;
            sfpos.SplineDirection = new TVector3D(Derivatives[0], Derivatives[1], 0.0);
            // Only the spline direction is scaled to unit length; dividing by the derivative's
            // length assumes a non-zero tangent at T.
            sfpos.SplineDirection *= 1.0 / CommonMath.Hypot(Derivatives[0], Derivatives[1]);

            // Cross product of profile tangent and helix tangent is perpendicular to both, giving
            // the surface normal before orientation.
            sfpos.NominalUVW = CommonMath.Cross(new TVector3D(Derivatives[0], Derivatives[1], 0.0), HelixDirection);
            // Normalizes to unit length and orients the normal with the sign AngularDirection ·
            // InternalExternal, so it points the same way relative to material for every rotation
            // sense and for internal or external rotors.
            sfpos.NominalUVW = ABaseNominals.AngularDirection * ABaseNominals.InternalExternal.AsDouble() /
                               sfpos.NominalUVW.Norm * sfpos.NominalUVW;

            // Apply 3D rotation
            if ((AFitParams.Status & RotorEvaluationMask.Rotation) > 0)
            {
                // The transpose of FitRotation is applied to the already center-shifted position
                // and to all three direction vectors, so the fitted rotation is applied about the
                // coordinate origin.
                var mt = TMatrix3x3.Transpose(AFitParams.FitRotation);

                sfpos.NominalXYZ = mt * nominalXYZ;

                sfpos.SplineDirection = mt * sfpos.SplineDirection;

                sfpos.HelixDirection = mt * sfpos.HelixDirection;

                sfpos.NominalUVW = mt * sfpos.NominalUVW;
            }

            // Segment number of the shape span holding T, used by Footpoint to detect jumps across
            // tooth gaps.
            sfpos.Segmentnumber = ANominals.Shape.SegmentNumber(sfpos.ShapePointIndex);

            // Shape points below MidIndex belong to FirstFlank and all others to the opposite
            // flank; the same rule is repeated in AxialSurfacepoint and Footpoint.
            sfpos.FlankDirection = sfpos.ShapePointIndex < ANominals.Shape.MidIndex
                ? ANominals.Shape.FirstFlank
                : ANominals.Shape.FirstFlank == TRotorFlankDirection.Right
                    ? TRotorFlankDirection.Left
                    : TRotorFlankDirection.Right;

            sfpos.ResetStatus(0);
            // A shape point marked with a singular normal direction passes SingularNormalDirection
            // into the result status.
            if (ANominals.Shape[sfpos.ShapePointIndex].Status.TestOneFlag(NominalMask.SingularNormalDirection))
                sfpos.ResetStatus(StatusMask.SingularNormalDirection);
            return sfpos;
        }

        /// <summary>
        ///     General calculation of a surface point (Status returned)
        /// </summary>
        public static bool CalculateSurfacepoint(TOffsetNominals ABaseNominals, IShapeNominals ANominals,
            ref TRotorPointResult APoint, TRotorFitResult AFitParams)
        {
            // Clears a failure left from an earlier evaluation so the return value reflects only
            // this call.
            APoint.ClearFlags(StatusMask.VectorIsNaN);

            // V means height for a transverse shape and polar angle for an axial shape; both
            // evaluators build a fresh result.
            var spos2 = ANominals.Shape.DefinitionPlane == RotordefinitionPlane.Transverse ?
                // Calculate transverse section at height APoint.V
                TransverseSurfacepoint(ABaseNominals, ANominals, APoint.T, APoint.V, APoint.ToothIndex, AFitParams) :
                // Calculate axial section at angle APoint.V
                AxialSurfacepoint(ABaseNominals, ANominals, APoint.T, APoint.V, APoint.ToothIndex, AFitParams);

            // Copy from spos2 to APoint
            APoint.T = spos2.T;
            // Fields are copied one by one instead of replacing APoint, because APoint also
            // carries measurement data such as XYZ, TasterRadius, F and FN that the surface
            // evaluators do not produce and that Footpoint still needs.
            APoint.V = spos2.V;
            APoint.ToothIndex = spos2.ToothIndex;
            APoint.NominalXYZ = spos2.NominalXYZ;
            APoint.NominalUVW = spos2.NominalUVW;
            APoint.SplineDirection = spos2.SplineDirection;
            APoint.HelixDirection = spos2.HelixDirection;
            APoint.Segmentnumber = spos2.Segmentnumber;
            APoint.ShapePointIndex = spos2.ShapePointIndex;
            APoint.FlankDirection = spos2.FlankDirection;
            // SetFlags adds the evaluator's flags to those already present rather than replacing
            // them.
            APoint.SetFlags(spos2.Status);

            // True unless the VectorIsNaN flag ended up set, whether from the evaluators or from
            // an earlier flag.
            return !APoint.Status.TestOneFlag(StatusMask.VectorIsNaN);
        }

        /// <summary>
        ///     Calculates a surface point on a Axial rotor nominal
        /// </summary>
        /// <param name="ABaseNominals">Basic nominal values of the rotor</param>
        /// <param name="ANominals">Nominal values of the (Axial) shape</param>
        /// <param name="AAxialSplineParam">Axial shape spline parameter</param>
        /// <param name="APhi">Polar angle</param>
        /// <param name="ATooth">Tooth number</param>
        /// <param name="AFitParams">Fit parameters</param>
        public static TRotorPointResult AxialSurfacepoint(
            TOffsetNominals ABaseNominals,
            IShapeNominals ANominals,
            double AAxialSplineParam,
            double APhi,
            int ATooth,
            TRotorFitResult AFitParams)
        {
            // Unlike the transverse evaluator, this result already holds T, V and ToothIndex when
            // the NaN check returns it.
            var nominal = new TRotorPointResult();

            // Integer Zz scales the axial advance per tooth index and per unit of angle.
            var Zz = (int)ABaseNominals.Zz;

            // Radial offset
            var Mx = ANominals.Mx;
            // Mx plus the fitted DMx when the AxialModul bit is set, so the lead below follows the
            // fit.
            if ((AFitParams.Status & RotorEvaluationMask.AxialModul) > 0)
                Mx = ANominals.Mx + AFitParams.DMx;

            // Normalize shape parameter and calculate axial position
            nominal.V = APhi;
            // Inputs are stored before the NaN check so a caller can still see which values were
            // rejected.
            nominal.T = AAxialSplineParam;
            nominal.ToothIndex = ATooth;

            // Abort calculation if NaNs in inputvalues
            if (CommonMath.IsNaN(nominal.T) || CommonMath.IsNaN(nominal.V))
                return nominal;

            nominal.ResetStatus(0);
            // Same handling as the transverse evaluator: an int.MinValue return from normalization
            // marks FootPointHelixModDirection.
            var idx = ANominals.Shape.NormalizeSplineParameter(ref nominal);
            if (idx == int.MinValue)
                nominal.ResetStatus(StatusMask.FootPointHelixModDirection);

            // SplinecCoordinates
            var xz = ANominals.Shape.SplineCoords(nominal.T, out nominal.ShapePointIndex);
            // Derivative of the axial profile; its first component is the radial rate and its
            // second the axial rate.
            var Derivatives = ANominals.Shape.SplineDerivatives(1, nominal.T);

            // Nominal coordinates
            var Zeta = ANominals.HelixDirection.AsDouble() * nominal.V;
            // The section angle Zeta = h · V, so the helix direction decides the rotation sense of
            // increasing V.
            var si = Math.Sin(Zeta);
            var co = Math.Cos(Zeta);

            var nominalXYZ = new TVector3D();
            // In an axial profile the first coordinate is the radius and the second the axial
            // position.
            var r = xz[0];
            // The radial offset DR adds directly to the profile radius here, with no scaling.
            if ((AFitParams.Status & RotorEvaluationMask.RadialOffset) > 0)
                r += AFitParams.DR;

            // Revolves the profile point by Zeta around the z axis.
            nominalXYZ[0] = co * r;
            nominalXYZ[1] = si * r;
            // Height = profile z + Offset + Zz · Mx · (V/2 − π · AngularDirection · h · ToothIndex
            // / Zz); e.g. Zz = 3, Mx = 2, ToothIndex 0 and V = 2π give an axial advance of 6π per
            // turn, and each tooth index steps the height by Mx · π.
            nominalXYZ[2] = xz[1] + AFitParams.Offset +
                            Zz * Mx * (-Math.PI * ABaseNominals.AngularDirection * ANominals.HelixDirection.AsDouble() *
                                       nominal.ToothIndex / Zz + nominal.V / 2.0);

            // Center shift only moves the position, as in the transverse case.
            if ((AFitParams.Status & RotorEvaluationMask.Center) > 0)
                nominalXYZ += AFitParams.FitCenter;

            nominal.NominalXYZ = nominalXYZ;

            // Profile tangent revolved by the same angle: radial rate goes into the x/y plane,
            // axial rate into z.
            var SplineDirection =
                new TVector3D(co * Derivatives[0], si * Derivatives[0], Derivatives[1]);

            // Derivative of the position with respect to V: (−h·sinZ·r, h·cosZ·r, Zz·Mx/2), not
            // normalized.
            var HelixDirection = new TVector3D(-ANominals.HelixDirection.AsDouble() * si * r,
                ANominals.HelixDirection.AsDouble() * co * r, Zz * Mx / 2.0);

            nominal.SplineDirection = SplineDirection;
            nominal.HelixDirection = HelixDirection;

            // Normal from helix tangent × spline tangent; the spline tangent is pre-signed by
            // −AngularDirection to keep the orientation consistent with the transverse evaluator.
            nominal.NominalUVW = CommonMath.Cross(HelixDirection, -ABaseNominals.AngularDirection * SplineDirection);

            // Normalizes and applies the InternalExternal sign; AngularDirection was already
            // included in the cross product.
            nominal.NominalUVW *= ABaseNominals.InternalExternal.AsDouble() / nominal.NominalUVW.Norm;

            // Apply 3D rotation
            if ((AFitParams.Status & RotorEvaluationMask.Rotation) > 0)
            {
                // Same fitted rotation as in the transverse evaluator, applied to position and
                // every direction.
                var mt = TMatrix3x3.Transpose(AFitParams.FitRotation);

                nominal.NominalXYZ = mt * nominalXYZ;

                nominal.SplineDirection = mt * SplineDirection;

                nominal.HelixDirection = mt * HelixDirection;

                nominal.NominalUVW = mt * nominal.NominalUVW;
            }

            // Segment lookup used later for gap detection in Footpoint.
            nominal.Segmentnumber = ANominals.Shape.SegmentNumber(nominal.ShapePointIndex);

            // Flank assignment by MidIndex, identical to the transverse rule.
            nominal.FlankDirection = nominal.ShapePointIndex < ANominals.Shape.MidIndex
                ? ANominals.Shape.FirstFlank
                : ANominals.Shape.FirstFlank == TRotorFlankDirection.Right
                    ? TRotorFlankDirection.Left
                    : TRotorFlankDirection.Right;

            // Nominal with bad normal direction at this point
            if (ANominals.Shape[nominal.ShapePointIndex].Status.TestOneFlag(NominalMask.SingularNormalDirection))
                nominal.SetFlags(StatusMask.SingularNormalDirection);

            // Here the singular-normal flag is added with SetFlags, so the
            // FootPointHelixModDirection flag from normalization stays in the result.
            return nominal;
        }

        /// <summary>
        ///     Places a parameter in the range 0..SplineParameterEnd. Creates a shortest path if shape is cyclic
        /// </summary>
        /// <param name="ANominals">Rotor nominals</param>
        /// <param name="result">Spline parameter of result</param>
        /// <returns>Number of passed cycles</returns>
        public static int NormalizeSplineParameter(TRotorNominals ANominals, ref TRotorPointResult result)
        {
            // Integer Zz is needed for the modulo wrap of tooth indices.
            var Zz = (int)ANominals.Zz;
            // Whole passes over the parameter range, e.g. SplineParameterEnd 10 and T 23.5 give
            // CycleNumber 2 and T 3.5, while T −4 gives −1 and T 6.
            var CycleNumber = (int)Math.Floor(result.T / ANominals.Shape.SplineParameterEnd);
            result.T -= CycleNumber * ANominals.Shape.SplineParameterEnd;
            // Clamps a tiny negative remainder from floating-point subtraction to the range start.
            if (result.T < 0.0)
                result.T = 0.0;

            if (ANominals.Shape.DefinitionPlane == RotordefinitionPlane.Axial)
            {
                // For axial shapes each wrap past Zz teeth removes a full turn from V, e.g. Zz 4,
                // ToothIndex 3 and CycleNumber 2 give floor(5/4) = 1, so V drops by
                // AngularDirection · h · 2π.
                result.V -= ANominals.AngularDirection * ANominals.HelixDirection.AsDouble() * 2.0 * Math.PI *
                            Math.Floor((result.ToothIndex + CycleNumber) / ANominals.Zz);
                // Passed cycles advance the tooth index, e.g. (3 + 2 + 4) % 4 = 1; adding Zz keeps
                // the result in 0..Zz−1 only while ToothIndex + CycleNumber ≥ −Zz, because C# %
                // keeps the sign of the dividend.
                result.ToothIndex = (result.ToothIndex + CycleNumber + Zz) % Zz;
            }
            else
            {
                // Transverse shapes only wrap the tooth index; V is a height and needs no turn
                // correction.
                result.ToothIndex = (result.ToothIndex + CycleNumber + Zz) % Zz;
            }

            // Callers use the sign of this count to know which way the parameter wrapped.
            return CycleNumber;
        }

        /// <summary>
        ///     Calculated the curve length location in spline direction
        /// </summary>
        public static double CurveLengthSplineDirection(TOffsetNominals ABaseNominals, IShapeNominals ANominals,
            TRotorPointResult ARotorPoint)
        {
            // On a flank shape the spline parameter already is the position along the curve.
            if (ANominals.Shape.IsFlank)
                return ARotorPoint.T;

            // Unrolls a closed shape: each tooth adds one full parameter range, e.g. T 2.5 on
            // ToothIndex 3 with range 10 gives 32.5.
            var CurveSum = ARotorPoint.T + ARotorPoint.ToothIndex * ANominals.Shape.SplineParameterEnd;

            if (ANominals.Shape.DefinitionPlane == RotordefinitionPlane.Axial)
            {
                // Axial shapes also step through teeth by angle; full turns are rounded up, e.g.
                // AngularDirection · h · V = 3π gives ceil(1.5) = 2 ranges subtracted.
                var turns = (int)Math.Ceiling(ABaseNominals.AngularDirection * ANominals.HelixDirection.AsDouble() *
                                              ARotorPoint.V / (2 * Math.PI));
                CurveSum -= turns * ANominals.Shape.SplineParameterEnd;
            }

            // Returns the unrolled parameter, not a metric length.
            return CurveSum;
        }

        /// <summary>
        ///     Calculates the foot point on a Transverse or Axial rotor nominal
        /// </summary>
        public static TRotorPointResult Footpoint(TOffsetNominals ABaseNominals, IShapeNominals ANominals,
            TRotorPointResult AFootpoint,
            TRotorFitResult AFitParams)
        {
            // CorrectToothGaps flips each time T is pushed back onto a shape point at a gap;
            // CorrectToothGaps2 records a second gap correction, and together they switch on
            // DirectionModify, after which only V is corrected along the helix.
            var CorrectToothGaps = false;
            var CorrectToothGaps2 = false;
            var DirectionModify = false;

            double F;
            double FNom;
            double diffspline;
            double corrangle;

            // Adaptive step factor for the T update, shrunk by 0.717 on oscillation and grown by
            // 1.414 on steady progress.
            var Relax = 1.0;
            // Large positive start value so the first sign comparison treats the initial step as
            // new.
            var OldCorr = 1000.0;

            // Curvature damping factor, recomputed each iteration.
            var Adjust = 1.0;

            var it = 0;

            TVector3D dd;

            // Index of the last shape point, used as the start of a backward gap search after a
            // wrap below zero.
            var zmax = ANominals.Shape.Count - 1;

            // NaN inputs return at once with T, V and VectorIsNaN set, before any evaluation.
            if (CommonMath.IsNaN(AFootpoint.T) || CommonMath.IsNaN(AFootpoint.V))
            {
                AFootpoint.T = double.NaN;
                AFootpoint.V = double.NaN;
                AFootpoint.SetFlags(StatusMask.VectorIsNaN);
                return AFootpoint;
            }

            // Entry flags minus the transient ones are saved here and restored after the loop, so
            // flags raised by intermediate evaluations do not leak into the result.
            var Status = AFootpoint.Status;
            Status &= ~(StatusMask.Estimated | StatusMask.FootPointHelixModDirection | StatusMask.SingularNormalDirection |
                        StatusMask.CalculationProblems | StatusMask.CalculationProblems | StatusMask.VectorIsNaN);

            do
            {
                // Evaluates the nominal at the current T and V; the return value is ignored and
                // failures surface through later NaN results.
                CalculateSurfacepoint(ABaseNominals, ANominals, ref AFootpoint, AFitParams);

                // Scales the spline step by min(1, 1/|1 − TasterRadius · curvature|); e.g.
                // TasterRadius 2 and curvature 0.25 give 1/0.5 = 2, capped at 1, while curvature
                // −0.25 gives 1/1.5 ≈ 0.67, so the factor can only damp steps.
                Adjust = Math.Min(1, 1 / Math.Abs(1 - AFootpoint.TasterRadius * ANominals.Shape.Curvature(AFootpoint.T)));

                // Deviation vector
                dd = AFootpoint.XYZ - AFootpoint.NominalXYZ;

                // Project onto normal plane
                dd -= CommonMath.Dot(dd, AFootpoint.NominalUVW) * AFootpoint.NominalUVW;

                // After a gap correction has failed twice, T stays fixed and the whole tangential
                // deviation is projected onto the helix tangent.
                if (DirectionModify)
                {
                    // Zero spline step keeps T where the gap search placed it.
                    diffspline = 0;
                    corrangle = CommonMath.Dot(dd, AFootpoint.HelixDirection) /
                                CommonMath.Dot(AFootpoint.HelixDirection, AFootpoint.HelixDirection);
                }
                else if (ANominals.Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
                {
                    // for transverse shape project onto helix and spline direction, prefer helix direction
                    corrangle = dd[2];
                    // The transverse helix tangent has z component 1, so removing dd[2] times it
                    // clears the z part and the rest is projected onto the unit spline direction.
                    dd -= corrangle * AFootpoint.HelixDirection;
                    // Projection onto the unit spline tangent gives the T step; for a point on the
                    // profile this equals the parameter change only for arc-length
                    // parameterization.
                    diffspline = CommonMath.Dot(dd, AFootpoint.SplineDirection);
                }
                else
                {
                    // For Axial shape project onto spline direction and helix direction, prefer spline direction
                    var tmp = CommonMath.Dot(dd, AFootpoint.HelixDirection) /
                              CommonMath.Dot(AFootpoint.HelixDirection, AFootpoint.HelixDirection);
                    // For axial shapes the helix component is removed first, then the remainder is
                    // projected on the spline tangent, then the helix coefficient is recomputed
                    // from what is left.
                    diffspline = CommonMath.Dot(dd - tmp * AFootpoint.HelixDirection, AFootpoint.SplineDirection);
                    dd -= diffspline * AFootpoint.SplineDirection;
                    corrangle = CommonMath.Dot(dd, AFootpoint.HelixDirection) /
                                CommonMath.Dot(AFootpoint.HelixDirection, AFootpoint.HelixDirection);
                }

                // Relax shrinks when the step reverses sign and is still over 10% of the last one,
                // e.g. last step 0.2 and new step −0.05 give 0.05 > 0.02, so Relax 1 becomes
                // 0.717; the floor check stops it at about 0.005.
                if (Relax > 0.005 && Math.Sign(diffspline) != Math.Sign(OldCorr) &&
                    Math.Abs(diffspline) > 0.1 * Math.Abs(OldCorr))
                    Relax *= 0.717;
                else if (diffspline > 0.5 * Relax * OldCorr && OldCorr > 0 && Relax < 2)
                    Relax *= 1.414;
                else if (diffspline < 0.5 * Relax * OldCorr && OldCorr < 0 && Relax < 2)
                    Relax *= 1.414;
                else if (Relax > 2.1)
                    Relax *= 0.717;

                // Limits a single move to about a tenth of the parameter range so one step cannot
                // skip over neighbouring flanks.
                if (Math.Abs(Relax * diffspline) > 0.15 * ANominals.Shape.SplineParameterEnd)
                    diffspline = Math.Sign(diffspline) * 0.1 * ANominals.Shape.SplineParameterEnd;

                // T advances by the projected step, damped by Relax and the curvature factor.
                AFootpoint.T += diffspline * Relax * Adjust;

                // Normalization can wrap T and tooth index; r is the number of passed cycles or
                // int.MinValue at an open shape end.
                var r = ANominals.Shape.NormalizeSplineParameter(ref AFootpoint);

                // Normal calculated at start or end of open shape
                if (r == int.MinValue)
                    if (!CorrectToothGaps)
                    {
                        // First hit of an open shape end is tolerated; a second consecutive hit
                        // sets it to MaxIt, so the increment below exceeds the cap and the foot
                        // point returns as NaN.
                        CorrectToothGaps = true;
                    }
                    else
                    {
                        it = MaxIt;
                    }
                else
                {
                    // Are we still on the same segment?
                    var ndx = ANominals.Shape.FindIndex(AFootpoint.T);

                    // Segment number from the last evaluation, i.e. before this T update.
                    var segm = AFootpoint.Segmentnumber;

                    // After a backward wrap the old segment number is shifted by the span between
                    // last and first segments so it can be compared with the new index.
                    if (r < 0)
                        segm += ANominals.Shape.SegmentNumber(ANominals.Shape.Count - 1) -
                                ANominals.Shape.SegmentNumber(0);

                    // A forward wrap shifts the old segment number the other way.
                    if (r > 0)
                        segm -= ANominals.Shape.SegmentNumber(ANominals.Shape.Count - 1) -
                                ANominals.Shape.SegmentNumber(0);

                    // A segment change means the step crossed a tooth gap or edge; T is then moved
                    // back to the nearest shape point with a normal instead of following the step.
                    if (segm != ANominals.Shape.SegmentNumber(ndx))
                    {
                        // Must correct tooth gaps
                        if (r < 0) AFootpoint.ShapePointIndex = zmax;
                        // After a forward wrap the backward search starts from the first shape
                        // point.
                        if (r > 0) AFootpoint.ShapePointIndex = 0;
                        // Backward search from the old index towards ndx for the first shape point
                        // with a normal; on a repeated correction T sits Epsilon before it and
                        // CorrectToothGaps2 is raised.
                        if (AFootpoint.ShapePointIndex > ndx)
                            for (var loc = AFootpoint.ShapePointIndex; loc > ndx; loc--)
                                if (ANominals.Shape[loc].Status.TestOneFlag(NominalMask.HasNormal))
                                {
                                    AFootpoint.T = ANominals.Shape.Parameter(loc);
                                    if (CorrectToothGaps)
                                    {
                                        AFootpoint.T -= Epsilon;
                                        CorrectToothGaps2 = true;
                                    }
                                    CorrectToothGaps = !CorrectToothGaps;
                                    break;
                                }

                        // Forward search; the first correction places T Epsilon before the shape
                        // point, and a later one with CorrectToothGaps2 set switches to
                        // DirectionModify.
                        if (AFootpoint.ShapePointIndex <= ndx)
                            for (var loc = AFootpoint.ShapePointIndex; loc <= ndx; loc++)
                                if (ANominals.Shape[loc].Status.TestOneFlag(NominalMask.HasNormal))
                                {
                                    AFootpoint.T = ANominals.Shape.Parameter(loc);
                                    if (CorrectToothGaps)
                                    {
                                        if (CorrectToothGaps2)
                                            DirectionModify = true;
                                    }
                                    else
                                    {
                                        AFootpoint.T -= Epsilon;
                                    }

                                    CorrectToothGaps = !CorrectToothGaps;
                                    break;
                                }
                    }
                    else
                    {
                        // Staying on the segment resets the gap state; only here V receives the
                        // helix correction, so a gap jump changes T alone in that round.
                        CorrectToothGaps = false;
                        CorrectToothGaps2 = false;
                        AFootpoint.V += corrangle;
                    }
                }

                // Remembered for the sign and size comparison of the next Relax update.
                OldCorr = diffspline;
                // Hard exit past MaxIt, or a looser exit after MaxIt / 2 when the relaxed step is
                // tiny; the loop condition itself uses Adjust instead of Relax.
                if (++it > MaxIt || it > MaxIt / 2 && CommonMath.Hypot(diffspline * Relax, corrangle) < Epsilon)
                    break;
            } while (CommonMath.Hypot(diffspline * Adjust, corrangle) > Epsilon);

            // Restores the saved entry flags, replacing all flags set during iteration.
            AFootpoint.ResetStatus(Status);

            // Only the hard cap lands here; T, V, F and FN become NaN and VectorIsNaN is set.
            if (it > MaxIt)
            {
                AFootpoint.SetFlags(StatusMask.VectorIsNaN);
                AFootpoint.F = double.NaN;
                AFootpoint.FN = double.NaN;
                AFootpoint.T = double.NaN;
                AFootpoint.V = double.NaN;
                return AFootpoint;
            }

            // One more evaluation at the final T and V so normal and nominal position match the
            // reported result.
            CalculateSurfacepoint(ABaseNominals, ANominals, ref AFootpoint, AFitParams);

            // Signed distance along the unit normal minus the probe radius gives the deviation,
            // e.g. 2.03 along the normal with TasterRadius 2 gives 0.03.
            dd = AFootpoint.XYZ - AFootpoint.NominalXYZ;
            // Scalar distance number in normal direction
            F = CommonMath.Dot(dd, AFootpoint.NominalUVW);
            FNom = F - AFootpoint.TasterRadius;

            // Direction of tooth gap corrections was modified. Apply Helix Direction
            if (DirectionModify)
            {
                // With helix-modified direction the full deviation vector replaces the normal: its
                // length is the distance, and it is flipped to agree with the nominal normal so
                // the sign convention is kept.
                FNom = dd.Norm;
                dd = 1 / FNom * dd;
                if (CommonMath.Dot(AFootpoint.NominalUVW, dd) < 0)
                {
                    dd *= -1;
                    FNom *= -1;
                }
                FNom -= AFootpoint.TasterRadius;
                AFootpoint.NominalUVW = dd;
                // Marks results whose normal was replaced, so callers such as Rotorflaeche2013 and
                // SphereDiameter can exclude or reject them.
                AFootpoint.SetFlags(StatusMask.FootPointHelixModDirection);
            }

            // Flank is recomputed from the final shape point index, as the gap search may have
            // changed it.
            AFootpoint.FlankDirection = AFootpoint.ShapePointIndex < ANominals.Shape.MidIndex
                ? ANominals.Shape.FirstFlank
                : ANominals.Shape.FirstFlank == TRotorFlankDirection.Right
                    ? TRotorFlankDirection.Left
                    : TRotorFlankDirection.Right;

            // Both F and FN receive the probe-corrected deviation.
            AFootpoint.F = FNom;
            AFootpoint.FN = FNom;

            return AFootpoint;
        }

        /// <summary>
        ///     Calculates an estimated start value for the foot point on a rotor nominal
        /// </summary>
        public static TRotorPointResult EstimateFootpoint(TOffsetNominals ABaseNominals, IShapeNominals ANominals,
            TRotorFlankDirection ANominalDirection,
            TRotorPointResult AFootpoint, TRotorFitResult AFitParams, TRotorPointResult ALastpoint = null)
        {
            // A NaN working position falls back to the original measured position.
            if (AFootpoint.XYZ.IsNaN)
                AFootpoint.XYZ = AFootpoint.OriginalXYZ;

            var pu = AFootpoint.XYZ;
            if (pu.IsNaN)
            {
                // ResetStatus replaces every flag, leaving only VectorIsNaN.
                AFootpoint.ResetStatus(StatusMask.VectorIsNaN);
                return AFootpoint;
            }

            // Footpoint near previous point does exist. Start from this point
            if (ALastpoint != null && !ALastpoint.Status.TestOneFlag(StatusMask.ShortestPath |
                                                                      StatusMask.VectorIsNaN))
                if (AFootpoint.XYZ.Distance(ALastpoint.XYZ) < 0.025 * ABaseNominals.Pitch * ABaseNominals.Dm)
                {
                    // Warm start when the previous result is valid and close (within 0.025 · Pitch
                    // · Dm); the copy keeps this point's XYZ and probe data but takes T, V and
                    // ToothIndex from the previous foot point.
                    var TryResult = new TRotorPointResult(AFootpoint)
                    {
                        T = ALastpoint.T,
                        V = ALastpoint.V,
                        ToothIndex = ALastpoint.ToothIndex
                    };
                    // Full foot point search from that start; if it converges the sampling below
                    // is skipped.
                    TryResult = Footpoint(ABaseNominals, ANominals, TryResult, AFitParams);
                    if (!TryResult.Status.TestOneFlag(StatusMask.VectorIsNaN))
                    {
                        AFootpoint = TryResult;
                        AFootpoint.ClearFlags(StatusMask.ShortestPath);
                        return AFootpoint;
                    }
                }

            // Take axial module Mx and its fitted change into consideration
            var Mx = ANominals.Mx + AFitParams.DMx;
            // Axial tooth-gap cycle guess, used as ToothIndex while sampling.
            var lastcycle = 0;

            // Sign that maps the helix hand and rotation sense onto the axial search direction.
            var sign = -ANominals.HelixDirection.AsDouble() * ABaseNominals.AngularDirection;

            // Whole turns removed from the axial search value, reused as the V offset while
            // sampling.
            double ref_value = 0;
            double Search;
            double SplineR;

            if (ANominals.Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
            {
                // Calculate angle (reference is at height h=0)
                var df = 0.0;
                // Removes the helix twist at the point's height with the same 2 · h · z / Mx / Zz
                // formula as TransverseSurfacepoint, so Search is the polar angle at height 0
                // relative to Offset.
                if (ANominals.HelixDirection != THelixDirection.Straight)
                    df = 2 * pu[2] * ANominals.HelixDirection.AsDouble() / Mx / ABaseNominals.Zz;

                // Angle where the matching section of the transverse shape is looked for.
                Search = CommonMath.NormalizeAngle(pu.PolarAngle - AFitParams.Offset - df, false);

                // For the transverse shape, the corresponding shape segment can easily be determined (via angle).
                SplineR = Math.Max(4 * AFootpoint.TasterRadius / pu.Radius, 0.5 * ABaseNominals.Pitch);
            }
            else
            {
                // Calculate axial position using a search scheme
                Search = pu[2] - ANominals.Shape.SplineStart - AFitParams.Offset - pu.PolarAngle *
                         ANominals.HelixDirection.AsDouble() * Mx * ABaseNominals.Zz / 2.0;
                // Axial distance of the point from the shape's axial center, shifted by half of π
                // · Mx and signed by the helix hand.
                var helix = sign * (Search - (ANominals.Shape.SplineAxialCenter - sign * 0.5 * Math.PI * ANominals.Mx));

                // Whole leads contained in that distance, expressed as a signed angle of full
                // turns.
                ref_value = sign * Math.Floor(helix / ANominals.Lead) * 2 * Math.PI;

                // Removes those whole leads from both the search value and the helix distance.
                Search -= ref_value / (2 * Math.PI) * ANominals.Lead;
                helix -= sign * ref_value / (2 * Math.PI) * ANominals.Lead;

                // could be in wrong tooth gap. Initial guess starting point
                lastcycle = (int)Math.Floor(helix / ANominals.Mx / Math.PI);
                // Removes whole multiples of Mx · π, i.e. tooth gaps in axial direction, so Search
                // lands near the shape itself.
                Search -= sign * lastcycle * ANominals.Mx * Math.PI;

                // Half-width of the sampled parameter window: at least half the parameter range,
                // wider for a large probe.
                SplineR = Math.Max(4 * AFootpoint.TasterRadius, 0.5 * ANominals.Shape.SplineParameterEnd);
            }

            // The shape turns the search center and half-width into a parameter interval; NaN
            // means nothing usable.
            var SplineInterval = ANominals.Shape.ParameterInterval(Search, SplineR);
            if (SplineInterval.IsNaN)
            {
                AFootpoint.ResetStatus(StatusMask.VectorIsNaN);
                return AFootpoint;
            }

            // Sample the spline interval and collect local minima of the distance

            var maxima_start = true;

            // Working copy for sampling; Nullpoint holds the previous sample and Maxima collects
            // local distance minima despite its name.
            var Inputdata = new TRotorPointResult(AFootpoint);
            var Nullpoint = new TRotorPointResult(AFootpoint);
            var Maxima = new List<TRotorPointResult>();

            // Sampling starts at the interval start.
            var Steps = SplineInterval.Start;
            do
            {
                Inputdata.T = Steps;
                // Transverse samples run at the point's own height on tooth 0.
                Inputdata.ToothIndex = 0;
                if (ANominals.Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
                {
                    Inputdata.V = pu[2];
                }
                else
                {
                    // Axial samples use the guessed cycle and the point's polar angle plus the
                    // removed full turns.
                    Inputdata.ToothIndex = lastcycle;
                    Inputdata.V = ANominals.HelixDirection.AsDouble() * pu.PolarAngle + ref_value;
                }

                // Advancing before the evaluation lets a failed evaluation skip via continue
                // without stalling; the step is 0.5% of the range, about 200 samples per full
                // range.
                Steps += 0.005 * ANominals.Shape.SplineParameterEnd;
                // Samples where the surface cannot be evaluated are skipped.
                if (CalculateSurfacepoint(ABaseNominals, ANominals, ref Inputdata, AFitParams) == false)
                    continue;

                // Shift to the touch sphere correction point on the reference point.

                var pz = pu - AFootpoint.TasterRadius * Inputdata.NominalUVW;

                // With a probe the section is re-evaluated where the probe center would sit:
                // height corrected by the normal's z component, or angle taken from the shifted
                // point.
                if (AFootpoint.TasterRadius != 0.0)
                {
                    if (ANominals.Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
                    {
                        // Moves the transverse section height so the probe center, not the touch
                        // point, stays at the measured height.
                        Inputdata.V = pu[2] - Inputdata.NominalUVW[2] * AFootpoint.TasterRadius;
                    }
                    else
                    {
                        // Axial angle of the probe center, normalized near the current V to avoid
                        // a 2π jump.
                        Inputdata.V = CommonMath.NormalizeAngle(ANominals.HelixDirection.AsDouble() *
                                                                Math.Atan2(pz[1], pz[0]), Inputdata.V);
                    }

                    if (CalculateSurfacepoint(ABaseNominals, ANominals, ref Inputdata, AFitParams) == false)
                        continue;

                    // Probe center recomputed with the normal at the corrected section.
                    pz = pu - AFootpoint.TasterRadius * Inputdata.NominalUVW;
                }

                // Distance between probe-corrected measured point and nominal; FN temporarily
                // holds this distance for ranking.
                var d = (pz - Inputdata.NominalXYZ).Norm;
                Inputdata.FN = d;

                // Save local minimum when the distance starts to grow again
                if (maxima_start)
                    if (d > Nullpoint.FN || Steps > SplineInterval.End)
                    {
                        // A sample is stored as a local minimum when the distance starts rising
                        // again or sampling ends; maxima_start is re-armed only while the distance
                        // falls, so each valley adds one entry.
                        Maxima.Add(Nullpoint);
                        maxima_start = false;
                    }

                if (d < Nullpoint.FN)
                    maxima_start = true;

                // Stores a copy, since Inputdata is overwritten by the next sample.
                Nullpoint = new TRotorPointResult(Inputdata);
            } while (Steps <= SplineInterval.End);

            // Sort Minima and take local minimum with smallest deviation
            Maxima.SortAscending(item => item.FN, false);
            // No minimum at all counts as a failed estimate.
            if (Maxima.Count == 0)
            {
                AFootpoint.ResetStatus(StatusMask.VectorIsNaN);
                return AFootpoint;
            }

            // Entry flags minus transient ones, used for the estimated results returned below.
            var Status = AFootpoint.Status;
            Status &= ~(StatusMask.Estimated | StatusMask.FootPointHelixModDirection | StatusMask.SingularNormalDirection |
                        StatusMask.CalculationProblems | StatusMask.CalculationProblems | StatusMask.VectorIsNaN);

            // only keep minima with suitable direction
            for (var row = 0; row < Maxima.Count; row++)
            {
                // With FilterSingularPoints enabled, minima on shape points with singular normals
                // are dropped; row-- revisits the index after removal.
                if ((AFitParams.Status & RotorEvaluationMask.FilterSingularPoints) > 0 &&
                    ANominals.Shape[Maxima[row].ShapePointIndex].Status.TestOneFlag(
                        NominalMask.SingularNormalDirection))
                {
                    Maxima.RemoveAt(row--);
                    continue;
                }

                // Keeps only minima on the requested flank unless the direction is Default.
                if (ANominalDirection != TRotorFlankDirection.Default &&
                    Maxima[row].FlankDirection != ANominalDirection)
                    Maxima.RemoveAt(row--);
            }

            // Every minimum filtered out is reported like a calculation error.
            if (Maxima.Count == 0)
            {
                // no flank. return same result as for calculation error
                AFootpoint.ResetStatus(StatusMask.VectorIsNaN);
                return AFootpoint;
            }

            // A single candidate is returned unrefined and marked Estimated; the caller runs
            // Footpoint on it.
            if (Maxima.Count == 1)
            {
                AFootpoint = Maxima[0];
                AFootpoint.ResetStatus(Status | StatusMask.Estimated);
                return AFootpoint;
            }

            // more than 1 result ambiguous
            // Start search with local minimum
            AFootpoint = Footpoint(ABaseNominals, ANominals, Maxima[0], AFitParams);
            // If refining the best minimum fails, the second is returned unrefined as an estimate.
            if (AFootpoint.Status.TestOneFlag(StatusMask.VectorIsNaN))
            {
                // if this failes start with second local minimum
                AFootpoint = Maxima[1];
                AFootpoint.ResetStatus(Status | StatusMask.Estimated);
                return AFootpoint;
            }

            // Calculate second flank point from local maximum
            Maxima[0] = AFootpoint;
            
            // The second candidate is refined too so both flanks can be compared.
            AFootpoint = Footpoint(ABaseNominals, ANominals, Maxima[1], AFitParams);
            
            // If the second refinement fails, the refined first result is used.
            if (AFootpoint.Status.TestOneFlag(StatusMask.VectorIsNaN))
            {
                AFootpoint = Maxima[0];
                return AFootpoint;
            }

            // Both refined candidates are kept and the one with the smaller absolute deviation is
            // chosen.
            Maxima[1] = AFootpoint;

            // in general the flank is more convex near the tip radius
            // Take the flank with smallest deviation in normal direction
            AFootpoint = Math.Abs(Maxima[0].FN) <= Math.Abs(Maxima[1].FN) ? Maxima[0] : Maxima[1];

            // Set ShortestPath flag for suspicious results. Goal is to inform the user that the footpoint was ambiguous
            // FFoot far from taster radius (but not for near zero flanks)
            // FFoot of first flank far from FFoot of second flank
            if (Math.Abs(Maxima[0].T - Maxima[1].T) > 0.000002)
            {
                // Lower bound for a meaningful deviation: the probe radius or Dm / Zz / 200,
                // whichever is larger.
                var FNomMin = Math.Max(AFootpoint.TasterRadius, ABaseNominals.Dm / ABaseNominals.Zz / 200);
                // Ambiguous when both deviations are within a factor of 10 of each other, e.g.
                // 0.02 and 0.05 give ratios 0.4 and 2.5, or when both are below FNomMin;
                // ShortestPath then warns the caller.
                if (Math.Abs(Maxima[0].FN / Maxima[1].FN) > 0.1 &&
                    Math.Abs(Maxima[1].FN / Maxima[0].FN) > 0.1 ||
                    Math.Abs(Maxima[0].FN) < FNomMin && Math.Abs(Maxima[1].FN) < FNomMin)
                    AFootpoint.SetFlags(StatusMask.ShortestPath);
            }
            else
            {
                // Both refinements ended on the same T (within 2e-6), so the result is
                // unambiguous.
                AFootpoint.ClearFlags(StatusMask.ShortestPath);
            }

            // The chosen refined candidate keeps its own status plus any ShortestPath flag.
            return AFootpoint;
        }

        /// <summary>
        ///     Inverse involute fit
        /// </summary>
        public static TErrorInfo Rotorflaeche2013(TOffsetNominals ABaseNominals, IShapeNominals ANominals,
            RotorEvaluationMask EvaluationMode, TRotorPointResult[] AResults,
            TRotorFitResult AFitparams, TRotorFlankDirection ANominalDirection,
            TInterval ARadiusInterval, TInterval AHeightInterval, int ASelectNumber = -1)
        {
            // Needs a shape with at least two points; the error carries a fixed identifier and a
            // result code.
            if (ANominals.Shape == null || ANominals.Shape.Count < 2)
                return new TErrorInfo("No shape for rotor best fit", "{A894BC52-6CD6-4FE9-9F08-DDAF8FBDCA6D}",
                    WorkpieceResult.InvalidNominalParameter);

            // Selects which Jacobian formulas and surface evaluator apply throughout.
            var axialRotor = ANominals.Shape.DefinitionPlane == RotordefinitionPlane.Axial;

            // No measurement points, no fit.
            if (AResults.Count() == 0)
                return new TErrorInfo("No measurement points", "{80F542BD-27B7-4270-B747-3F178FAFF43F}",
                    WorkpieceResult.InvalidEvaluationInformation);

            // Get range of measurement points
            var ResultRadius = AResults.Select(item => item.XYZ.Radius).GetMinMaxInterval();
            // Radius, height and polar spans of the data decide below which fit terms are
            // well-conditioned.
            var ResultHeight = AResults.Select(item => item.XYZ.Z).GetMinMaxInterval();

            // Polar angles are normalized around the first point so the span does not break at ±π.
            var refangle = Math.Atan2(AResults[0].XYZ[1], AResults[0].XYZ[0]);
            var ResultPolar = AResults.Select(item => CommonMath.NormalizeAngle(item.XYZ.PolarAngle, refangle))
                .GetMinMaxInterval();

            // No fit status or a NaN Offset means no prior fit exists, so a start Offset is
            // derived from the data.
            if ((AFitparams.Status == 0) | double.IsNaN(AFitparams.Offset))
            {
                // Zero offset while start geometry is computed.
                AFitparams.Offset = 0.0;

                // Initial guess for radius range
                var RadiusInterval = new TInterval(ARadiusInterval);
                // A given radius interval is normalized and clipped to the shape's RMin..RMax.
                if (!ARadiusInterval.IsNaN)
                {
                    ARadiusInterval.Normalize();
                    RadiusInterval.Normalize();

                    // Trim Radius Interval with parameter range of ANominals.Shape
                    if (RadiusInterval.Start < ANominals.Shape.RMin)
                        RadiusInterval.Start = ANominals.Shape.RMin;
                    if (RadiusInterval.End > ANominals.Shape.RMax)
                        RadiusInterval.End = ANominals.Shape.RMax;
                }
                else
                {
                    // Without a given interval the range between RootRadius and TipRadius is used,
                    // narrowed through a negative Spread when no flank direction is chosen.
                    RadiusInterval.Start = ABaseNominals.RootRadius;
                    RadiusInterval.End = ABaseNominals.TipRadius;
                    RadiusInterval.Normalize();
                    if (ANominalDirection == TRotorFlankDirection.Default)
                        RadiusInterval.Spread(-RadiusInterval.Length / 10.0);
                }

                // Flank used to look up shape parameters at the interval radii.
                var curvedir = TRotorFlankDirection.Left;
                if (ANominalDirection == TRotorFlankDirection.Right)
                    curvedir = TRotorFlankDirection.Right;

                // detect the transverse section shape between starting radius and top radius
                var Param = ANominals.Shape.FindParameterAtRadius(RadiusInterval.Start, curvedir);
                // Radius not reachable on the shape.
                if (double.IsNaN(Param))
                {
                    return new TErrorInfo("Nominal shape error", "{73AA0CD8-A717-43CE-B593-564164C66C8D}",
                        WorkpieceResult.InvalidNominalParameter);
                }

                // Scale radius with radius difference between starting and top radius
                var raddiff = 0.0;
                // Moves the interval start by the radial difference between nominal point and
                // probe center at that radius, using the first point's probe radius, e.g. nominal
                // radius 40 and probe center radius 40.8 add 0.8.
                if (axialRotor)
                {
                    var flank = AxialSurfacepoint(ABaseNominals, ANominals, Param, 0.0, 0, AFitparams);
                    RadiusInterval.Start += (flank.NominalXYZ + AResults.First().TasterRadius * flank.NominalUVW)
                        .Radius - flank.NominalXYZ.Radius;
                }
                else
                {
                    // Same start correction for transverse shapes.
                    var flank = TransverseSurfacepoint(ABaseNominals, ANominals, Param, 0.0, 0, AFitparams);
                    RadiusInterval.Start += (flank.NominalXYZ + AResults.First().TasterRadius * flank.NominalUVW)
                        .Radius - flank.NominalXYZ.Radius;
                }

                Param = ANominals.Shape.FindParameterAtRadius(RadiusInterval.End, curvedir);
                // Same failure check for the end radius.
                if (double.IsNaN(Param))
                {
                    return new TErrorInfo("Nominal shape error", "{65FA3930-5718-470A-A122-F4A7207CB28B}",
                        WorkpieceResult.InvalidNominalParameter);
                }

                // Get the correction for fit radius with tip height and add to fit radius
                raddiff = 0.0;
                // Probe correction at the interval end, computed the same way.
                if (axialRotor)
                {
                    var flank = AxialSurfacepoint(ABaseNominals, ANominals, Param, 0.0, 0, AFitparams);
                    raddiff = (flank.NominalXYZ + AResults.First().TasterRadius * flank.NominalUVW).Radius -
                              flank.NominalXYZ.Radius;
                }
                else
                {
                    var flank = TransverseSurfacepoint(ABaseNominals, ANominals, Param, 0.0, 0, AFitparams);
                    raddiff = (flank.NominalXYZ + AResults.First().TasterRadius * flank.NominalUVW).Radius -
                              flank.NominalXYZ.Radius;
                }

                // End radius now also refers to probe center positions.
                RadiusInterval.End += raddiff;

                // if there is no recording inside the radius range, take the middle radius as reference
                var runout = new TRotorPointResult {XYZ = TVector3D.NaN};
                // Large start bound for the distance to the interval mean, so the first point
                // inside the interval is accepted.
                var LastHeight = RadiusInterval.Mean + raddiff;

                // Points of the chosen flank (or any flank when Default) inside the optional
                // height range are searched for the one with radius closest to the interval mean.
                foreach (var item in AResults)
                    if (ANominalDirection == TRotorFlankDirection.Default ||
                        item.FlankDirection == TRotorFlankDirection.Default ||
                        item.FlankDirection == ANominalDirection)
                    {
                        if (!AHeightInterval.IsNaN)
                            if (!item.XYZ[2].IsInInterval(AHeightInterval))
                                continue;

                        // Despite its name this holds the point's radius, compared with the radius
                        // interval.
                        var HeightDiff = item.XYZ.Radius;
                        if (HeightDiff.IsInInterval(RadiusInterval))
                            if (Math.Abs(HeightDiff - RadiusInterval.Mean) < LastHeight)
                            {
                                // Best candidate so far, with its distance from the mean radius.
                                LastHeight = Math.Abs(HeightDiff - RadiusInterval.Mean);
                                runout = item;
                            }
                            else if (Math.Abs(HeightDiff - RadiusInterval.Mean) - LastHeight >
                                     0.1 * LastHeight)
                            {
                                // The search ends at the first in-range point that is more than
                                // 10% farther than the best, so only the first approach in point
                                // order is scanned.
                                break;
                            }
                    }

                // No point in the radius range: no start value is possible.
                if (runout.XYZ.IsNaN)
                    return new TErrorInfo("No range with measuring points",
                        "{17648836-B01C-43D5-AE9B-00C9747104EC}", WorkpieceResult.EvaluationError);

                // A runout point without flank direction takes the requested direction so
                // FeedInParameter tries that flank only.
                if (runout.FlankDirection == TRotorFlankDirection.Default &&
                    ANominalDirection != TRotorFlankDirection.Default)
                    runout.FlankDirection = ANominalDirection;

                // FeedInParameter writes the start Offset and status into AFitparams; a non-zero
                // status aborts.
                if (FeedInParameter(ABaseNominals, ANominals, ANominalDirection, runout, AResults,
                        AFitparams) != 0)
                    return new TErrorInfo("No range and direction with measuring points",
                        "{E069995A-BE70-412C-A89F-CD3DC9741B62}", WorkpieceResult.EvaluationError);
            }

            // Number of unknowns: Offset 1, AxialModul 1, RadialOffset 1, Center 2, Rotation 2, up
            // to 7, in this order, which fixes the order of the solution vector hj.
            var SolverSize = (long) 0;

            if ((EvaluationMode & RotorEvaluationMask.Offset) > 0)
                SolverSize += 1;

            // Mx can only be fitted on a helical shape whose data span more than Mx · π / 2 in
            // height.
            if (ANominals.HelixDirection != THelixDirection.Straight)
            {
                if ((EvaluationMode & RotorEvaluationMask.AxialModul) > 0)
                    if (ResultHeight.Length > ANominals.Mx * Math.PI / 2)
                        SolverSize += 1;
                    else
                        //The ring gauge Mx optimization cannot be performed due to missing height distribution of the measuring data
                        return new TErrorInfo(
                            "Optimization of ANominals.Mx with only one single-ring height circuit is not possible",
                            "{EEB5D850-E75A-42E6-8A99-508BD27AD887}", WorkpieceResult.InvalidEvaluationInformation);
            }
            else
            {
                // For a straight shape the AxialModul bit is removed silently instead of raising
                // an error.
                EvaluationMode = EvaluationMode & ~RotorEvaluationMask.AxialModul;
            }

            // Radial offset needs a polar span above 0.9π, or a height span above Mx · π / 2 or a
            // polar span above π / Zz together with a radius span above Mx.
            if ((EvaluationMode & RotorEvaluationMask.RadialOffset) > 0)
                if (ResultPolar.Length > Math.PI / 2 * 1.8 ||
                    (ResultHeight.Length > ANominals.Mx * Math.PI / 2 || ResultPolar.Length > Math.PI / ABaseNominals.Zz)
                    && ResultRadius.Length > ANominals.Mx)
                    SolverSize += 1;
                else
                    // The radial offset optimization cannot be performed due to missing two-dimensionally distributed measurement data
                    return new TErrorInfo(
                        "Optimization of radial offset without distributed data is not possible",
                        "{EEB5D850-E75A-42E6-8A99-508BD27AD887}", WorkpieceResult.InvalidEvaluationInformation);

            // Center fitting needs a polar span above 1.5π / Zz and adds two unknowns.
            if ((EvaluationMode & RotorEvaluationMask.Center) > 0)
                if (ResultPolar.Length > Math.PI * 1.5 / ABaseNominals.Zz)
                    SolverSize += 2;
                else
                    // The eccentricity optimization cannot be performed due to the missing polar distributed measurement data
                    return new TErrorInfo(
                        "Optimization of eccentricity without polar distributed data not possible",
                        "{EEB5D850-E75A-42E6-8A99-508BD27AD887}", WorkpieceResult.InvalidEvaluationInformation);

            // Rotation fitting needs the same height span as Mx and adds two unknowns.
            if ((EvaluationMode & RotorEvaluationMask.Rotation) > 0)
                if (ResultHeight.Length > ANominals.Mx * Math.PI / 2)
                    SolverSize += 2;
                else
                    // The rotation optimization cannot be performed due to the missing distributed measurement data
                    return new TErrorInfo(
                        "Optimization of rotation without distributed data is not possible",
                        "{EEB5D850-E75A-42E6-8A99-508BD27AD887}", WorkpieceResult.InvalidEvaluationInformation);

            // Check number of valid results
            var validcount = 0;

            // Iteration counter; the first pass only places foot points and moves Offset.
            var nIter = 0;
            // Starts above Epsilon so the loop runs at least once.
            var Epsilon2 = 10.0;
            double Sigma = 0;
            // Restart threshold: during the first pass the running mean of |FN|, e.g. 0.1 then 0.3
            // give (0.1 · 1 + 0.3) / 2 = 0.2; later the residual RMS Sigma.
            double nOld1 = 0;
            // Previous solution vector, compared with the new one to adapt Relax.
            var Delta = new double[SolverSize];
            // Damping of the fitted Offset, DMx and DR updates, kept between about 0.5 and 2.
            var Relax = 1.0;
            // Per-point count of status flips between passes; more than 10 excludes the point as
            // Manipulated.
            var mitgeliefert = new int[AResults.Count()];
            // Per-point run lengths used as weights, allocated once and reused across passes.
            var nn = new double[AResults.Count()];

            // Iteration loop
            do
            {
                // Column index into the Jacobian row and later into the solution.
                var ipos = 0;

                Sigma = 0.0;
                validcount = 0;
                // Normal-equation accumulators start from zero each pass.
                var Jac = new double[SolverSize];
                var JacJac = new double[SolverSize, SolverSize];

                // Iterate over all measurement points
                var cnter = AResults.Count();
                // Surface evaluations during this pass apply exactly the terms being fitted.
                AFitparams.Status = EvaluationMode;
                // Previous point, used as warm start for EstimateFootpoint.
                TRotorPointResult lastpoint = null;

                // Run tracking: last shape span and tooth seen in the weighting pass.
                var lastshapeidx = -1;
                var tooth = -1;
                int nFold;

                for (var i = 0; i < cnter; i++)
                {
                    // Status before this pass, compared afterwards to count flips.
                    var state = AResults[i].Status;
                    // Flags that are recomputed each pass are cleared first.
                    AResults[i].ClearFlags(StatusMask.EdgePoint | StatusMask.Inaccessible |
                                           StatusMask.FitFlankCorrection | StatusMask.FootPointHelixModDirection |
                                           StatusMask.Manipulated);
                    // A point without a usable foot point gets a fresh estimate, warm-started from
                    // the previous point; if that estimate deviates over 5 times the current
                    // threshold, it is redone without warm start.
                    if (AResults[i].Status.TestOneFlag(StatusMask.VectorIsNaN) ||
                        double.IsNaN(AResults[i].T) || AResults[i].NominalXYZ.IsNaN)
                    {
                        // Start iteration near to the approximate initial value. (e.g. first call with optimization)
                        var point = EstimateFootpoint(ABaseNominals, ANominals, ANominalDirection, AResults[i],
                            AFitparams, lastpoint);
                        // If shapefit is bad restart start ==> out of bracket
                        if (lastpoint != null && Math.Abs(point.FN) > 5 * nOld1)
                            point = EstimateFootpoint(ABaseNominals, ANominals, ANominalDirection, AResults[i],
                                AFitparams);

                        // The estimate is copied into the caller's point object in place.
                        AResults[i].Copy(point);
                    }
                    else if (!AResults[i].Status.TestOneFlag(StatusMask.CalculationProblems) &&
                             Math.Abs(AResults[i].FN) > 3 * nOld1)
                    {
                        // If shapefit is bad restart start
                        var point = EstimateFootpoint(ABaseNominals, ANominals, ANominalDirection, AResults[i],
                            AFitparams);
                        // A point whose deviation exceeds 3 times the threshold is re-estimated
                        // from scratch, unless it is excluded by CalculationProblems.
                        AResults[i].Copy(point);
                    }

                    // Every point is refined by Footpoint under the current fit parameters.
                    var res = Footpoint(ABaseNominals, ANominals, AResults[i], AFitparams);
                    AResults[i].Copy(res);
                    // F is set to the refined deviation.
                    AResults[i].F = AResults[i].FN;

                    // Foot points outside the radius interval are excluded by CalculationProblems.
                    if (!ARadiusInterval.IsNaN)
                        if (!AResults[i].NominalXYZ.Radius.IsInInterval(ARadiusInterval))
                            AResults[i].SetFlags(StatusMask.CalculationProblems);

                    // Same exclusion for the height interval.
                    if (!AHeightInterval.IsNaN)
                        if (!AResults[i].NominalXYZ[2].IsInInterval(AHeightInterval))
                            AResults[i].SetFlags(StatusMask.CalculationProblems);


                    // With a valid ASelectNumber only that tooth index takes part.
                    if (ASelectNumber >= 0 && ASelectNumber < ABaseNominals.Zz && AResults[i].ToothIndex != ASelectNumber)
                        AResults[i].SetFlags(StatusMask.CalculationProblems);

                    // Excluded points still serve as warm start for the next one.
                    lastpoint = AResults[i];


                    // discard points from other flank
                    if (ANominalDirection != TRotorFlankDirection.Default &&
                        AResults[i].FlankDirection != ANominalDirection)
                        AResults[i].SetFlags(StatusMask.VectorIsNaN);

                    // count point state changes, if too much time spend, set flag to discard
                    if ((state & StatusMask.CalculationProblems) !=
                        (AResults[i].Status & StatusMask.CalculationProblems))
                        mitgeliefert[i]++;

                    // Flips of VectorIsNaN count like flips of CalculationProblems.
                    if ((state & StatusMask.VectorIsNaN) != (AResults[i].Status & StatusMask.VectorIsNaN))
                        mitgeliefert[i]++;

                    // Points that flip too often are excluded to keep the fit from oscillating.
                    if (mitgeliefert[i] > 10)
                        AResults[i].SetFlags(StatusMask.Manipulated);


                    // Mark first and last point of each region segment as invalid
                    if (!EvaluationMode.HasFlag(RotorEvaluationMask.FitJaw))
                    {
                        // Flags shared by both ends of the shape span classify the foot point,
                        // unless FitJaw mode is active: EndPoint excludes it, Edge marks it
                        // Manipulated and Discontinous marks it EdgePoint.
                        var nm = ANominals.Shape[AResults[i].ShapePointIndex].Status &
                                 ANominals.Shape[AResults[i].ShapePointIndex + 1].Status;
                        if (nm.TestOneFlag(NominalMask.EndPoint))
                            AResults[i].SetFlags(StatusMask.CalculationProblems);

                        if (nm.TestOneFlag(NominalMask.Edge))
                            AResults[i].SetFlags(StatusMask.Manipulated);

                        if (nm.TestOneFlag(NominalMask.Discontinous))
                            AResults[i].SetFlags(StatusMask.EdgePoint);
                    }

                    // Set initial values for distance
                    if (nIter == 0)
                        if (i == 0)
                            nOld1 = Math.Abs(AResults[i].FN);
                        else
                            nOld1 = (nOld1 * i + Math.Abs(AResults[i].FN)) / (i + 1);
                }


                // Epsilon for numeric differentiation
                var tas = 0.0;
                // Index of the previous accepted point; −1 means none yet.
                nFold = -1;

                // With AlignFlankPoint or a rotation variation bit, accepted points are grouped
                // into runs sharing tooth and shape span, and nn[i] gets the position within its
                // run.
                if ((EvaluationMode & (RotorEvaluationMask.AlignFlankPoint | RotorEvaluationMask.VariationXRotation |
                                       RotorEvaluationMask.VariationYRotation)) > 0)
                    for (var i = 0; i < cnter; i++)
                        if (!AResults[i].Status.TestOneFlag(StatusMask.Manipulated |
                                                             StatusMask.Inaccessible |
                                                             StatusMask.FootPointHelixModDirection |
                                                             StatusMask.Manipulated |
                                                             StatusMask.CalculationProblems |
                                                             StatusMask.VectorIsNaN))
                        {
                            // Same run as before: the count goes up.
                            if (AResults[i].ToothIndex == tooth && AResults[i].ShapePointIndex == lastshapeidx)
                            {
                                tas++;
                            }
                            else
                            {
                                lastshapeidx = AResults[i].ShapePointIndex;
                                tooth = AResults[i].ToothIndex;
                                tas = 1.0;
                                // At a run boundary the point of the two neighbours closer in T to
                                // the start parameter of the new span gets FitFlankCorrection;
                                // after summing, those points lose the flag and all others become
                                // Manipulated, so later passes only use them.
                                if ((EvaluationMode & RotorEvaluationMask.AlignFlankPoint) > 0 && nFold >= 0)
                                {
                                    var t = ANominals.Shape.Parameter(AResults[i].ShapePointIndex);
                                    if (Math.Abs(AResults[nFold].T - t) < Math.Abs(AResults[i].T - t))
                                        AResults[nFold].SetFlags(StatusMask.FitFlankCorrection);
                                    else
                                        AResults[i].SetFlags(StatusMask.FitFlankCorrection);
                                }
                            }

                            // Forward pass stores 1, 2, 3 … within each run.
                            nn[i] = tas;
                            nFold = i;
                        }

                // tass carries the current run's total length in the backward pass.
                var tass = tas;

                // Backward pass gives each point its run's full length, e.g. forward values 1, 2,
                // 3, 1, 2 become 3, 3, 3, 2, 2, so with weight 1/nn each run adds a total weight
                // of 1.
                for (var i = cnter - 1; i >= 0; i--)
                    // count only point with correct normals
                    if (!AResults[i].Status.TestOneFlag(StatusMask.Manipulated |
                                                         StatusMask.EdgePoint |
                                                         StatusMask.Inaccessible |
                                                         StatusMask.FootPointHelixModDirection |
                                                         StatusMask.Manipulated |
                                                         StatusMask.CalculationProblems |
                                                         StatusMask.VectorIsNaN))
                    {
                        if (nn[i] < tas)
                        {
                            tas = nn[i];
                            nn[i] = tass;
                        }
                        else
                        {
                            tass = nn[i];
                            tas = nn[i];
                        }
                    }

                // Sum up
                for (var i = 0; i < cnter; i++)
                    // count only point with correct normals
                    if (!AResults[i].Status.TestOneFlag(StatusMask.Manipulated |
                                                         StatusMask.EdgePoint |
                                                         StatusMask.Inaccessible |
                                                         StatusMask.FootPointHelixModDirection |
                                                         StatusMask.Manipulated |
                                                         StatusMask.CalculationProblems |
                                                         StatusMask.VectorIsNaN))
                    {
                        // Sum of squared deviations of accepted points only.
                        Sigma += CommonMath.Sqr(AResults[i].FN);
                        validcount++;
                        // With no unknowns only Sigma is computed.
                        if (SolverSize > 0)
                        {
                            // Jacobi matrix
                            var Diff = new double[SolverSize];

                            // Each accepted point builds one Jacobian row in the order Offset,
                            // AxialModul, RadialOffset, Center, Rotation.
                            ipos = 0;

                            if (axialRotor)
                            {
                                // An axial Offset moves the surface along z, so the deviation
                                // changes with the normal's z component.
                                if ((EvaluationMode & RotorEvaluationMask.Offset) > 0)
                                    Diff[ipos++] = AResults[i].NominalUVW[2];

                                // Changing Mx shifts height in proportion to V/2π + ToothIndex/Zz,
                                // projected on the normal's z component and signed by the helix
                                // hand.
                                if ((EvaluationMode & RotorEvaluationMask.AxialModul) > 0)
                                    Diff[ipos++] = ANominals.HelixDirection.AsDouble() * AResults[i].NominalUVW[2] *
                                                   (AResults[i].V / (2 * Math.PI) +
                                                    AResults[i].ToothIndex / ABaseNominals.Zz);

                                // Radial offset moves along the radial unit vector (cos V, sin V)
                                // in the section plane.
                                if ((EvaluationMode & RotorEvaluationMask.RadialOffset) > 0)
                                    Diff[ipos++] = AResults[i].NominalUVW[0] * Math.Cos(AResults[i].V) +
                                                   AResults[i].NominalUVW[1] * Math.Sin(AResults[i].V);
                                // Center shifts split into x and y columns.
                                if ((EvaluationMode & RotorEvaluationMask.Center) > 0)
                                {
                                    Diff[ipos++] = AResults[i].NominalUVW[0] * Math.Cos(AResults[i].V);
                                    Diff[ipos++] = AResults[i].NominalUVW[1] * Math.Sin(AResults[i].V);
                                }
                            }
                            else
                            {
                                // (−y, x, 0) is the motion of the point under a small rotation
                                // about z, so a polar Offset changes the deviation by the normal
                                // dotted with it.
                                var helix = new TVector3D(-AResults[i].NominalXYZ[1], AResults[i].NominalXYZ[0], 0.0);

                                // Offset column for transverse shapes.
                                if ((EvaluationMode & RotorEvaluationMask.Offset) > 0)
                                    Diff[ipos++] = CommonMath.Dot(AResults[i].NominalUVW, helix);

                                // Setting the z part to 1 turns the rotation vector into the
                                // helix-scaled motion for an Mx change; the factor follows the
                                // derivative of the twist 2·h·V/(Mx·Zz).
                                if ((EvaluationMode & RotorEvaluationMask.AxialModul) > 0)
                                {
                                    helix[2] = 1;
                                    Diff[ipos++] = -2.0 * Math.PI * AResults[i].V / (CommonMath.Sqr(Math.PI * ABaseNominals.Zz *
                                                (ANominals.Mx + AFitparams.DMx))) * CommonMath.Dot(AResults[i].NominalUVW, helix);
                                }
                                // Radial offset projected on the radial direction at the nominal
                                // point's polar angle.
                                if ((EvaluationMode & RotorEvaluationMask.RadialOffset) > 0)
                                    Diff[ipos++] = AResults[i].NominalUVW[0] * Math.Cos(AResults[i].NominalXYZ.PolarAngle) +
                                                   AResults[i].NominalUVW[1] * Math.Sin(AResults[i].NominalXYZ.PolarAngle);
                                // Center columns use the spline direction turned by 90° and signed
                                // by InternalExternal and AngularDirection.
                                if ((EvaluationMode & RotorEvaluationMask.Center) > 0)
                                {
                                    Diff[ipos++] = ABaseNominals.InternalExternal.AsDouble() *
                                                   ABaseNominals.AngularDirection * AResults[i].SplineDirection[1];
                                    Diff[ipos++] = -ABaseNominals.InternalExternal.AsDouble() *
                                                   ABaseNominals.AngularDirection * AResults[i].SplineDirection[0];
                                }
                            }
                            // Small rotations about x and y around FitCenter: each column is a
                            // component of the cross product between normal and lever arm from
                            // FitCenter.
                            if ((EvaluationMode & RotorEvaluationMask.Rotation) > 0)
                            {
                                Diff[ipos++] = -AResults[i].NominalUVW[2] *
                                               (AResults[i].XYZ[1] - AFitparams.FitCenter[1]) +
                                               AResults[i].NominalUVW[1] *
                                               (AResults[i].XYZ[2] - AFitparams.FitCenter[2]);
                                Diff[ipos++] = AResults[i].NominalUVW[2] * (AResults[i].XYZ[0] - AFitparams.FitCenter[0]) -
                                               AResults[i].NominalUVW[0] *
                                               (AResults[i].XYZ[2] - AFitparams.FitCenter[2]);
                            }
                            // Weight 1/nn[i], so a long run of points on one shape span counts as
                            // much as a single point.
                            var kw = 1.0;
                            if (nn[i] > 0)
                                kw = 1.0 / nn[i];

                            // Jaccobi order by rows
                            for (var j = 0; j < SolverSize; j++)
                            {
                                // Accumulates the weighted normal matrix Jᵀ·W·J.
                                for (var k = 0; k < SolverSize; k++)
                                    JacJac[j, k] += Diff[j] * Diff[k] * kw;

                                // Accumulates Jᵀ·W·FN, the right-hand side.
                                Jac[j] += Diff[j] * AResults[i].FN * kw;
                            }
                        }
                    }

                // Exclude points not selected for flank alignment
                if ((EvaluationMode & RotorEvaluationMask.AlignFlankPoint) > 0)
                    for (var i = 0; i < cnter; i++)
                        if (AResults[i].Status.TestFlags(StatusMask.FitFlankCorrection))
                            AResults[i].ClearFlags(StatusMask.FitFlankCorrection);
                        else
                            AResults[i].SetFlags(StatusMask.Manipulated);

                // Number of points used in this pass is reported to the caller.
                AFitparams.ValidPoints = validcount;

                // Do not search solution for radius offset with only one series of measuring points
                if (validcount < SolverSize)
                    return new TErrorInfo("Number of valid measuring points not sufficient",
                        "{8AA3E1FF-204E-4101-ACE8-80BE9858DBCD}", WorkpieceResult.InvalidEvaluationInformation);

                // average Distance
                Sigma = Math.Sqrt(Sigma / (validcount > SolverSize ? validcount - SolverSize : validcount));
                // Sigma just computed is the residual RMS over validcount − SolverSize degrees of
                // freedom when that is positive, e.g. sum 0.0008 over 10 points with 3 unknowns
                // gives √(0.0008/7) ≈ 0.0107; it becomes the restart threshold for the next pass.
                nOld1 = Sigma;

                // Solution for the estimated change
                if (SolverSize == 0)
                {
                    // With no unknowns two passes suffice: the first places foot points, the
                    // second yields Sigma.
                    if (nIter != 0)
                        break;

                    nIter++;
                    continue;
                }

                // solve normal equations
                double[] hj;

                // Solves the normal equations; the code treats a positive return as failure.
                if (LUSolver.Solve(JacJac, Jac, out hj) > 0)
                    return new TErrorInfo("No solution of optimisation",
                        "{8AA3E1FF-204E-4101-ACE8-80BE9858DBCD}", WorkpieceResult.EvaluationError);

                // A transverse Offset step larger than one tooth pitch angle 2π/Zz is rejected as
                // a lead direction mismatch.
                if (!axialRotor && ((EvaluationMode & RotorEvaluationMask.Offset) > 0) &&
                    Math.Abs(hj[0]) > 2 * Math.PI / ABaseNominals.Zz)
                    return new TErrorInfo("lead direction mismatch", "{72C8D9F9-658C-40F6-88BD-D465A35F3BDD}",
                        WorkpieceResult.EvaluationError);

                if (nIter > 0)
                {
                    // Relax grows by √2 (up to about 2) while the first unknown keeps direction
                    // without shrinking below 80% of the last step; otherwise it shrinks above
                    // 1.4.
                    if (hj[0] * Delta[0] > 0 && Math.Abs(hj[0]) > Math.Abs(Delta[0]) * 0.8)
                    {
                        if (Relax < 2.0)
                            Relax *= Math.Sqrt(2.0);
                    }
                    else if (Relax > 1.4)
                    {
                        Relax /= Math.Sqrt(2.0);
                    }

                    // A strong reversal of the first unknown resets Relax to 0.5.
                    if (hj[0] * Delta[0] < 0 && Math.Abs(hj[0]) > Math.Abs(Delta[0]) * 0.8)
                        Relax = 0.5;
                }

                // Step measure for the stop test: the first unknown scaled by 0.5 · Dm, rotation
                // unknowns by FaceWidth, others unscaled.
                Epsilon2 = Relax * Math.Abs(hj[0] * 0.5 * ABaseNominals.Dm);

                // Rotation unknowns are the last two in the solution vector, hence the index test
                // against SolverSize − 3.
                for (var i = 1; i < SolverSize; i++)
                    if (((EvaluationMode & RotorEvaluationMask.Rotation) > 0) && i > SolverSize - 3)
                        Epsilon2 += Relax * Math.Abs(hj[i]) * ABaseNominals.FaceWidth;
                    else
                        Epsilon2 += Relax * Math.Abs(hj[i]);

                //Iterierte Groessen berücksichtigen
                ipos = 0;
                // Offset is applied from the first pass on; all other terms start with the second
                // pass so foot points can settle first.
                if ((EvaluationMode & RotorEvaluationMask.Offset) > 0)
                    AFitparams.Offset += hj[ipos++] * Relax;

                // From the second pass the remaining unknowns are applied in column order.
                if (nIter > 0)
                {
                    // The solved column is rescaled by h / Zz / π before it adds to DMx.
                    if ((EvaluationMode & RotorEvaluationMask.AxialModul) > 0)
                        AFitparams.DMx += ANominals.HelixDirection.AsDouble() * Relax * hj[ipos++] / ABaseNominals.Zz /
                                          Math.PI;

                    // Radial offset applied with Relax.
                    if ((EvaluationMode & RotorEvaluationMask.RadialOffset) > 0)
                        AFitparams.DR += hj[ipos++] * Relax;

                    // Center updates are applied without Relax.
                    if ((EvaluationMode & RotorEvaluationMask.Center) > 0)
                    {
                        AFitparams.FitCenter[0] += hj[ipos++];
                        AFitparams.FitCenter[1] += hj[ipos++];
                    }

                    // Small x and y rotations are composed onto the current rotation; the
                    // transpose matches the transposed use in the surface evaluators.
                    if ((EvaluationMode & RotorEvaluationMask.Rotation) > 0)
                    {
                        var pitch0 = hj[ipos++];
                        var pitch1 = hj[ipos++];

                        AFitparams.FitRotation =
                            TMatrix3x3.Transpose(TMatrix3x3.RotationMatrix(pitch0, pitch1, 0.0)) * AFitparams.FitRotation;
                    }
                }

                // Kept to compare with the next solution.
                Delta = hj;
            } while (Epsilon2 > Epsilon && ++nIter <= MaxIt);

            // Delete bracket
            for (var i = 0; i < AResults.Length; i++)
                if (AResults[i].Status.TestFlags(StatusMask.FitFlankCorrection))
                    AResults[i].ClearFlags(StatusMask.FitFlankCorrection);

            // A zero status is filled with the evaluation mode without FilterNearNeighbours.
            if (AFitparams.Status == 0)
                AFitparams.Status = EvaluationMode & ~RotorEvaluationMask.FilterNearNeighbours;

            // RMS of the last pass.
            AFitparams.Sigma = Sigma;

            // null signals success; errors return a TErrorInfo.
            return null;
        }

        /// <summary>
        /// Derives a start Offset from one feed-in point: it puts the point on the nominal flank at
        /// its own radius, reads the polar or axial offset, scores it by summing squared estimated
        /// deviations over up to about 500 points, and, when the flank is Default, tries Left then
        /// Right and keeps the lower score.
        /// </summary>
        public static StatusMask FeedInParameter(TOffsetNominals ABaseNominals, IShapeNominals ANominals,
            TRotorFlankDirection ANominalDirection,
            TRotorPointResult AFeedInPoint, TRotorPointResult[] APointResults, TRotorFitResult AFitparams)
        {
            // Angle of the measuring point
            var ra = Math.Atan2(AFeedInPoint.XYZ[1], AFeedInPoint.XYZ[0]);
            // height of measuring point
            var rr = CommonMath.Hypot(AFeedInPoint.XYZ[0], AFeedInPoint.XYZ[1]);

            // Transverse offsets are angles; axial offsets are heights.
            var transverse = ANominals.Shape.DefinitionPlane == RotordefinitionPlane.Transverse;

            // Feed in with both flanks, first try left flank
            var TypeOfFlank = AFeedInPoint.FlankDirection;
            // A Default flank means both flanks are tried.
            var OnlyLeftRight = AFeedInPoint.FlankDirection == TRotorFlankDirection.Default;

            // Copies so the second trial does not overwrite the first trial's estimates in the
            // caller's points.
            var Point = new TRotorPointResult[APointResults.Count()];
            for (var i = 0; i < APointResults.Count(); i++)
                Point[i] = new TRotorPointResult(APointResults[i]);

            if (OnlyLeftRight)
                TypeOfFlank = TRotorFlankDirection.Left;
            // Holds the shape parameter of each trial despite its name.
            var Err = new double[2];
            var PRes = new double[2];
            var AFit = new TRotorFitResult[2];
            var nIter = 0;

            // Sequence limited to 2 (if flank is Auto)
            // Go to first section and Iterierte phase setzen 
            do
            {
                // Parameter where the shape reaches the measured radius on the trial flank.
                Err[nIter] = ANominals.Shape.FindParameterAtRadius(rr, TypeOfFlank);
                if (double.IsNaN(Err[nIter]))
                    return StatusMask.VectorIsNaN;

                var spos = new TRotorPointResult();
                // Section through the measuring point: its height for transverse shapes, its angle
                // scaled by h for axial shapes, always on tooth 0.
                if (transverse)
                {
                    // Calculate section at height of the measuring point
                    spos = TransverseSurfacepoint(ABaseNominals, ANominals, Err[nIter], AFeedInPoint.XYZ[2], 0,
                        AFitparams);
                }
                else
                {
                    // Calculate section at the angle of the measuring point
                    spos = AxialSurfacepoint(ABaseNominals, ANominals, Err[nIter],
                        ANominals.HelixDirection.AsDouble() * ra, 0, AFitparams);
                }

                // A failed evaluation ends the feed-in with that status.
                if (spos.Status.TestOneFlag(StatusMask.VectorIsNaN))
                    return spos.Status;

                // Probe center position at the nominal point.
                var pttouching = spos.NominalXYZ + AFeedInPoint.TasterRadius * spos.NominalUVW;

                // With a probe the parameter is re-found at radius rr − deltaR, so the probe
                // center rather than the touch point lands at the measured radius.
                if (AFeedInPoint.TasterRadius != 0)
                {
                    var deltaR = Math.Sqrt(CommonMath.Sqr(pttouching[0]) + CommonMath.Sqr(pttouching[1])) -
                                 Math.Sqrt(CommonMath.Sqr(spos.NominalXYZ[0]) + CommonMath.Sqr(spos.NominalXYZ[1]));
                    Err[nIter] = ANominals.Shape.FindParameterAtRadius(rr - deltaR, TypeOfFlank);

                    if (transverse)
                    {
                        // Calculate touch sphere position XYZ
                        spos = TransverseSurfacepoint(ABaseNominals, ANominals, Err[nIter],
                            spos.V - spos.NominalUVW[2] * AFeedInPoint.TasterRadius, 0, AFitparams);
                    }
                    else
                    {
                        // Calculate touch sphere position XYZ
                        spos = AxialSurfacepoint(ABaseNominals, ANominals, Err[nIter],
                            ANominals.HelixDirection.AsDouble() * (2 * ra - Math.Atan2(pttouching[1], pttouching[0])), 0,
                            AFitparams);
                    }

                    // Probe center at the corrected section; the offset below compares this with
                    // the measured point.
                    pttouching = spos.NominalXYZ + AFeedInPoint.TasterRadius * spos.NominalUVW;
                }

                // Offset ist die Differenz des Messpunkts und des gebrachten Kreises bzw. der unrunden Spur, alles in Polarkoordinaten, ändert sich periodisch ueber Zzhne
                AFit[nIter] = new TRotorFitResult();
                // Transverse offset is the normalized polar angle between measured point and probe
                // center.
                if (transverse)
                    // Calculate Polar Offset
                    AFit[nIter].Offset = CommonMath.NormalizeAngle(
                        Math.Atan2(AFeedInPoint.XYZ[1], AFeedInPoint.XYZ[0]) - Math.Atan2(pttouching[1], pttouching[0]),
                        true);
                else
                    // Calculate Height Offset
                    AFit[nIter].Offset = AFeedInPoint.XYZ[2] - pttouching[2];

                // Trial results only carry the Offset term.
                AFit[nIter].Status |= RotorEvaluationMask.Offset;

                //Set start result if no fitted results
                if (APointResults.Count() == 0)
                {
                    // With no points to score, the first trial is taken directly.
                    AFitparams.Offset = AFit[0].Offset;
                    AFitparams.Status = AFit[0].Status;
                    return 0;
                }

                //Calculate for some points nominal footpoint and start deviation
                var points = APointResults;

                //Wenn 2. Iteration, dann muessen auch die Messpunkte entsprechend kopiert werden vom Speicher
                if (nIter == 1)
                    points = Point;

                var PointCount = APointResults.Count();
                // Sampling stride keeps the scoring near 500 points, e.g. 1200 points give
                // 1200/500 + 1 = 3, every third point.
                var ptstep = PointCount / 500 + 1;
                // Sum of squared deviations for this trial.
                double kwk = 0;

                // Warm start for consecutive estimates.
                TRotorPointResult ttold = null;
                for (var n = 0; n < PointCount; n++)
                    // Messpunkte auswerten und am Fußpunkt die Abweichung bestimmen
                    if (ptstep == 1 || n % ptstep == 0)
                    {
                        var temp = EstimateFootpoint(ABaseNominals, ANominals, ANominalDirection, points[n], AFit[nIter],
                            ttold);

                        // Only points whose Copy returns 0 add to the score and become the next
                        // warm start.
                        if (points[n].Copy(temp) == 0)
                        {
                            kwk += CommonMath.Sqr(points[n].FN);
                            ttold = points[n];
                        }
                    }
                    else
                    {
                        // Skipped points are marked VectorIsNaN so Rotorflaeche2013 re-estimates
                        // them.
                        points[n].SetFlags(StatusMask.VectorIsNaN);
                    }

                // Score of this trial.
                PRes[nIter] += kwk;

                // Switches flank for the second trial.
                if (OnlyLeftRight)
                    TypeOfFlank = TypeOfFlank == TRotorFlankDirection.Left
                        ? TRotorFlankDirection.Right
                        : TRotorFlankDirection.Left;
                // At most two trials, and only the first when a flank was given.
                nIter++;
            } while (OnlyLeftRight && nIter <= 1);

            // permutation if flanktype is Auto
            if (OnlyLeftRight)
            {
                // The lower score wins; on a tie the second trial is kept.
                if (PRes[0] < PRes[1])
                {
                    AFitparams.Offset = AFit[0].Offset;
                    AFitparams.Status = AFit[0].Status;
                }
                else
                {
                    AFitparams.Offset = AFit[1].Offset;
                    AFitparams.Status = AFit[1].Status;
                    // Points estimated in the second trial replace the caller's array entries.
                    Array.Copy(Point, APointResults, APointResults.Count());
                }
            }
            else
            {
                // A given flank uses the single trial.
                AFitparams.Offset = AFit[0].Offset;
                AFitparams.Status = AFit[0].Status;
            }

            // 0 means success.
            return 0;
        }

        /// <summary>
        ///     Calculate tangent plane angle of left and right envelop
        /// </summary>
        public static double NominalTooththickness(TOffsetNominals ABaseNominals, IShapeNominals ANominalsRight,
            IShapeNominals ANominalsLeft,
            double AEvaluationRadius, TDeviationDirection ADefinitionPlane)
        {
            // Lead angle at the evaluation radius, used to convert the thickness into the
            // requested plane.
            var lx = LeadAngleFromAxialmodule(ABaseNominals, AEvaluationRadius);

            double Tooththickness;

            // Axial shapes measure thickness as a height difference; transverse shapes as an angle
            // converted to arc length.
            if (ANominalsRight.Shape.DefinitionPlane == RotordefinitionPlane.Axial)
            {
                // The right nominals are looked up on the Left flank and the left nominals on the
                // Right flank, as in SphereDistance and BaseTangentLength.
                var ParamRight = ANominalsRight.Shape.FindParameterAtRadius(AEvaluationRadius,
                    TRotorFlankDirection.Left);
                // A NaN parameter is returned directly as the result.
                if (double.IsNaN(ParamRight))
                    return ParamRight;

                // Evaluated with a fresh TRotorFitResult(0.0, 0.0) at V = 0 and tooth 0, so no fit
                // terms apply.
                var RightVec = AxialSurfacepoint(ABaseNominals, ANominalsRight, ParamRight, 0.0, 0,
                    new TRotorFitResult(0.0, 0.0));
                var ParamLeft = ANominalsLeft.Shape.FindParameterAtRadius(AEvaluationRadius,
                    TRotorFlankDirection.Right);
                if (double.IsNaN(ParamLeft))
                    return ParamLeft;

                // Both flanks are evaluated in the same section.
                var LeftVec = AxialSurfacepoint(ABaseNominals, ANominalsLeft, ParamLeft, 0.0, 0,
                    new TRotorFitResult(0.0, 0.0));

                // Axial thickness is the absolute height gap between the two flank points.
                Tooththickness = Math.Abs(RightVec.NominalXYZ[2] - LeftVec.NominalXYZ[2]);

                // Reverse notation origin Aligned Gap
                if (ABaseNominals.TeethCountingGaps == TCountingType.Gaps)
                    Tooththickness =
                        CommonMath.RoundToSignificantDigits(ANominalsRight.Mx * Math.PI, 12) - Tooththickness;

                // Normal plane: multiplied by cos of the lead angle; Axial: divided by its
                // tangent.
                if (ADefinitionPlane == TDeviationDirection.Normal)
                    Tooththickness *= Math.Cos(lx);
                if (ADefinitionPlane == TDeviationDirection.Axial)
                    Tooththickness /= Math.Tan(lx);
            }
            else
            {
                // Transverse branch uses the same flank pairing.
                var ParamRight = ANominalsRight.Shape.FindParameterAtRadius(AEvaluationRadius,
                    TRotorFlankDirection.Left);
                if (double.IsNaN(ParamRight))
                    return ParamRight;

                // Both points at height 0 and tooth 0.
                var RightVec = TransverseSurfacepoint(ABaseNominals, ANominalsRight, ParamRight, 0.0, 0,
                    new TRotorFitResult(0.0, 0.0));
                var ParamLeft = ANominalsLeft.Shape.FindParameterAtRadius(AEvaluationRadius,
                    TRotorFlankDirection.Right);
                if (double.IsNaN(ParamLeft))
                    return ParamLeft;

                // Left flank point in the same section.
                var LeftVec = TransverseSurfacepoint(ABaseNominals, ANominalsLeft, ParamLeft, 0.0, 0,
                    new TRotorFitResult(0.0, 0.0));

                var R1 = Math.Atan2(RightVec.NominalXYZ[1], RightVec.NominalXYZ[0]);
                // The left angle is normalized around the right one so the difference does not
                // wrap across ±π.
                var R2 = CommonMath.NormalizeAngle(Math.Atan2(LeftVec.NominalXYZ[1], LeftVec.NominalXYZ[0]), R1);

                // Angular thickness; counting by gaps replaces it with Pitch minus it.
                Tooththickness = Math.Abs(R1 - R2);

                // Reverse notation origin Aligned Gap
                if (ABaseNominals.TeethCountingGaps == TCountingType.Gaps)
                    Tooththickness = ABaseNominals.Pitch - Tooththickness;

                // Angle times radius gives arc length, e.g. 0.1 rad at radius 40 gives 4.
                Tooththickness *= AEvaluationRadius;
                // Normal plane multiplies by sin of the lead angle; Axial by its tangent.
                if (ADefinitionPlane == TDeviationDirection.Normal)
                    Tooththickness *= Math.Sin(lx);
                if (ADefinitionPlane == TDeviationDirection.Axial)
                    Tooththickness *= Math.Tan(lx);
            }

            // NaN from a failed lookup has already returned earlier.
            return Tooththickness;
        }

        /// <summary>
        /// Lead angle atan2(Zz · Mx, 2 · radius), e.g. Zz 4, Mx 10 and radius 20 give atan2(40, 40)
        /// = π/4.
        /// </summary>
        internal static double LeadAngleFromAxialmodule(TOffsetNominals ANominals, double AEvaluationRadius)
        {
            // An infinite Mx is forced to π/2 explicitly.
            var LeadAngle = Math.Atan2(ANominals.Zz * ANominals.Mx, 2 * AEvaluationRadius);
            if (double.IsInfinity(ANominals.Mx))
                LeadAngle = Math.PI / 2;
            return LeadAngle;
        }
        
        //Berechnung Sphererdistanz
        public static double SphereDistance(TOffsetNominals ABaseNominals, IShapeNominals ANominalsRight,
            IShapeNominals ANominalsLeft, double ASphereRadius, double AOffsetRight, double AOffsetLeft,
            double AZ00, out double AMinContactRadius, out StatusMask AStatus, out TVector3D APosition)
        {
            // SphereDistance seats a sphere of ASphereRadius against the right nominal's Left
            // flank and the left nominal's Right flank at height AZ00, returns the in-plane radius
            // of its center and writes the smaller contact radius, the center and a status.
            var LeftFit = new TRotorFitResult(AOffsetLeft, 0.0);
            var RightFit = new TRotorFitResult(AOffsetRight, 0.0);

            // Outputs start as failure values, returned as they are on any early exit.
            AMinContactRadius = double.NaN;
            APosition = TVector3D.NaN;
            AStatus = StatusMask.VectorIsNaN;

            // Any NaN input returns NaN.
            if (CommonMath.IsNaN(AOffsetLeft) || CommonMath.IsNaN(AOffsetRight) || CommonMath.IsNaN(AZ00) ||
                CommonMath.IsNaN(ASphereRadius))
                return AMinContactRadius;

            // Compensate rotation about one tooth pitch length
            if (ABaseNominals.TeethCountingGaps == TCountingType.Gaps)
            {
                // Counting by gaps shifts one flank by one pitch: axially by −AngularDirection · h
                // · Mx · π, in transverse sections by AngularDirection · 2π / Zz.
                var shift = ANominalsLeft.Shape.DefinitionPlane == RotordefinitionPlane.Axial
                    ? -ABaseNominals.AngularDirection * ABaseNominals.HelixDirection.AsDouble() * ANominalsLeft.Mx *
                      Math.PI
                    : ABaseNominals.AngularDirection * 2 * Math.PI / ABaseNominals.Zz;

                // Which flank takes the shift depends on the sign of AngularDirection ·
                // InternalExternal.
                if (ABaseNominals.AngularDirection * ABaseNominals.InternalExternal.AsDouble() > 0)
                    RightFit.Offset += shift;
                else
                    LeftFit.Offset += shift;
            }

            // Seed measuring point at the origin carrying ASphereRadius; both flank results are
            // copied from it.
            var spos = new TMeasuringPoint(TVector3D.Zero, ASphereRadius, StatusMask.None);

            // Start radius Dm / 2, or the middle of the shape's radius range when Dm / 2 lies
            // outside it.
            var ds = ABaseNominals.Dm * 0.5;
            if (ds > ANominalsLeft.Shape.RMax || ds < ANominalsLeft.Shape.RMin)
                ds = 0.5 * (ANominalsLeft.Shape.RMax + ANominalsLeft.Shape.RMin);

            // Left nominals use their Right flank and right nominals their Left flank, matching
            // the later check after Footpoint.
            var pSphereLeft = new TRotorPointResult(spos)
            {
                FlankDirection = TRotorFlankDirection.Right,
                T = ANominalsLeft.Shape.FindParameterAtRadius(ds, TRotorFlankDirection.Right)
            };
            var pSphereRight = new TRotorPointResult(spos)
            {
                FlankDirection = TRotorFlankDirection.Left,
                T = ANominalsRight.Shape.FindParameterAtRadius(ds, TRotorFlankDirection.Left)
            };

            // Calculate first estimation assuming points on parallel circles
            if (ANominalsLeft.Shape.DefinitionPlane == RotordefinitionPlane.Axial)
            {
                // Axial first guess places the two contacts at opposite angles ±h · sin(2 · shift
                // / Dm).
                var shift = ASphereRadius * Math.Sin(ABaseNominals.Gamma);
                pSphereRight.V = ABaseNominals.HelixDirection.AsDouble() * Math.Sin(2.0 * shift / ABaseNominals.Dm);
                pSphereLeft.V = -ABaseNominals.HelixDirection.AsDouble() * Math.Sin(2.0 * shift / ABaseNominals.Dm);
            }
            else
            {
                // Transverse first guess places the contacts above and below AZ00 by h ·
                // ASphereRadius · cos Gamma.
                var dh = ASphereRadius * Math.Cos(ABaseNominals.Gamma);
                pSphereRight.V = AZ00 - ABaseNominals.HelixDirection.AsDouble() * dh;
                pSphereLeft.V = AZ00 + ABaseNominals.HelixDirection.AsDouble() * dh;
            }

            // & evaluates both surface points even if the first fails; either failure returns NaN.
            if (!(CalculateSurfacepoint(ABaseNominals, ANominalsRight, ref pSphereRight, RightFit) &
                  CalculateSurfacepoint(ABaseNominals, ANominalsLeft, ref pSphereLeft, LeftFit)))
                return double.NaN;

            // Second estimation
            var r = 0.5 * (pSphereRight.NominalXYZ +
                           ASphereRadius * (pSphereRight.NominalUVW + pSphereLeft.NominalUVW) +
                           pSphereLeft.NominalXYZ);

            // Axial shapes move both angles so the estimated center's height moves towards AZ00,
            // converting height through each flank's Lead.
            if (ANominalsLeft.Shape.DefinitionPlane == RotordefinitionPlane.Axial)
            {
                var shift = (AZ00 - r.Z) / ANominalsRight.Lead * 2.0 * Math.PI;
                pSphereRight.V += shift;
                shift = (AZ00 - r.Z) / ANominalsLeft.Lead * 2.0 * Math.PI;
                pSphereLeft.V += shift;
                if (!(CalculateSurfacepoint(ABaseNominals, ANominalsRight, ref pSphereRight, RightFit) &
                      CalculateSurfacepoint(ABaseNominals, ANominalsLeft, ref pSphereLeft, LeftFit)))
                    return double.NaN;
                r = 0.5 * (pSphereRight.NominalXYZ +
                           ASphereRadius * (pSphereRight.NominalUVW + pSphereLeft.NominalUVW) +
                           pSphereLeft.NominalXYZ);
            }

            // The center is pinned to height AZ00 before iterating.
            r[2] = AZ00;

            spos.XYZ = r;

            // Iteration counter against MaxIt.
            var k = 0;

            do
            {
                // Foot points from the current center on each flank; failure or landing on the
                // other flank aborts.
                pSphereRight.XYZ = spos.XYZ;
                pSphereRight = Footpoint(ABaseNominals, ANominalsRight, pSphereRight, RightFit);
                if (pSphereRight.Status.TestOneFlag(StatusMask.VectorIsNaN) ||
                    pSphereRight.FlankDirection != TRotorFlankDirection.Left)
                    return double.NaN;

                pSphereLeft.XYZ = spos.XYZ;
                pSphereLeft = Footpoint(ABaseNominals, ANominalsLeft, pSphereLeft, LeftFit);
                if (pSphereLeft.Status.TestOneFlag(StatusMask.VectorIsNaN) ||
                    pSphereLeft.FlankDirection != TRotorFlankDirection.Right)
                    return double.NaN;

                // Done when both deviations together are below Epsilon.
                if (Math.Abs(pSphereRight.FN) + Math.Abs(pSphereLeft.FN) < Epsilon)
                    break;

                // Center and the two points moved from it by −FN along each normal; axial shapes
                // map them into (radius, z) coordinates so the fit works in the axial section.
                var vr = new TVector3D[3];
                // Calculate perpendicular bisector directly
                vr[0] = spos.XYZ;
                vr[1] = spos.XYZ - pSphereRight.FN * pSphereRight.NominalUVW;
                vr[2] = spos.XYZ - pSphereLeft.FN * pSphereLeft.NominalUVW;
                if (ANominalsLeft.Shape.DefinitionPlane == RotordefinitionPlane.Axial)
                    for (var i = 0; i < 3; i++)
                    {
                        vr[i][0] = vr[i].Radius;
                        vr[i][1] = vr[i][2];
                    }

                // Centroid of the three points, the origin for the circle fit.
                var m = TVector3D.Zero;
                foreach (var item in vr)
                    m += item;

                m *= 1.0 / 3.0;

                // Sums of second and third moments for a least-squares circle fit through the
                // three points in the first two coordinates.
                var Matrix = new TMatrix2x2(0.0, 0.0, 0.0, 0.0);
                var q = TVector2D.Zero;
                foreach (var item in vr)
                {
                    //Bracket around projection point m
                    var d = new TVector3D(item);
                    d -= m;

                    Matrix[0, 0] += d[0] * d[0];
                    Matrix[0, 1] += d[0] * d[1];
                    Matrix[1, 1] += d[1] * d[1];
                    q[0] += d[0] * d[0] * d[0] + d[1] * d[1] * d[0];
                    q[1] += d[0] * d[0] * d[1] + d[1] * d[1] * d[1];
                }

                // Elimination pivot of the 2×2 system; a near-zero value means collinear points.
                var lambda = Matrix[1, 1] - Matrix[0, 1] * Matrix[0, 1] / Matrix[0, 0];

                // Both contacts at nearly the same parameter (within 1e-3) mean the sphere touches
                // one point, reported as ShortestPath with VectorIsNaN.
                if (Math.Abs(pSphereRight.T - pSphereLeft.T) < 1e-3)
                {
                    AStatus = StatusMask.ShortestPath | StatusMask.VectorIsNaN;
                    return double.NaN;
                }

                // Degenerate system returns NaN with the initial VectorIsNaN status.
                if (Math.Abs(lambda) < 1e-30)
                {
                    return double.NaN;
                }

                // Solved circle center, added to the centroid.
                m[0] += (q[0] * Matrix[1, 1] / Matrix[0, 0] - q[1] * Matrix[0, 1] / Matrix[0, 0]) / 2.0 / lambda;
                m[1] += (q[1] - q[0] * Matrix[0, 1] / Matrix[0, 0]) / 2.0 / lambda;

                // Move center of touch sphere towards delta
                var pt = spos.XYZ;
                // The sphere center moves twice the distance to the fitted circle center; axially
                // the radial move follows the current polar direction.
                if (ANominalsLeft.Shape.DefinitionPlane == RotordefinitionPlane.Axial)
                    pt[0] += 2.0 * (m[0] - spos.XYZ.Radius) * Math.Cos(spos.XYZ.PolarAngle);
                else
                    pt[0] += 2.0 * (m[0] - spos.XYZ[0]);
                if (ANominalsLeft.Shape.DefinitionPlane == RotordefinitionPlane.Axial)
                    pt[1] += 2.0 * (m[0] - spos.XYZ.Radius) * Math.Sin(spos.XYZ.PolarAngle);
                else
                    pt[1] += 2.0 * (m[1] - spos.XYZ[1]);

                // Updated touch sphere
                spos.XYZ = pt;
                // Gives up after MaxIt moves.
                if (k++ > MaxIt)
                    return double.NaN;
            } while (Math.Abs(pSphereRight.FN) + Math.Abs(pSphereLeft.FN) > Epsilon);

            // Radius of the touch sphere center in xy plane
            var SphereCenterRadius = CommonMath.Hypot(spos.XYZ[0], spos.XYZ[1]);

            // Project touch sphere in xy plane
            AMinContactRadius =
                Math.Min(
                    Math.Sqrt(CommonMath.Sqr(pSphereRight.NominalXYZ[0]) + CommonMath.Sqr(pSphereRight.NominalXYZ[1]))
                    , Math.Sqrt(CommonMath.Sqr(pSphereLeft.NominalXYZ[0]) + CommonMath.Sqr(pSphereLeft.NominalXYZ[1])));

            // Center, minimum contact radius and center radius are reported only after
            // convergence.
            APosition = spos.XYZ;

            AStatus = 0;
            // Contacts closer than Epsilon are flagged ShortestPath.
            var contactDistance = pSphereRight.NominalXYZ - pSphereLeft.NominalXYZ;

            if (contactDistance.Norm < Epsilon)
                AStatus = StatusMask.ShortestPath;

            // A helix-modified foot point on either flank is passed on.
            if (pSphereRight.Status.TestOneFlag(StatusMask.FootPointHelixModDirection) ||
                pSphereLeft.Status.TestOneFlag(StatusMask.FootPointHelixModDirection))
                AStatus |= StatusMask.FootPointHelixModDirection;

            // Contacts on shape points with singular normals are flagged.
            if (ANominalsRight.Shape[pSphereRight.ShapePointIndex].Status.TestOneFlag(
                NominalMask.SingularNormalDirection) ||
                ANominalsLeft.Shape[pSphereLeft.ShapePointIndex].Status.TestOneFlag(
                    NominalMask.SingularNormalDirection))
                AStatus |= StatusMask.SingularNormalDirection;

            // Returns the center's distance from the z axis.
            return SphereCenterRadius;
        }

        /// <summary>
        ///     Calculates the ball diameter
        /// </summary>
        /// <param name="AContactRadius">Ball's contact radius. (for an ideal sphere the value is closed automatically)</param>
        public static double SphereDiameter(TOffsetNominals ABaseNominals, IShapeNominals ANominalsRight,
            IShapeNominals ANominalsLeft, double AZ00,
            ref double AContactRadius, out double ABallDistance, out StatusMask AStatus)
        {
            // Failure outputs returned unchanged on early exit.
            ABallDistance = double.NaN;
            AStatus = StatusMask.VectorIsNaN;

            // A NaN contact radius gives NaN.
            if (CommonMath.IsNaN(AContactRadius))
                return ABallDistance;

            // Start with estimated ball
            var Diameter = (ABaseNominals.Pitch * AContactRadius -
                            ABaseNominals.DoCalculateNominalToothThickness(AZ00, AContactRadius)) *
                           Math.Cos(ABaseNominals.HelixAngle);

            // Estimate ball and adjust
            double BallRadius = 0;
            // Holds the center radius returned by SphereDistance.
            var Os = 0.0;
            // Center position, required by the SphereDistance call but not used afterwards.
            TVector3D Position;

            // The start value shrinks by 2.5% per try until SphereDistance succeeds without
            // ShortestPath, FootPointHelixModDirection or VectorIsNaN, e.g. ten tries leave
            // 0.975^10 ≈ 0.78 of it; the value named Diameter is passed as SphereDistance's
            // radius.
            var n = 0;
            do
            {
                Diameter *= 0.975;
                Os = SphereDistance(ABaseNominals, ANominalsRight, ANominalsLeft, Diameter, 0, 0, AZ00,
                    out BallRadius, out AStatus, out Position);
            } while (n++ <= 100 && (CommonMath.IsNaN(Os) || AStatus.TestOneFlag(
                StatusMask.ShortestPath | StatusMask.FootPointHelixModDirection | StatusMask.VectorIsNaN)));

            // No valid start size within about 100 tries.
            if (CommonMath.IsNaN(Os) || n > 100)
                return double.NaN;

            // Second loop adjusts the size until the contact radius matches AContactRadius within
            // 0.0005.
            n = 0;

            do
            {
                Os = SphereDistance(ABaseNominals, ANominalsRight, ANominalsLeft, Diameter, 0.0, 0.0, AZ00,
                    out BallRadius, out AStatus, out Position);
                // Past 100 steps VectorIsNaN is set so the loop ends.
                if (n++ > 100)
                    AStatus |= StatusMask.VectorIsNaN;
                // Step of a tenth of the contact radius error, signed by InternalExternal.
                Diameter -= ABaseNominals.InternalExternal.AsDouble() * 0.1 * (BallRadius - AContactRadius);
            } while (!AStatus.TestOneFlag(StatusMask.ShortestPath |
                                          StatusMask.FootPointHelixModDirection | StatusMask.VectorIsNaN) &&
                     Math.Abs(BallRadius - AContactRadius) > 0.0005);

            // Final evaluation writes the achieved contact radius back through the ref parameter.
            ABallDistance = SphereDistance(ABaseNominals, ANominalsRight, ANominalsLeft, Diameter, 0.0, 0.0, AZ00,
                out AContactRadius, out AStatus,
                out Position);

            // The value passed as radius is doubled into a diameter.
            return 2 * Diameter;
        }

        /// <summary>
        ///     Move curve to ensure that the specified curve segmentnumber is not left
        /// </summary>
        public static bool CheckSegment(TRotorPointResult result,
            IShapeNominals ANominals,
            double step, int definedSegment)
        {
            // CheckSegment applies a T step only when it stays in definedSegment; otherwise it
            // clamps the target index to the shape and moves T to the first shape point with a
            // normal between the current index and the target, returning true.
            var nominal = ANominals.Shape;
            var rightPointNdx = nominal.FindIndex(result.T + step);
            if (rightPointNdx < 0 || rightPointNdx >= nominal.Count ||
                nominal.SegmentNumber(rightPointNdx) != definedSegment)
            {
                if (rightPointNdx < 0)
                    rightPointNdx = 0;
                if (rightPointNdx >= nominal.Count)
                    rightPointNdx = nominal.Count - 1;

                // Backward search sets T exactly at that shape point's parameter.
                if (result.ShapePointIndex > rightPointNdx)
                {
                    // Parameter zurueckschieben bis nicht mehr korrigiert werden muss, gegebenenfalls Toleranzen dazurechnen
                    for (var i = result.ShapePointIndex; i > rightPointNdx; i--)
                    {
                        if (nominal[i].Status.TestOneFlag(NominalMask.HasNormal))
                        {
                            result.T = nominal.Parameter(i);
                            break;
                        }
                    }
                }
                else
                {
                    // Parameter nach vorne schieben bis nicht mehr korrigiert werden muss, gegebenenfalls Toleranzen dazurechnen
                    for (var i = result.ShapePointIndex + 1; i <= rightPointNdx; i++)
                    {
                        // Forward search sets T Epsilon before that shape point, keeping it on the
                        // current segment.
                        if (nominal[i].Status.TestOneFlag(NominalMask.HasNormal))
                        {
                            result.T = nominal.Parameter(i) - Epsilon;
                            break;
                        }
                    }
                }

                // true tells BaseTangentLength to apply the next step directly instead of checking
                // again.
                return true;
            }

            // Step within the segment: applied as is.
            result.T += step;
            return false;
        }

        /// <summary>
        ///     Calculates the base tangent length of an involute gear as distance between an involute of the left flank and an
        ///     involute of the right flank of a gear.
        /// </summary>
        public static TErrorInfo BaseTangentLength(TOffsetNominals ABaseNominals, IShapeNominals ANominalsRight,
            IShapeNominals ANominalsLeft,
            int ATeethCount, double AOffsetRight, double AOffsetLeft, out double ASingleBaseTangentLength)
        {
            // NaN output unless the iteration converges.
            ASingleBaseTangentLength = double.NaN;

            // At least one tooth is needed.
            if (ATeethCount < 1)
                return new TErrorInfo("invalid no_of_teeth", "{E4443397-7E85-4308-9932-22852E474E73}",
                    WorkpieceResult.InvalidEvaluationInformation);

            // Start radius Dm / 2, or the shape's mid radius when outside its range.
            var ds = ABaseNominals.Dm * 0.5;
            if (ds > ANominalsLeft.Shape.RMax || ds < ANominalsLeft.Shape.RMin)
                ds = 0.5 * (ANominalsLeft.Shape.RMax + ANominalsLeft.Shape.RMin);

            // Estimation of (left) Oktoide range
            var Pitch = NominalTooththickness(ABaseNominals, ANominalsRight, ANominalsLeft, ds,
                TDeviationDirection.Normal);

            // For multiple gaps multiply the chordal length
            var FactorZ = ATeethCount - 1;

            // Both flank points start from empty results.
            var pLeft = new TRotorPointResult();
            var pRight = new TRotorPointResult();

            // Caller's offsets become the fit offsets of each flank.
            var LeftFit = new TRotorFitResult(AOffsetLeft, 0.0);
            var RightFit = new TRotorFitResult(AOffsetRight, 0.0);

            // Compensate rotation about one tooth pitch length
            if (ABaseNominals.TeethCountingGaps == TCountingType.Gaps)
            {
                // Counting by gaps shifts one flank by one pitch: axially by −AngularDirection · h
                // · Mx · π, otherwise by AngularDirection · Pitch; the cast TeethCountingDirection
                // selects the flank.
                var shifting = ANominalsRight.Shape.DefinitionPlane == RotordefinitionPlane.Axial
                    ? -ABaseNominals.AngularDirection * ABaseNominals.HelixDirection.AsDouble() *
                      ANominalsRight.Mx * Math.PI
                    : ABaseNominals.AngularDirection * ABaseNominals.Pitch;

                if ((int) ABaseNominals.TeethCountingDirection == -1)
                    RightFit.Offset += shifting;
                else
                    LeftFit.Offset += shifting;
            }

            // The left flank is moved by ATeethCount − 1 pitches, e.g. ATeethCount 3 gives two
            // pitches, axially in height and otherwise in angle, signed by InternalExternal.
            LeftFit.Offset += ANominalsLeft.Shape.DefinitionPlane == RotordefinitionPlane.Axial
                ? -ABaseNominals.InternalExternal.AsDouble() * ABaseNominals.HelixDirection.AsDouble() *
                  ANominalsLeft.Mx * Math.PI * FactorZ
                : ABaseNominals.InternalExternal.AsDouble() * FactorZ * ABaseNominals.Pitch;

            // Start point flank and flank helix angle
            pRight.T = ANominalsRight.Shape.FindParameterAtRadius(ds, TRotorFlankDirection.Left);
            // Right nominals on Left flank and left nominals on Right flank, at the start radius.
            pLeft.T = ANominalsLeft.Shape.FindParameterAtRadius(ds, TRotorFlankDirection.Right);

            // Lead angle at the start radius for the phi start values.
            var Helix = LeadAngleFromAxialmodule(ABaseNominals, ds);

            // Only the right flank's V is adjusted during the iteration; the left stays at V = 0.
            pLeft.V = 0.0;

            // Start values in phi direction according to the definition of the nominal gear
            if (ANominalsRight.Shape.DefinitionPlane == RotordefinitionPlane.Axial)
            {
                // Axial start angle from the span length (thickness plus spanned pitches)
                // projected by the lead angle and divided by the radius.
                var so = (Pitch + FactorZ * ANominalsRight.Mx * Math.PI * Math.Cos(Helix)) *
                         Math.Sin(Helix) / ds;

                pRight.V = -ABaseNominals.HelixDirection.AsDouble() * so;
            }
            else
            {
                // Straight transverse shapes start at height 0.
                var so = 0.0;
                if (ABaseNominals.HelixDirection != THelixDirection.Straight)
                    so = (Pitch + FactorZ * ANominalsRight.Mx * Math.PI * Math.Cos(Helix)) *
                         Math.Cos(Helix);

                pRight.V = ABaseNominals.HelixDirection.AsDouble() * so;
            }

            // & evaluates both flanks; either failure returns an error.
            if (!(CalculateSurfacepoint(ABaseNominals, ANominalsRight, ref pRight, RightFit) &
                  CalculateSurfacepoint(ABaseNominals, ANominalsLeft, ref pLeft, LeftFit)))
                return new TErrorInfo("Surface point calculation failed",
                    "{9D8388A1-6AD8-4253-AD8F-AA2DE0348872}", WorkpieceResult.EvaluationError);

            // Newton iteration with Kantendetection. Ensures that the result is not in a tooth gap.
            // Direction vector for calculation of helix angle gradient and start value in phi direction
            var Dir = ANominalsRight.Shape.DefinitionPlane == RotordefinitionPlane.Transverse
                ? -0.5 * ds
                : ABaseNominals.HelixDirection.AsDouble() / ds / Math.PI;

            // Relax is raised to 5 and then 10 in later iterations; nGrenze counts iterations.
            var Relax = 1.0;
            var nGrenze = 0;

            // Set when CheckSegment moved T, so the next step of that flank is applied unchecked.
            var LOk = false;
            var ROk = false;

            double OldCorr;

            // Reference for the final distance test, computed from the start estimate.
            if (ANominalsRight.Shape.DefinitionPlane == RotordefinitionPlane.Axial)
                OldCorr = (Pitch + FactorZ * ANominalsRight.Mx * Math.PI * Math.Cos(Helix)) * Math.Cos(Helix);
            else
                OldCorr = (Pitch + FactorZ * ABaseNominals.Pitch * ds * Math.Sin(Helix)) * Math.Cos(Helix);

            double epsilong;
            double Os;

            do
            {
                if (!(CalculateSurfacepoint(ABaseNominals, ANominalsRight, ref pRight, RightFit) &
                      CalculateSurfacepoint(ABaseNominals, ANominalsLeft, ref pLeft, LeftFit)))
                    return new TErrorInfo("Surface point calculation failed",
                        "{7F1E6FBA-D23A-424D-9F1D-F1B0BE7AD3D2}", WorkpieceResult.EvaluationError);

                // Connecting vector between the flank points; its length is the candidate base
                // tangent length.
                var dd = pRight.NominalXYZ - pLeft.NominalXYZ;

                Os = dd.Norm;

                dd *= 1 / Os;
                // Projections of the unit connecting vector on both spline tangents; they vanish
                // when the line is normal to both flanks.
                var dls = CommonMath.Dot(dd, pRight.SplineDirection);
                var dls1 = -CommonMath.Dot(dd, pLeft.SplineDirection);

                // Correction in direction of HelixDirection
                var dls2 = CommonMath.Dot(dd, pRight.HelixDirection);

                // Prevent the step size from being too large in the case of fault-free teeth
                if (Math.Abs(Dir * dls2) > 0.5 * Math.Abs(pRight.V)) Dir *= 0.5;

                // It becomes too large very close to the tooth root or head. Doubling it led to frame attacks.
                if (nGrenze > 100 && Math.Abs(Dir * dls2) > 10 * (Math.Abs(dls) + Math.Abs(dls1))) Dir *= 2.0;

                // Right flank's T step goes through CheckSegment so it cannot leave its segment.
                dls *= Relax;
                if (ROk)
                {
                    pRight.T += dls;
                    ROk = false;
                }
                else
                {
                    // After CheckSegment, V of the right flank follows the helix projection scaled
                    // by Dir.
                    ROk = CheckSegment(pRight, ANominalsRight, dls, pRight.Segmentnumber);
                }

                // V-Größen modifizieren
                //Back the phi estimate off of the guess and a flattened version of this guess.
                //Modification of the angle may be damped.
                pRight.V += Dir * dls2;

                //Do not modify phi for left flank because this is enough for the two gearwheel points to meet at the same phi.

                //Modify T
                dls1 *= Relax;
                // Left flank's T step with the same segment guard.
                if (LOk)
                {
                    pLeft.T += dls1;
                    LOk = false;
                }
                else
                {
                    LOk = CheckSegment(pLeft, ANominalsLeft, dls1, pLeft.Segmentnumber);
                }

                // Optimization for the end of the iteration.
                epsilong = Math.Abs(dls / Relax) + Math.Abs(dls1 / Relax) + Math.Abs(Dir * dls2);
                // Early exit needs the step sum below 0.0001 and Os within 1e-5 of OldCorr.
                if (epsilong < 0.0001 && Math.Abs(OldCorr - Os) < 1e-5)
                    break;

                // Twice the attempt is too large.
                if (nGrenze > 200) Relax = 5;

                // Relax rises to 5 beyond 200 and to 10 beyond 500 iterations; beyond 1800 an
                // error is returned.
                if (nGrenze > 500) Relax = 10;

                // Iteration too large. no result
                if (nGrenze++ > 1800)
                    return new TErrorInfo("Iterations > 1800", "{E1BB88D1-C99C-440F-9157-D7B9FCF86E14}",
                        WorkpieceResult.EvaluationError);
            } while (epsilong > Epsilon);

            // An infinite length is not reported.
            if (!double.IsInfinity(Os))
                ASingleBaseTangentLength = Os;

            // null marks success.
            return null;
        }

        /// <summary>
        ///     Adjacency calculation of a transverse rotorshape
        /// </summary>
        public static TRotorPitchResult[] AxialTeilungsBerechnung(TOffsetNominals ABaseNominals,
            IShapeNominals ANominals,
            TRotorPointResult[] AResults,
            TInterval ARadiusInterval, TRotorFlankDirection ANominalDirection, TRotorFitResult ABaseFit,
            out double APlaneAngle,
            out double AZ00)
        {
            // AxialTeilungsBerechnung fits Offset separately in height windows of Mx · π along the
            // flank and returns one pitch result per window from the first to the last occupied
            // one.
            APlaneAngle = double.NaN;
            AZ00 = double.NaN;

            // Empty array on every early exit.
            var ret = Array.Empty<TRotorPitchResult>();

            // An infinite Mx gives no windows.
            if (double.IsInfinity(ANominals.Mx))
                return ret;

            // A flank direction is required to separate points.
            if (ANominalDirection == TRotorFlankDirection.Default)
                return ret;

            var PointCount = AResults.Count();
            if (PointCount == 0)
                return ret;

            // Window spacing Mx · π, rounded to 12 significant digits.
            var Mxh = CommonMath.RoundToSignificantDigits(ANominals.Mx * Math.PI, 12);

            // Sign that orders windows along z.
            var Direction = -ANominals.HelixDirection.AsDouble() * ABaseNominals.AngularDirection;

            // Offset-only fit seeded with the base offset.
            var FitParams = new TRotorFitResult(ABaseFit.Offset, 0.0);
            FitParams.Status = RotorEvaluationMask.Offset;

            // Adjacency alignment with offset only
            var evrf = Rotorflaeche2013(ABaseNominals, ANominals, ABaseFit.Status | RotorEvaluationMask.FilterNearNeighbours,
                AResults, FitParams, ANominalDirection, ARadiusInterval, TInterval.NaN);
            // If the seeded fit fails, a NaN Offset forces Rotorflaeche2013 to derive a start via
            // FeedInParameter; the result is folded back towards ABaseFit.Offset with period Mxh
            // and refitted.
            if (evrf != null)
            {               
                FitParams.Offset = double.NaN;
                evrf = Rotorflaeche2013(ABaseNominals, ANominals, ABaseFit.Status, AResults, FitParams,
                    ANominalDirection, ARadiusInterval, TInterval.NaN);
                if (evrf != null)
                    return ret;

                // align tooth FitParams.Offset to result of general fit
                FitParams.Offset = ABaseFit.Offset + CommonMath.Normalize2FirstValue(FitParams.Offset - ABaseFit.Offset, Mxh, -0.50 * Mxh);

                evrf = Rotorflaeche2013(ABaseNominals, ANominals, ABaseFit.Status | RotorEvaluationMask.FilterNearNeighbours, AResults,
                    FitParams, ANominalDirection, ARadiusInterval, TInterval.NaN);
                if (evrf != null)
                    return ret;
            }

            // Selection of the points on a flank
            var spueren =
                AResults.Where(item => item.FlankDirection == ANominalDirection).ToArray();
            // No points on the chosen flank.
            if (spueren.Count() == 0)
                return ret;

            // Angles are normalized around the first point; their mean is the reference plane
            // angle.
            var startAngle = spueren.First().NominalXYZ.PolarAngle;
            var ssueren = spueren.Select(item => CommonMath.NormalizeAngle(item.NominalXYZ.PolarAngle, startAngle)).ToArray();
            APlaneAngle = ssueren.Sum() / ssueren.Count();

            // Heights are moved along the helix to the reference plane angle, e.g. h 1, angle
            // difference 0.1, Mx 2 and Zz 4 subtract 0.4, and stored in CurveLengthPos for
            // binning.
            var epspositions = spueren.Select(item => item.NominalXYZ[2]).ToArray();
            for (var i = 0; i < epspositions.Count(); i++)
            {
                //Estimated position of the corrected position of the Euler angles
                epspositions[i] -= ANominals.HelixDirection.AsDouble() * (ssueren[i] - APlaneAngle) * 0.5 * ANominals.Mx *
                    ABaseNominals.Zz;
                spueren[i].CurveLengthPos = epspositions[i];
            }

            // Intervallgrenze
            var Range = epspositions.GetMinMaxInterval();

            // Radius for the reference nominal point, with the usual mid-range fallback.
            var d = ABaseNominals.Dm * 0.5;
            if (d > ANominals.Shape.RMax || d < ANominals.Shape.RMin)
                d = 0.5 * (ANominals.Shape.RMax + ANominals.Shape.RMin);

            // Parameter on the chosen flank at that radius.
            var param = ANominals.Shape.FindParameterAtRadius(d, ANominalDirection);

            TRotorPointResult point;
            // Transverse reference point moved in height until its polar angle matches the plane
            // angle, then re-evaluated.
            if (ANominals.Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
            {
                point = TransverseSurfacepoint(ABaseNominals, ANominals, param, 0.0, 0, FitParams);
                point.V += ANominals.HelixDirection.AsDouble() * ANominals.Mx * 0.5 * ABaseNominals.Zz *
                           (APlaneAngle - Math.Atan2(point.NominalXYZ[1], point.NominalXYZ[0]));
                CalculateSurfacepoint(ABaseNominals, ANominals, ref point, FitParams);
            }
            else
            {
                // Axial reference point evaluated directly at the plane angle.
                point = AxialSurfacepoint(ABaseNominals, ANominals, param, ANominals.HelixDirection.AsDouble() *
                                              APlaneAngle, 0, FitParams);
            }

            // The reference height steps by Mxh until it lies at or below the lowest data (or
            // above the highest for negative Direction).
            if (Direction > 0)
            {
                while (Range.Start < point.NominalXYZ[2] - 0.25 * Mxh)
                    point.NominalXYZ -= new TVector3D(0.0, 0.0, Mxh);

                Range.Start = point.NominalXYZ[2];
            }
            else
            {
                while (Range.End > point.NominalXYZ[2] + 0.25 * Mxh)
                    point.NominalXYZ += new TVector3D(0.0, 0.0, Mxh);
            }

            // Window count, e.g. range 25 and Mxh 10 give ceil(2.25) + 1 = 4.
            var SpurCount = (int) Math.Ceiling((Range.Length - 0.25 * Mxh) / Mxh) + 1;
            ret = new TRotorPitchResult[SpurCount];

            // AZ00 starts at the first window and moves on past leading empty ones.
            AZ00 = point.NominalXYZ[2];
            var center = AZ00;

            // gapsum counts leading empty windows; non is the index of the last filled one.
            var gapsum = 0;
            var non = 0;
            for (var i = 0; i < SpurCount; i++)
            {
                // Half-width of 0.25 · Mxh around each window center.
                var interval = new TInterval(center - 0.25 * Mxh, center + 0.25 * Mxh);
                var result = spueren.Where(item => item.CurveLengthPos.IsInInterval(interval)).ToArray();
                // FitParams is reused, so each window starts from the previous window's result.
                if (result.Count() > 0)
                {
                    //An dem Messbereich ausgerichteter Fit
                    evrf = Rotorflaeche2013(ABaseNominals, ANominals, ABaseFit.Status | RotorEvaluationMask.FilterNearNeighbours, result,
                        FitParams, ANominalDirection, ARadiusInterval, new TInterval());
                }

                // Empty or failed windows are reported as NaN.
                if (result.Count() == 0 || evrf != null)
                {
                    ret[i].Offset = double.NaN;
                    ret[i].Height = double.NaN;
                }
                else
                {
                    // Offset and description of the window fit.
                    ret[i].Offset = FitParams.Offset;

                    ret[i].Height = center;
                    ret[i].Pointscount = result.Count();
                    ret[i].Thread = result.First().ToothIndex;
                    ret[i].SplineParameter = result.First().T;
                    ret[i].PolarAngle = APlaneAngle;

                    // normalize phi Offset value to Mz/a0 is phi=Offset and Zz=1 => Abweichung=Mz/2 
                    if (ANominals.Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
                            ret[i].TotalPitchDeviation =
                                CommonMath.Normalize2FirstValue(FitParams.Offset - ABaseFit.Offset,
                                    2 * Math.PI / ABaseNominals.Zz) *
                                Direction * ANominals.Mx * 0.5;
                        else
                            ret[i].TotalPitchDeviation =
                                CommonMath.Normalize2FirstValue(FitParams.Offset - ABaseFit.Offset,
                                    Mxh) *
                                Direction;
                    // Last filled window so far.
                    non = i;
                }

                // No points in range, select next section
                if (center == AZ00 && result.Count() == 0)
                {
                    // Only leading empty windows move AZ00, because center equals AZ00 only until
                    // the first filled one.
                    AZ00 += Direction * Mxh;
                    gapsum++;
                }

                // Next window center.
                center += Direction * Mxh;
            }

            // Kept range runs from the first to the last filled window, e.g. empty, empty, filled,
            // filled, empty give gapsum 2 and non 3, so two entries from index 2.
            var noa = non - gapsum + 1;
            // Without filled windows a single entry from index 0 is returned.
            if (noa < 1)
            {
                noa = 1;
                gapsum = 0;
            }

            var retcopy = new TRotorPitchResult[noa];
            // Copies the kept range.
            Array.ConstrainedCopy(ret, gapsum, retcopy, 0, noa);

            return retcopy;
        }


        /// <summary>
        ///     Adjacency calculation of a transverse rotorshape
        /// </summary>
        public static TRotorPitchResult[] StirnTeilungsBerechnung(TOffsetNominals ABaseNominals,
            IShapeNominals ANominals,
            TRotorPointResult[] AResults, TInterval ARadiusInterval, TInterval AHeightInterval,
            TRotorFlankDirection ANominalDirection,
            TRotorFitResult ABaseFit, out double AZ00)
        {
            // StirnTeilungsBerechnung fits Offset separately per tooth index and returns pitch
            // deviations relative to the first tooth with data.
            AZ00 = double.NaN;
            TRotorPitchResult[] ret = Array.Empty<TRotorPitchResult>();

            // A flank direction is required.
            if (ANominalDirection == TRotorFlankDirection.Default)
                return ret;

            if (AResults.Count() == 0)
                return ret;

            // Offset-only fit seeded with the base offset.
            var FitParams = new TRotorFitResult(ABaseFit.Offset, 0.0);
            FitParams.Status = RotorEvaluationMask.Offset;

            // Adjacency alignment with offset only
            var evrf = Rotorflaeche2013(ABaseNominals, ANominals, ABaseFit.Status | RotorEvaluationMask.FilterNearNeighbours,
                AResults, FitParams, ANominalDirection, ARadiusInterval, TInterval.NaN);
            // Fallback as in the axial variant, folding the new offset with period Pitch or
            // Axialpitch depending on the plane.
            if (evrf != null)
            {
                FitParams.Offset = double.NaN;
                evrf = Rotorflaeche2013(ABaseNominals, ANominals, ABaseFit.Status, AResults, FitParams, ANominalDirection,
                    ARadiusInterval, TInterval.NaN);
                if (evrf != null)
                    return ret;
                if (ANominals.Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
                    FitParams.Offset = ABaseFit.Offset + CommonMath.Normalize2FirstValue(FitParams.Offset -
                                                                                         ABaseFit.Offset, ABaseNominals.Pitch);
                else
                    FitParams.Offset = ABaseFit.Offset + CommonMath.Normalize2FirstValue(FitParams.Offset -
                                                                                         ABaseFit.Offset, ANominals.Axialpitch);
                evrf = Rotorflaeche2013(ABaseNominals, ANominals, ABaseFit.Status | RotorEvaluationMask.FilterNearNeighbours, AResults,
                    FitParams, ANominalDirection, ARadiusInterval, TInterval.NaN);
                if (evrf != null)
                    return ret;
            }

            // All points on a flank
            var spueren = AResults.Where(item => item.FlankDirection == ANominalDirection &&
                                                 (AHeightInterval.IsNaN ||
                                                  item.NominalXYZ[2].IsInInterval(AHeightInterval)));

            // No points on the flank within the height range.
            if (spueren.Count() == 0)
                return ret;


            // Calculate centerline in the direction of the main axis
            var c = spueren.Select(item => item.NominalXYZ[2]).ToArray();
            // AZ00 is the mean nominal height of the selected points.
            AZ00 = c.Sum() / c.Count();

            // One slot per tooth, Zz rounded up.
            var numb = (int) Math.Ceiling(ABaseNominals.Zz);
            ret = new TRotorPitchResult[numb];
            // Deviation of the first filled tooth becomes the zero reference.
            var offset = double.NaN;

            for (var it = 0; it < numb; it++)
            {
                // Points of one tooth index.
                var result = spueren.Where(item => item.ToothIndex == it).ToArray();
                if (result.Count() > 0)
                {
                    // FitParams carries over between teeth as the start of each fit.
                    evrf = Rotorflaeche2013(ABaseNominals, ANominals, ABaseFit.Status | RotorEvaluationMask.FilterNearNeighbours,
                        result, FitParams, ANominalDirection, ARadiusInterval, AHeightInterval);
                }

                // Empty or failed teeth give NaN entries.
                if (result.Count() == 0 || evrf != null)
                {
                    ret[it].Offset = double.NaN;
                    ret[it].Height = double.NaN;
                }
                else
                {
                    // Offset and description of the tooth fit.
                    ret[it].Offset = FitParams.Offset;
                    ret[it].Height = result.First().NominalXYZ[2];
                    ret[it].FirstPoint = result.First();
                    ret[it].Pointscount = result.Count();
                    ret[it].Thread = it;
                    ret[it].SplineParameter = result.First().T;
                    ret[it].PolarAngle = result.First().NominalXYZ.PolarAngle;

                    // Transverse deviation is the offset difference normalized with Pitch; axial
                    // deviation converts the height difference to angle through h / Lead · 2π
                    // before normalizing.
                    if (ANominals.Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
                        // normalize phi Offset value to Mz/a0 is phi=Offset and Zz=1 => Abweichung=Mz/2 
                        ret[it].TotalPitchDeviation =
                            CommonMath.Normalize2FirstValue(FitParams.Offset - ABaseFit.Offset,
                                ABaseNominals.Pitch);
                    else
                        ret[it].TotalPitchDeviation =
                            CommonMath.Normalize2FirstValue(
                                (ABaseFit.Offset - FitParams.Offset) *
                                ANominals.HelixDirection.AsDouble() / ANominals.Lead * 2 * Math.PI,
                                ABaseNominals.Pitch);
                    // The first filled tooth sets the reference, so its deviation becomes 0.
                    if (CommonMath.IsNaN(offset))
                        offset = ret[it].TotalPitchDeviation;
                    ret[it].TotalPitchDeviation -= offset;
                }
            }

            // Array has one entry per tooth slot, NaN where no fit was possible.
            return ret;
        }
    }
}
