/*
 * Fits the nominal spherical-involute flank to measured points by iterated least squares and uses
 * the fitted flanks for grid indexing, tooth thickness angle and ball position.
 * KugelEvolventenFlaeche2015 first sets PhiFit so the flank passes through a start point. Each
 * pass then runs Footpoint on every point and forms each enabled parameter's effect on the point's
 * position dotted with its surface normal. It solves the normal equations with LUSolver, applies
 * damped updates to the TBevelFlankFitResult and stops when the step falls to 1e-7. JacobiCircle,
 * JacobiEcc and JacobiShift supply the effects of ToolCircle, ToolEcc and ConeShift.
 * SphereDistance moves a ball centre at a fixed Z until Footpoint reports zero gap on both flanks.
 */
using System;
using System.Linq;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Numerics;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
    public static partial class BevelMath
    {

        #region JacobiHelper

        /// <summary>
        /// Effect of a change in ToolCircle on the flank point, used for the LeadCircle parameter
        /// of the fit. Negative Alpha is clamped to the base cone, and straight teeth give a zero
        /// vector.
        /// </summary>
        private static TVector3D JacobiCircle(TBevelFlankNominals ANominals, double AAlpha, double ALength, TBevelFlankFitResult AFitResult)
        {

            TVector3D Result = TVector3D.NaN;

            // The flank-direction factor is negated here, the opposite sign of the one used in
            // BevelMath.
            double LMuex0 = -ANominals.Direction.AsDouble();
            double LSIBeta0 = Math.Sin(AFitResult.DeltaB);

            double LPhiBase = AFitResult.PhiFit + AFitResult.PhiBaseDiff + CalculateMue(AFitResult, ANominals.BaseNominals.HelixDirection, ALength);

            // The form is taken from NominalFlankParameter, not from BaseNominals; flank forms not
            // in the switch return NaN.
            TBevelFlankForm Case = ANominals.NominalFlankParameter.FlankForm;

            switch (Case)
            {
                case TBevelFlankForm.bevArc:
                    {
                        double LBAlpha = AAlpha;
                        if (AAlpha < 0.0)
                            LBAlpha = 0.0;

                        double l0 = AFitResult.ToolEcc;
                        double rSprof = AFitResult.ToolCircle;
                        double LHxDir = ANominals.BaseNominals.HelixDirection.AsDouble();
                        // For the arc form, l0·R·sqrt(1 - c²) with c = (l0² - r² + R²)/(2·l0·R) is
                        // the denominator of d/dToolCircle of the arc lead angle. C8 is that
                        // derivative at R minus the same at LRef, signed and divided by sin δb:
                        // the change of CalculateMue without the ConeCorrection factor.
                        double C8 = LHxDir * rSprof / LSIBeta0 / (l0 * ALength * Math.Sqrt(1 - CommonMath.Sqr(CommonMath.Sqr(l0) - CommonMath.Sqr(rSprof) +
                            CommonMath.Sqr(ALength)) / (4.0 * CommonMath.Sqr(l0) * CommonMath.Sqr(ALength))))
                            - LHxDir * rSprof / LSIBeta0 / (l0 * AFitResult.LRef * Math.Sqrt(1 - CommonMath.Sqr(CommonMath.Sqr(l0) - CommonMath.Sqr(rSprof) + CommonMath.Sqr(AFitResult.LRef)) / (4.0 * CommonMath.Sqr(l0) * CommonMath.Sqr(AFitResult.LRef))));
                        // A rotation about Z moves the point along its tangential direction. R·C8
                        // times the perpendicular involute direction, rotated into place, gives
                        // the displacement.
                        Result[0] = -(LMuex0 * ALength * C8 * (Math.Cos(LBAlpha * LSIBeta0) * LSIBeta0 * Math.Sin(LBAlpha) - Math.Cos(LBAlpha) * Math.Sin(LBAlpha * LSIBeta0)));
                        Result[1] = ALength * C8 * (Math.Cos(LBAlpha * LSIBeta0) * LSIBeta0 * Math.Cos(LBAlpha) + Math.Sin(LBAlpha) * Math.Sin(LBAlpha * LSIBeta0));
                        Result[2] = 0.0;
                        Result = TMatrix3x3.RotMatZ(-LPhiBase) * Result;
                        break;
                    }
                case TBevelFlankForm.bevHelixContinous:
                    {
                        double LBAlpha = AAlpha;
                        if (AAlpha < 0.0)
                            LBAlpha = 0.0;
                        double rSprof = AFitResult.ToolCircle;
                        double lx = LBAlpha * LSIBeta0;
                        double G1 = Math.Cos(lx) * Math.Sin(LBAlpha) * LSIBeta0 - Math.Cos(LBAlpha) * Math.Sin(lx);
                        double G2 = Math.Cos(LBAlpha) * Math.Cos(lx) * LSIBeta0 + Math.Sin(LBAlpha) * Math.Sin(lx);
                        // For the helix, d/dToolCircle of asin(r/R) times R is 1/sqrt(1 - r²/R²).
                        // C8 is that value, signed and divided by sin δb, so no extra R factor
                        // appears below.
                        double C8 = ANominals.HelixDirection.AsDouble() / Math.Sqrt(1.0 - CommonMath.Sqr(rSprof) / CommonMath.Sqr(ALength)) / LSIBeta0;

                        // The rotation by LPhiBase is written out component by component here
                        // instead of using RotMatZ.
                        Result[0] = -C8 * (LMuex0 * G1 * Math.Cos(LPhiBase) + G2 * Math.Sin(LPhiBase));
                        Result[1] = C8 * (G2 * Math.Cos(LPhiBase) - LMuex0 * G1 * Math.Sin(LPhiBase));
                        Result[2] = 0.0;
                        break;
                    }
                case TBevelFlankForm.bevStraight:
                    // Straight teeth have no lead rotation, so ToolCircle has no effect.
                    return new TVector3D(0.0, 0.0, 0.0);
            } // End Case

            return Result;
        }

        /// <summary>
        /// Effect of a change in ToolEcc, used for the ArcParameter fit; only the arc form depends
        /// on it.
        /// </summary>
        private static TVector3D JacobiEcc(TBevelFlankNominals ANominals, double AAlpha, double ALength, TBevelFlankFitResult AFitResult)
        {
            TVector3D Result = TVector3D.NaN;

            double LMuex0 = -ANominals.Direction.AsDouble();
            double LSIBeta0 = Math.Sin(AFitResult.DeltaB);

            double LPhiBase = AFitResult.PhiFit + AFitResult.PhiBaseDiff + CalculateMue(AFitResult, ANominals.BaseNominals.HelixDirection, ALength);

            if (ANominals.BaseNominals.FlankForm == TBevelFlankForm.bevArc)
            {
                double LBAlpha = AAlpha;
                if (AAlpha < 0.0)
                    LBAlpha = 0.0;

                double l0 = AFitResult.ToolEcc;
                double rSprof = AFitResult.ToolCircle;

                double LHxDir = ANominals.HelixDirection.AsDouble();
                // d/dToolEcc of acos((l0² + R² - r²)/(2·R·l0)) is -(l0² + r² - R²)/(2·R·l0²·sqrt(1
                // - c²)). C8 is that value at R minus the same at LRef, signed and divided by sin
                // δb.
                double C8 = LHxDir * (-(CommonMath.Sqr(l0) + CommonMath.Sqr(rSprof) - CommonMath.Sqr(ALength)) / LSIBeta0 / (2.0 * CommonMath.Sqr(l0) * ALength * Math.Sqrt(1.0 - CommonMath.Sqr(CommonMath.Sqr(l0) - CommonMath.Sqr(rSprof) + CommonMath.Sqr(ALength)) / (4.0 * CommonMath.Sqr(l0) * CommonMath.Sqr(ALength))))
                          + (CommonMath.Sqr(l0) + CommonMath.Sqr(rSprof) - CommonMath.Sqr(AFitResult.LRef)) / LSIBeta0 / (2.0 * CommonMath.Sqr(l0) * AFitResult.LRef * Math.Sqrt(1.0 - CommonMath.Sqr(CommonMath.Sqr(l0) - CommonMath.Sqr(rSprof) + CommonMath.Sqr(AFitResult.LRef)) / (4.0 * CommonMath.Sqr(l0) * CommonMath.Sqr(AFitResult.LRef)))));

                // Same tangential construction as in JacobiCircle, scaled by R·C8 and rotated to
                // LPhiBase.
                Result[0] = -(LMuex0 * ALength * C8 * (Math.Cos(LBAlpha * LSIBeta0) * LSIBeta0 * Math.Sin(LBAlpha) - Math.Cos(LBAlpha) * Math.Sin(LBAlpha * LSIBeta0)));
                Result[1] = ALength * C8 * (Math.Cos(LBAlpha * LSIBeta0) * LSIBeta0 * Math.Cos(LBAlpha) + Math.Sin(LBAlpha) * Math.Sin(LBAlpha * LSIBeta0));
                Result[2] = 0.0;

                Result = TMatrix3x3.RotMatZ(-LPhiBase) * Result;
            }
            else
            {
                // Staendig -> keine sinnvolle Ableitung
                return TVector3D.Zero;
            }

            return Result;
        }

        /// <summary>
        /// Effect of the ConeShift parameter on the flank point; the fit uses it with a negative
        /// sign.
        /// </summary>
        private static TVector3D JacobiShift(TBevelFlankNominals ANominals, double AAlpha, double ALength, TBevelFlankFitResult AFitResult)
        {
            TVector3D Result = TVector3D.NaN;

            double LMuex0 = -ANominals.Direction.AsDouble();
            double LSIBeta0 = Math.Sin(AFitResult.DeltaB);
            double LCOBeta0 = Math.Cos(AFitResult.DeltaB);

            double LPhiBase = AFitResult.PhiFit + AFitResult.PhiBaseDiff + CalculateMue(AFitResult, ANominals.BaseNominals.HelixDirection, ALength);

            double LBAlpha = AAlpha;
            if (AAlpha < 0.0)
                LBAlpha = 0.0;

            // LR1 is 1/|cos δb · cos(Alpha·sin δb)|, so LAcosB equals |cos(Alpha·sin δb)| for
            // positive cos δb.
            double LR1 = Math.Sqrt(CommonMath.Sqr(1.0 / LCOBeta0) * Math.Pow(Math.Cos(LBAlpha * LSIBeta0), -2.0));
            double LH1 = Math.Abs(Math.Sin(LBAlpha * LSIBeta0));
            double LAcosB = 1.0 / LCOBeta0 / LR1;

            // For 0 ≤ Alpha·sin δb ≤ π, Acos(LAcosB)/LSIBeta0 gives back Alpha, so these terms
            // rebuild the involute angles from the clamped Alpha.
            Result[0] = Math.Cos(Math.Acos(LAcosB) / LSIBeta0) * LCOBeta0 / LSIBeta0 * CommonMath.Sqr(Math.Sin(LBAlpha * LSIBeta0))
                        - Math.Sin(Math.Acos(LAcosB) / LSIBeta0) * Math.Sqrt(Math.Pow(Math.Sin(LBAlpha * LSIBeta0), 2.0)) / Math.Sqrt(Math.Pow(LCOBeta0, -2.0) * Math.Pow(Math.Cos(LBAlpha * LSIBeta0), -2.0));

            Result[1] = LMuex0 * (LCOBeta0 / LSIBeta0 * Math.Sin(Math.Acos(LAcosB) / LSIBeta0)
                                  * Math.Pow(Math.Sin(LBAlpha * LSIBeta0), 2.0) + Math.Cos(Math.Acos(LAcosB) / LSIBeta0)
                                  * Math.Sqrt(Math.Pow(Math.Sin(LBAlpha * LSIBeta0), 2.0)) / LR1);
            Result[2] = 0.0;
            // Z stays zero, and the planar vector is rotated to the point's polar position like
            // the other derivatives.
            Result = TMatrix3x3.RotMatZ(-LPhiBase) * Result;

            return Result;
        }

        #endregion JacobiHelper

        #region Surface fitting and point corrections

        /// <summary>
        /// Kugel/Evolvente Oberflaeche fittet in den Messdaten.
        /// </summary>
        /// <param name="ANominals"></param>
        /// <param name="AEvalMode"></param>
        /// <param name="AResults"></param>
        /// <param name="AFitResult"></param>
        /// <param name="AReferencePoint"></param>
        public static TErrorInfo KugelEvolventenFlaeche2015(TBevelFlankNominals ANominals, ref BevelEvaluationMask AEvalMode,
                                                             TBevelPointResult[] AResults, TBevelFlankFitResult AFitResult,

                                                             TBevelPointResult AReferencePoint = null)
        {
            // Despite their names, LAlphaRange collects the point distances from the origin and
            // LBetaRange collects the cone angles measured from -Z.
            TInterval LAlphaRange = TInterval.NaN;
            TInterval LBetaRange = TInterval.NaN;

            // Points above z = 0 are excluded from the fit
            foreach (TBevelPointResult LPoint in AResults)
            {
                // Points above z = 0 are marked Outside for this fit; all others get Outside
                // cleared and add to both ranges.
                if (LPoint.XYZ.Z > 0)
                    LPoint.ResetStatus(StatusMask.Outside);
                else
                {
                    LAlphaRange.Expand(LPoint.XYZ.Norm);
                    LBetaRange.Expand(Math.Atan(-LPoint.XYZ.Radius / LPoint.XYZ.Z));
                    LPoint.ClearFlags(StatusMask.Outside);
                }
            }

            // Stops before any fitting when every point is marked Outside.
            if (AResults.Count(p => !p.Status.TestOneFlag(StatusMask.Outside)) == 0)
            {
                return new TErrorInfo("No points for flank optimisation",
                                       "{4A5AC72B-E06B-447B-829D-9F2130E5A26F}",
                                       WorkpieceResult.NotEnoughPoints);

            }

            // A fresh start estimate is built unless a previous fit left a nonzero status and a
            // valid PhiFit and this call is flagged SecondEvaluation.
            if (AFitResult.Status == 0 ||
                CommonMath.IsNaN(AFitResult.PhiFit) ||
                (AEvalMode & BevelEvaluationMask.SecondEvaluation) == 0)
            {
                AFitResult.PhiFit = 0.0;
                AFitResult.Status = BevelEvaluationMask.False;

                TBevelPointResult LCenter = new TBevelPointResult();
                // Target position from the mean distance and the Alpha of the mean cone angle.
                double LEstR = LAlphaRange.Mean;
                double LMinDist = Double.NaN;
                double LEstAlpha = AlphaAtCone(LBetaRange.Mean, AFitResult.DeltaB);

                // Start point: the point in the active flank area closest to the mean position
                foreach (TBevelPointResult LPoint in AResults)
                {
                    // Cone angles are taken after removing the current ConeShift from Z.
                    TVector3D LXYZ = new TVector3D(LPoint.XYZ.X,
                                                   LPoint.XYZ.Y,
                                                   LPoint.XYZ.Z - AFitResult.ConeShift);

                    double LConeAngle = LXYZ.ConicalAngle;
                    double LPointR = LXYZ.Norm;
                    double LPointAlpha = AlphaAtCone(LConeAngle, AFitResult.DeltaB);
                    // Approximate distance on the cone: radial difference plus arc length
                    // R·ΔAlpha.
                    double LPointDist = Math.Abs(LPointR - LEstR) + Math.Abs(LPointR * (LPointAlpha - LEstAlpha));

                    // Only points above the base cone (Alpha > 0) can be the start point.
                    if (LPointAlpha > 0.0) // Punkt im Wirkbereich ?
                        if (LPointDist < LMinDist || CommonMath.IsNaN(LMinDist))
                        {
                            LCenter = LPoint;
                            LMinDist = LPointDist;
                        }
                }

                // Fails when no point was chosen: LCenter is then still the freshly created object
                // and its XYZ is checked for NaN.
                if (LCenter.XYZ.IsNaN)
                    return new TErrorInfo("points not valid",
                                           "{F7CDE8A2-DD80-42A9-8114-F44C94A6A046}",
                                           WorkpieceResult.NotEnoughPoints);


                // A zero normal means the first pass uses the probe centre without a radius
                // correction.
                LCenter.NominalUVW = new TVector3D(0.0, 0.0, 0.0);
                const int LItMax = 20;
                int LIt = 0;

                // Rotate the nominal flank iteratively onto the start point
                do
                {
                    // Each pass steps back from the probe centre along the latest normal, then
                    // derives Alpha, R and PhiFit from that contact estimate.
                    TVector3D LDiff = LCenter.XYZ - LCenter.TasterRadius*LCenter.NominalUVW;
                    double LConeAngle = LDiff.ConicalAngle;
                    LCenter.Alpha = AlphaAtCone(LConeAngle, AFitResult.DeltaB);
                    LCenter.R = LDiff.Norm;
                    LCenter.FlankDirection = ANominals.Direction;
                    // PhiFit is chosen so the nominal flank reaches this polar angle. The
                    // base-cone phase, the involute roll beyond the point angle (signed by flank
                    // direction) and the lead rotation at R are taken out of the measured angle.
                    AFitResult.PhiFit = LDiff.PolarAngle - AFitResult.PhiBaseDiff +
                               (ANominals.Direction.AsDouble() * (LCenter.Alpha - SphericalInvolutePointAngle(LConeAngle, AFitResult.DeltaB)) -
                               CalculateMue(AFitResult, ANominals.BaseNominals.HelixDirection, LCenter.R));

                    // Updates NominalXYZ and NominalUVW, so the next pass applies the probe radius
                    // along the improved normal.
                    CalculateSurfacepoint(ANominals.BaseNominals, ref LCenter, AFitResult);

                    LMinDist = (LCenter.XYZ - (LCenter.NominalXYZ + LCenter.TasterRadius * LCenter.NominalUVW)).Norm;

                    // The negated comparison also stops when the distance is NaN.
                    if (!(LMinDist > 1.0E-7))
                        break;

                } while (LIt++ < LItMax);
            }

            // Reference-point mode fits only the Offset and falls back to the nominal reference
            // mesh point when none is given.
            if ((AEvalMode & BevelEvaluationMask.ReferencePoint) != 0)
            {
                AEvalMode = (BevelEvaluationMask.Offset | BevelEvaluationMask.ReferencePoint);
                if (AReferencePoint == null)
                    AReferencePoint = ANominals.ReferenceMeshpoint;
            }

            // Too little radial spread to determine ToolEcc. Example: distances 49 to 51 give a
            // span of 2, below 0.05 × 50 = 2.5, so ArcParameter is dropped.
            if (LAlphaRange.Span < 0.05 * LAlphaRange.Mean)
                AEvalMode = AEvalMode & ~ BevelEvaluationMask.ArcParameter;

            // Too little cone-angle spread, compared with Delta0 / Zz, to determine the base cone,
            // so BaseCone is dropped.
            if (LBetaRange.Span < 0.2 * ANominals.BaseNominals.Delta0 / ANominals.BaseNominals.Zz)
                AEvalMode = AEvalMode & ~ BevelEvaluationMask.BaseCone;

            // The continuous helix does not use ToolEcc. Straight teeth have no tool circle, so
            // ToolCircle is set to 0 and ArcParameter is dropped as well.
            if (ANominals.BaseNominals.HelixDirection != THelixDirection.Straight)
            {
                if (ANominals.BaseNominals.FlankForm == TBevelFlankForm.bevHelixContinous)
                    AEvalMode = AEvalMode & ~ BevelEvaluationMask.ArcParameter;
            }
            else
            {
                // Gerade Zaehne
                AFitResult.ToolCircle = 0.0;
                AEvalMode = AEvalMode & ~ BevelEvaluationMask.ArcParameter;
            }

            int[] LIndex = new int[AResults.Count()];

            double LSigma;

            // The status stays False until the loop ends, so a failed fit does not count as a
            // previous fit for SecondEvaluation.
            AFitResult.Status = BevelEvaluationMask.False;

            // Determination of parameters
            int LParameterCount = 0;

            // Sets the unknown order: Offset, ConeCorrection, BaseCone, LeadCircle, ArcParameter,
            // ZOffset. The coefficient build and the update step must use the same order.
            if ((AEvalMode & BevelEvaluationMask.Offset) != 0) LParameterCount += 1;
            if ((AEvalMode & BevelEvaluationMask.ConeCorrection) != 0) LParameterCount += 1;
            if ((AEvalMode & BevelEvaluationMask.BaseCone) != 0) LParameterCount += 1;
            if ((AEvalMode & BevelEvaluationMask.LeadCircle) != 0) LParameterCount += 1;
            if ((AEvalMode & BevelEvaluationMask.ArcParameter) != 0) LParameterCount += 1;
            if ((AEvalMode & BevelEvaluationMask.ZOffset) != 0) LParameterCount += 1;
            // The Center bit is removed, so it is neither fitted nor kept in the final status.
            if ((AEvalMode & BevelEvaluationMask.Center) != 0) AEvalMode = AEvalMode & ~BevelEvaluationMask.Center;

            int LItCount = 0;
            int LValidPointCount = 0;

            double LAbsCorrection = 0.0;

            // The previous step, used to detect oscillation of the first parameter. It starts as
            // zeros, so the first pass is never damped.
            double[] LCorrectionChain = new double[LParameterCount];

            double LCorrectionFactor = 1.0;
            // Stays -1 until the first pass has found the point nearest to the reference.
            int LReferenceCnt = -1;
            int LReferencePointIdx = -1;
            do
            {
                LSigma = 0.0;

                LValidPointCount = 0;
                double[] LCramer = new double[LParameterCount];
                double[,] LGram = new double[LParameterCount,LParameterCount];
                double LMinAbstand = Double.PositiveInfinity;
                int LPointCount = AResults.Count();
                // Mue0 is refreshed from the current tool values at LRef each pass, which keeps
                // CalculateMue zero at the reference length.
                AFitResult.Mue0 = CalculateMueGenerating(AFitResult, AFitResult.LRef);

                double[] LResult;

                for (int LIdx2 = 0; LIdx2 < LPointCount; LIdx2++)
                {
                    // The return value is not checked; failed points are recognized by their
                    // Outside or Invalid flags.
                    Footpoint(ANominals, ref AResults[LIdx2], AFitResult);

                    if ((AEvalMode & BevelEvaluationMask.ReferencePoint) != 0)
                    {
                        // Tracks the point closest to the reference point in (R, Alpha) distance;
                        // it is used on the next pass.
                        double LAbst = BevelPointDistance(AResults[LIdx2], AReferencePoint);
                        if (LAbst < LMinAbstand)
                        {
                            LMinAbstand = LAbst;
                            LReferencePointIdx = LIdx2;
                        }
                    }

                    // Only consider valid points
                    if (LIndex[LIdx2] <= 10 && !AResults[LIdx2].Status.TestOneFlag(StatusMask.Outside | StatusMask.Invalid))
                    {
                        // In reference mode the first pass uses all valid points, and later passes
                        // use only the nearest point found in the previous pass.
                        if (LItCount <= 0 || !((AEvalMode & BevelEvaluationMask.ReferencePoint) != 0) || LReferenceCnt < 0 || LIdx2 == LReferenceCnt)
                        {

                            // Sum of squared normal deviations; it becomes the RMS after the point
                            // loop.
                            LSigma += Zenlelio.DortaRa.InvoluteNX.Common.CommonMath.Sqr(AResults[LIdx2].FN);
                            LValidPointCount += 1;

                            //  Gramsche Matrix und Cramerscher Vektor

                            if (LParameterCount > 0)
                            {
                                // Drehrichtung um die Achse
                                TVector3D LPlane = new TVector3D (-AResults[LIdx2].NominalXYZ[1], AResults[LIdx2].NominalXYZ[0], 0.0);

                                double[] LKoeff = new double[LParameterCount];

                                int LParameterIndex = 0;

                                // EP-Korrektur
                                if ((AEvalMode & BevelEvaluationMask.Offset) != 0)
                                {
                                    LKoeff[LParameterIndex++] = Zenlelio.DortaRa.InvoluteNX.Common.CommonMath.Dot(AResults[LIdx2].NominalUVW, LPlane);
                                }

                                // Evolventenkorrektur
                                if ((AEvalMode & BevelEvaluationMask.ConeCorrection) != 0)
                                {
                                    // Mue is linear in ConeCorrection, so Mue / ConeCorrection
                                    // times the rotation direction is the derivative with respect
                                    // to ConeCorrection.
                                    TVector3D LUVW = new TVector3D((CalculateMue(AFitResult,ANominals.BaseNominals.HelixDirection,AResults[LIdx2].R) / AFitResult.ConeCorrection) * LPlane);
                                    LKoeff[LParameterIndex++] = CommonMath.Dot(AResults[LIdx2].NominalUVW, LUVW);
                                }

                                // Grundspiralenkorrektur
                                if ((AEvalMode & BevelEvaluationMask.BaseCone) != 0)
                                {
                                    TVector3D JLink3 = TVector3D.Zero;
                                    double pValueR = AResults[LIdx2].R;
                                    double pValueA = AResults[LIdx2].Alpha;
                                    // The base-cone sensitivity is only formed above the base
                                    // cone. Points with Alpha ≤ 0 contribute a zero coefficient.
                                    if (pValueA > 0.0)
                                    {
                                        JLink3[0] = pValueR * Math.Cos(AFitResult.DeltaB) * (Math.Cos(pValueA * Math.Sin(AFitResult.DeltaB)) * (Math.Cos(pValueA) + pValueA * Math.Sin(pValueA)) - pValueA * Math.Cos(pValueA) * Math.Sin(AFitResult.DeltaB) * Math.Sin(pValueA * Math.Sin(AFitResult.DeltaB)));
                                        JLink3[1] = ANominals.Direction.AsDouble() * pValueR * Math.Cos(AFitResult.DeltaB) * (Math.Cos(pValueA * Math.Sin(AFitResult.DeltaB)) * (pValueA * Math.Cos(pValueA) - Math.Sin(pValueA)) + pValueA * Math.Sin(pValueA) * Math.Sin(AFitResult.DeltaB) * Math.Sin(pValueA * Math.Sin(AFitResult.DeltaB)));
                                        JLink3[2] = pValueR * (Math.Cos(pValueA * Math.Sin(AFitResult.DeltaB)) * Math.Sin(AFitResult.DeltaB) + pValueA * CommonMath.Sqr(Math.Cos(AFitResult.DeltaB)) * Math.Sin(pValueA * Math.Sin(AFitResult.DeltaB)));
                                        // Rotated by the same polar angle as the nominal point, so
                                        // it lines up with NominalUVW.
                                        JLink3 = TMatrix3x3.RotMatZ(-(AFitResult.PhiFit + AFitResult.PhiBaseDiff + CalculateMue(AFitResult, ANominals.BaseNominals.HelixDirection, pValueR))) * JLink3;
                                    }
                                    LKoeff[LParameterIndex++] = CommonMath.Dot(AResults[LIdx2].NominalUVW, JLink3);
                                }

                                // Ellipsenumlauf
                                if ((AEvalMode & BevelEvaluationMask.LeadCircle) != 0)
                                {
                                    TVector3D JCircle = JacobiCircle(ANominals, AResults[LIdx2].Alpha, AResults[LIdx2].R, AFitResult);
                                    LKoeff[LParameterIndex++] = CommonMath.Dot(AResults[LIdx2].NominalUVW, JCircle);
                                }

                                // Parameter der Evolvente
                                if ((AEvalMode & BevelEvaluationMask.ArcParameter) != 0)
                                {
                                    TVector3D JEcc = JacobiEcc(ANominals, AResults[LIdx2].Alpha, AResults[LIdx2].R, AFitResult);
                                    LKoeff[LParameterIndex++] = CommonMath.Dot(AResults[LIdx2].NominalUVW, JEcc);
                                }

                                // Verschiebungen
                                if ((AEvalMode & BevelEvaluationMask.ZOffset) != 0)
                                {
                                    TVector3D JShift = JacobiShift(ANominals, AResults[LIdx2].Alpha, AResults[LIdx2].R, AFitResult);
                                    // The ZOffset column uses the negated projection.
                                    LKoeff[LParameterIndex++] = -CommonMath.Dot(AResults[LIdx2].NominalUVW, JShift);
                                }

                                for (int LIdxJ = 0; LIdxJ < LParameterCount; LIdxJ++)
                                {
                                    for (int LIdxK = 0; LIdxK < LParameterCount; LIdxK++)
                                    {
                                        // Adds this point's row to JᵀJ and to Jᵀ·FN, the
                                        // Gauss–Newton normal equations.
                                        LGram[LIdxJ, LIdxK] += LKoeff[LIdxJ] * LKoeff[LIdxK];
                                    }
                                    LCramer[LIdxJ] += LKoeff[LIdxJ] * AResults[LIdx2].FN;
                                } // next j

                            } // LParameterCount > 0
                        }
                    }

                } // forall i

                // Fewer equations than unknowns would leave the system underdetermined.
                if (LValidPointCount < LParameterCount)
                    return new TErrorInfo("number of valid points too less", "{2275831B-B11D-46D8-BFE7-0CA66E12B874}", WorkpieceResult.EvaluationError);

                LReferenceCnt = LReferencePointIdx;
                // RMS of the normal deviations. Example: FN values 3 and 4 give sqrt(25/2) = 3.54.
                LSigma = Math.Sqrt(LSigma / LValidPointCount);



                // With nothing to fit, one Footpoint pass gives the deviations and sigma.
                if (LParameterCount == 0) // no LGauss Newton needed
                    break;

                if (LUSolver.Solve(LGram, LCramer, out LResult) != 0)
                    return new TErrorInfo("No Solution for linear optimisation", "{63706C0E-32FF-4C4E-9C7C-80BE582B2D72}", WorkpieceResult.EvaluationError);

                // Halve the step when the first parameter oscillates, then grow it back to 1
                if (LResult[0] * LCorrectionChain[0] < 0.0 && Math.Abs(LResult[0]) > Math.Abs(LCorrectionChain[0]) * 0.8)
                    LCorrectionFactor = 0.5;
                else if (LCorrectionFactor < 1.0)
                {
                    LCorrectionFactor *= 1.1;
                    if (LCorrectionFactor > 1.0)
                        LCorrectionFactor = 1.0;
                }

                // The convergence measure is the sum of the damped absolute steps.
                LAbsCorrection = 0.0;

                for (int LIdxJ = 0; LIdxJ < LParameterCount; LIdxJ++)
                    LAbsCorrection += LCorrectionFactor * Math.Abs(LResult[LIdxJ]);              // Parameter updaten

                int LIdx = 0;

                if ((AEvalMode & BevelEvaluationMask.Offset) != 0)
                    AFitResult.PhiFit += LCorrectionFactor * (LResult[LIdx++]);// LPhi

                if ((AEvalMode & BevelEvaluationMask.ConeCorrection) != 0)
                    AFitResult.ConeCorrection += LCorrectionFactor * (LResult[LIdx++]);// LMue

                if ((AEvalMode & BevelEvaluationMask.BaseCone) != 0)
                    AFitResult.DeltaB += LCorrectionFactor * (LResult[LIdx++]) ;// LDeltaB

                if ((AEvalMode & BevelEvaluationMask.LeadCircle) != 0)
                    AFitResult.ToolCircle += LCorrectionFactor * (LResult[LIdx++]);// LMa

                if ((AEvalMode & BevelEvaluationMask.ArcParameter) != 0)
                    AFitResult.ToolEcc += LCorrectionFactor * (LResult[LIdx++]);// LRSPRF

                if ((AEvalMode & BevelEvaluationMask.ZOffset) != 0)
                    AFitResult.ConeShift += LCorrectionFactor * (LResult[LIdx++]);// LZOffset

                // A base cone beyond the largest cone angle would put every point inside it.
                if (AFitResult.DeltaB > LBetaRange.End)
                    return new TErrorInfo("All points below base cone", "{FA6C38A3-390E-4210-A47F-EEF2DA7268AB}", WorkpieceResult.EvaluationError);

                // AlphaRef is the roll parameter at the pitch cone Delta0, or 0 when the base cone
                // lies at or outside it.
                if (ANominals.BaseNominals.Delta0 > AFitResult.DeltaB)
                    AFitResult.AlphaRef = AlphaAtCone(ANominals.BaseNominals.Delta0, AFitResult.DeltaB);
                else
                    AFitResult.AlphaRef = 0.0;

                double LPhiBaseDiff = AFitResult.PhiBaseDiff;

                // PhiBaseDiff depends on DeltaB, so it is recomputed. PhiFit absorbs the change so
                // that PhiFit + PhiBaseDiff, and with it the flank position, stay the same.
                AFitResult.PhiBaseDiff = ANominals.Direction.AsDouble() * (AFitResult.AlphaRef - SphericalInvolutePointAngle(ANominals.BaseNominals.Delta0, AFitResult.DeltaB));

                AFitResult.PhiFit += (LPhiBaseDiff - AFitResult.PhiBaseDiff);

                // Stores the undamped step for the next oscillation check.
                LCorrectionChain = LResult;

                // Gives up on the 192nd pass.
                if (LItCount++ > 190)
                    return new TErrorInfo("iteration count maximum", "{1095B3B9-F55F-4DBF-AC9B-D6C16C500CB7}", WorkpieceResult.EvaluationError);

            } while (LAbsCorrection > 1.0E-7);

            // Refreshes Mue0 for the tool values changed in the last update, so later CalculateMue
            // calls are zero at LRef.
            if ((AEvalMode & (BevelEvaluationMask.ConeCorrection | BevelEvaluationMask.ArcParameter | BevelEvaluationMask.BaseCone | BevelEvaluationMask.LeadCircle)) > 0)
                AFitResult.Mue0 = CalculateMueGenerating(AFitResult, AFitResult.LRef);

            // The point nearest to the reference is flagged Skip.
            if ((AEvalMode & BevelEvaluationMask.ReferencePoint) != 0 && LReferenceCnt >= 0)
                AResults[LReferenceCnt].ResetStatus(StatusMask.Skip);


            // A nonzero status marks the fit as done, which lets a later SecondEvaluation call
            // reuse PhiFit.
            AFitResult.Status = AEvalMode & ~BevelEvaluationMask.LastEvaluation;
            AFitResult.Sigma = LSigma;
            AFitResult.ValidPoints = LValidPointCount;

            // null means success; failures return a TErrorInfo.
            return null;
        }
        #endregion

        /// <summary>
        /// Converts the normal deviation of the points into the given deviation direction
        /// </summary>
        /// <param name="ADeviationDirection"></param>
        /// <param name="APointResults"></param>
        private static void
        Set_F_InDeviationDirection(TDeviationDirection ADeviationDirection, TBevelPointResult[] APointResults)
        {
            // Rescales the normal deviation FN into the chosen measuring direction. Deviation
            // directions other than the three cases leave F as it is.
            switch (ADeviationDirection)
            {
                case TDeviationDirection.Axial:
                    for (int i = 0; i < APointResults.Count(); i++)
                    {
                        // Axial: divides by |nz|. Example: FN 0.01 with nz = 0.5 gives 0.02.
                        APointResults[i].F = APointResults[i].FN / Math.Abs(APointResults[i].NominalUVW[2]);
                    }
                    break;

                case TDeviationDirection.Normal:
                    for (int i = 0; i < APointResults.Count(); i++)
                    {
                        APointResults[i].F = APointResults[i].FN;
                    }
                    break;

                case TDeviationDirection.Transverse:
                    for (int i = 0; i < APointResults.Count(); i++)
                    {
                        // Transverse: divides by the radial (in-plane) length of the normal.
                        APointResults[i].F = APointResults[i].FN / APointResults[i].NominalUVW.Radius;
                    }
                    break;
            }
        }

        public static TErrorInfo
        MeshIndices(TBevelFlankNominals ANominals, TBevelPointResult[] AResults)
        {
            if (ANominals.LineInterval.Length == 0 || ANominals.ColumnInterval.Length == 0)
            {
                return new TErrorInfo("no nominal meshpoints with indices", "{BD6544DF-A9B3-4546-BA85-5A1A0EA918C7}", WorkpieceResult.InvalidNominalParameter);
            }

            // Grid pitch in R and in Alpha, from the nominal ranges divided by the number of
            // intervals.
            double LSpacingPerp = ANominals.RRange.Length / (ANominals.ColumnInterval.Length - 1);
            double LSpacingPara = ANominals.AlphaRange.Length / (ANominals.LineInterval.Length - 1);

            foreach (TBevelPointResult LMeasuredPoint in AResults)
            {
                // Starts the best distance at the extent of the whole grid, so any candidate
                // inside the search window can win.
                double LMinPointDistance = ANominals.RRange.Length + ANominals.AlphaRange.Length * ANominals.RRange.Mean * Math.Sin(ANominals.BaseNominals.Delta0);
                foreach (TBevelPointResult LGridPoint in ANominals.Gridpoints)
                {
                    // Only grid points within one pitch in both Alpha and R are compared; a point
                    // with none keeps its earlier indices.
                    if (!(LGridPoint.Alpha > LMeasuredPoint.Alpha + LSpacingPara) &&
                        !(LGridPoint.Alpha < LMeasuredPoint.Alpha - LSpacingPara) &&
                        !(LGridPoint.R > LMeasuredPoint.R + LSpacingPerp) &&
                        !(LGridPoint.R < LMeasuredPoint.R - LSpacingPerp))
                    {
                        double LPointDistance = BevelPointDistance(LMeasuredPoint, LGridPoint);
                        if (LPointDistance < LMinPointDistance)
                        {
                            LMeasuredPoint.LineIndex = LGridPoint.LineIndex;
                            LMeasuredPoint.ColumnIndex = LGridPoint.ColumnIndex;
                            LMinPointDistance = LPointDistance;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Calcualte the distance from Ball Point A1 to Ball Point A2
        /// </summary>
        /// <param name="A1"></param>
        /// <param name="A2"></param>
        public static double
        BevelPointDistance(TBevelPointResult A1, TBevelPointResult A2)
        {
            // Approximate distance on the cone: ΔR and the arc (mean R)·ΔAlpha·sin(cone angle of
            // A1's nominal). Example: R 50 and 52, ΔAlpha 0.01, cone angle 0.5 give sqrt(4 +
            // 0.2445²) = 2.015.
            return Math.Sqrt(CommonMath.Sqr(A1.R - A2.R) + CommonMath.Sqr((A1.R + A2.R) / 2.0 * (A1.Alpha - A2.Alpha) * Math.Sin(A1.NominalXYZ.ConicalAngle)));
        }

        /// <summary>
        /// Cartesian deviation between nominal and actual point, corrected by the probe radius
        /// </summary>
        public static TVector3D
        BevelPointCartesianDistance(TBevelPointResult ANominalPoint, TBevelPointResult AActualPoint)
        {
            // The measured probe centre minus the nominal point, minus the probe offset along the
            // nominal normal.
            return AActualPoint.XYZ - ANominalPoint.XYZ - AActualPoint.TasterRadius * ANominalPoint.UVW;
        }

        /// <summary>
        /// Determines the rotation angle about the axis that moves the nominal point onto the actual point
        /// </summary>
        /// <param name="ANominalPoint"></param>
        /// <param name="AActualPoint"></param>
        public static double
        BevelPointSimpleFit(TBevelPointResult ANominalPoint, TPointResult AActualPoint)
        {
            if (AActualPoint.XYZ.IsNaN)
                return Double.NaN;

            // Expected probe centre: the nominal point moved out along its normal by probe radius
            // plus deviation.
            TVector3D LCenter = ANominalPoint.XYZ + (AActualPoint.TasterRadius + AActualPoint.FN) * ANominalPoint.UVW;
            double LPhiStart = AActualPoint.XYZ.PolarAngle;
            // The start angle is the polar angle difference, wrapped with period 2π relative to
            // LPhiStart.
            double LPhi = LPhiStart - CommonMath.Normalize2FirstValue(LCenter.PolarAngle, 2.0 * Math.PI, LPhiStart);
            double LDeltaPhi = LPhi;
            do
            {
                TMatrix3x3 LPhiMat = TMatrix3x3.RotMatZ(-LPhi);
                TVector3D Forw = LPhiMat * LCenter;
                TVector3D LUP = LPhiMat * new TVector3D(0.0, 1.0, 0.0);
                // Newton step on the rotation angle: tangential miss of the rotated centre divided
                // by its in-plane radius. The loop runs until the step falls to 1e-7.
                LDeltaPhi = CommonMath.Dot(AActualPoint.XYZ - Forw, LUP) / LCenter.Radius;
                LPhi += LDeltaPhi;
            } while (Math.Abs(LDeltaPhi) > 1.0E-7);
            return LPhi;
        }

        /// <summary>
        /// Calculate the distance from a nominal point to an actual point where the point
        /// is expected i.e. its on the flank surface, so
        /// the math is based on that assumption.
        /// </summary>
        /// <param name="ANominalPoint"></param>
        /// <param name="AActualPoint"></param>
        public static double
        ConicalPositionDistance(TBevelPointResult ANominalPoint, TPointResult AActualPoint)
        {
            if (AActualPoint.XYZ.IsNaN || ANominalPoint.XYZ.IsNaN)
                return Double.NaN;

            TVector3D LCenter = ANominalPoint.XYZ + AActualPoint.TasterRadius * ANominalPoint.UVW;
            double LR = LCenter.Norm;
            // Arc length for the cone-angle difference at the nominal radius; it is combined with
            // the radial difference by Hypot.
            double LDeltaPhi = LR * (LCenter.ConicalAngle - AActualPoint.XYZ.ConicalAngle);
            double LDeltaR = LR - AActualPoint.XYZ.Norm;

            return CommonMath.Hypot(LDeltaPhi, LDeltaR);
        }


        public static TErrorInfo
        SimpleGridIndices(TBevelFlankNominals AFlankNominals,
                            TBevelPointResult[] AResults,
                            out double APhiFit)
        {
            // APhiFit is NaN on every error return.
            APhiFit = Double.NaN;

            if (AFlankNominals.LineInterval.Length == 0 || AFlankNominals.ColumnInterval.Length == 0)
            {
                return new TErrorInfo("no nominal meshpoints with indices",
                                     "{3423364E-CAE3-4588-8484-9F93D27C1E54}",
                                      WorkpieceResult.InvalidNominalParameter);
            }

            if (AFlankNominals.LineInterval.Length == 0 || AFlankNominals.ColumnInterval.Length == 0)
            {
                return new TErrorInfo("no nominal meshpoints with indices",
                                     "{C73B8C89-D7BC-42BE-ABDE-421DD8B3454F}",
                                     WorkpieceResult.InvalidNominalParameter);
            }

            // First find nearest point to ReferenceMeshpoint at the same height

            double LMinDist = Double.PositiveInfinity;
            TBevelPointResult LNearestPoint = null;

            // Picks the measured point closest on the cone to the reference mesh point. A NaN
            // distance never replaces the current best.
            foreach (TBevelPointResult LPoint in AResults)
            {
                double LDist = ConicalPositionDistance(AFlankNominals.ReferenceMeshpoint, LPoint);
                if (LDist < LMinDist)
                {
                    LMinDist = LDist;
                    LNearestPoint = LPoint;
                }
            }

            // Rotation about Z that carries the reference mesh point onto that measured point.
            APhiFit = BevelPointSimpleFit(AFlankNominals.ReferenceMeshpoint, LNearestPoint);

            if (CommonMath.IsNaN(APhiFit))
            {
                return new TErrorInfo("simple fit to grid not possible",
                                      "{AFBD2EDF-AD7B-438B-8B77-71A2F2B9A604}",
                                      WorkpieceResult.InvalidNominalParameter);
            }

            TMatrix3x3 m = TMatrix3x3.RotMatZ(-APhiFit);

            // New TBevelPointResult objects are built from the grid points and rotated by the
            // fitted angle; the rotation is applied to these objects.
            TBevelPointResult[] LGrid = (from pt in AFlankNominals.Gridpoints
                                         select new TBevelPointResult(pt)).ToArray();

            foreach (TBevelPointResult LGridPoint in LGrid)
            {
                LGridPoint.XYZ = m * LGridPoint.XYZ;
                LGridPoint.UVW = m * LGridPoint.UVW;
            }
            foreach (TBevelPointResult LPoint in AResults)
            {
                LMinDist = Double.PositiveInfinity;
                TBevelPointResult LNearestPoint2 = null;

                foreach (TBevelPointResult LGridPoint in LGrid)
                {
                    // Each measured point takes the indices of the rotated grid point with the
                    // smallest probe-corrected Cartesian distance.
                    double LDist = BevelPointCartesianDistance(LGridPoint, LPoint).Norm;
                    if (LDist < LMinDist)
                    {
                        LPoint.LineIndex = LGridPoint.LineIndex;
                        LPoint.ColumnIndex = LGridPoint.ColumnIndex;
                        LMinDist = LDist;
                        LNearestPoint2 = LGridPoint;
                    }
                }

                if (LPoint.LineIndex < 0 || LPoint.ColumnIndex < 0)
                {
                    return new TErrorInfo("simple index evaluation to grid not possible",
                                          "{A4E0D5B6-8305-49B7-B91C-40089AA2B921}",
                                          WorkpieceResult.InvalidNominalParameter);
                }
                // The nominal normal comes from the nearest grid point, and the nominal position
                // is found by stepping back from the measurement by probe radius plus FN.
                LPoint.NominalUVW = LNearestPoint2.UVW;
                LPoint.NominalXYZ = LPoint.XYZ - (LPoint.TasterRadius + LPoint.FN) * LPoint.NominalUVW;
            }

            return null;
        }

        /// <summary>
        /// Calculate the bevel tooth thickness angle
        /// </summary>
        /// <param name="ARight"></param>
        /// <param name="ANominalsRight"></param>
        /// <param name="ALeft"></param>
        /// <param name="ANominalsLeft"></param>
        public static double
        BevelToothThicknessAngle(TBevelPointResult ARight, TBevelFlankNominals ANominalsRight,
                                 TBevelPointResult ALeft, TBevelFlankNominals ANominalsLeft)
        {
            // Fits each flank's PhiFit separately from its single point, then compares the
            // reference mesh points of both fitted flanks.
            TBevelFlankFitResult LFitResultRight = new TBevelFlankFitResult(ANominalsRight.NominalFlankParameter);
            TBevelFlankFitResult LFitResultLeft = new TBevelFlankFitResult(ANominalsLeft.NominalFlankParameter);

            TBevelPointResult[] LPointsRight = {new TBevelPointResult(ARight)};

            // Offset only. LEvalMode is passed by ref and reused for the second fit.
            BevelEvaluationMask LEvalMode = BevelEvaluationMask.Offset;

            if (KugelEvolventenFlaeche2015(ANominalsRight, ref LEvalMode, LPointsRight, LFitResultRight) != null)
                return double.NaN;

            double LPhi1 = double.NaN;

            TBevelPointResult LPoint1 = new TBevelPointResult(ANominalsRight.ReferenceMeshpoint);
            // The reference mesh point is evaluated on the fitted flank; its polar angle marks
            // where the flank lies.
            CalculateSurfacepoint(ANominalsRight.BaseNominals, ref LPoint1, LFitResultRight);

            LPhi1 = LPoint1.NominalXYZ.PolarAngle;

            TBevelPointResult[] LPointsLeft = { new TBevelPointResult(ALeft) };

            if (KugelEvolventenFlaeche2015(ANominalsLeft, ref LEvalMode, LPointsLeft, LFitResultLeft) != null)
                return double.NaN;

            double LPhi2 = double.NaN;

            TBevelPointResult LPoint2 = new TBevelPointResult(ANominalsLeft.ReferenceMeshpoint);
            CalculateSurfacepoint(ANominalsLeft.BaseNominals, ref LPoint2, LFitResultLeft);

            LPhi2 = LPoint2.NominalXYZ.PolarAngle;

            // Difference of the two flank angles corrected by each flank's shift angle. The sign
            // follows the nominal orientation and internal/external type, and NormalizeAngle wraps
            // the result.
            return CommonMath.NormalizeAngle(ANominalsLeft.BaseNominals.NominalOrientation.AsDouble() * ANominalsLeft.BaseNominals.InternalExternal.AsDouble() * (LPhi2 + ANominalsLeft.FlankShiftAngle - LPhi1 - ANominalsRight.FlankShiftAngle), true);

        }


        /// <summary>
        /// Calculates the bevel tooth thickness angle from given phi offsets of both flanks
        /// </summary>
        /// <param name="APhiRight"></param>
        /// <param name="ANominalsRight"></param>
        /// <param name="APhiLeft"></param>
        /// <param name="ANominalsLeft"></param>
        public static double
        BevelToothThicknessAngle(double APhiRight, TBevelFlankNominals ANominalsRight,
                                 double APhiLeft, TBevelFlankNominals ANominalsLeft)
        {
            // Same comparison as the overload above, but PhiFit is given directly instead of being
            // fitted.
            TBevelFlankFitResult LFitResultRight = new TBevelFlankFitResult(ANominalsRight.NominalFlankParameter);
            TBevelFlankFitResult LFitResultLeft = new TBevelFlankFitResult(ANominalsLeft.NominalFlankParameter);

            LFitResultRight.PhiFit = APhiRight;
            LFitResultLeft.PhiFit = APhiLeft;

            double LPhi1 = double.NaN;

            TBevelPointResult LPoint1 = new TBevelPointResult(ANominalsRight.ReferenceMeshpoint);
            CalculateSurfacepoint(ANominalsRight.BaseNominals, ref LPoint1, LFitResultRight);

            LPhi1 = LPoint1.NominalXYZ.PolarAngle;

            double LPhi2 = double.NaN;

            TBevelPointResult LPoint2 = new TBevelPointResult(ANominalsLeft.ReferenceMeshpoint);
            CalculateSurfacepoint(ANominalsLeft.BaseNominals, ref LPoint2, LFitResultLeft);

            LPhi2 = LPoint2.NominalXYZ.PolarAngle;

            return CommonMath.NormalizeAngle(ANominalsLeft.BaseNominals.NominalOrientation.AsDouble() * ANominalsLeft.BaseNominals.InternalExternal.AsDouble() * (LPhi2 + ANominalsLeft.FlankShiftAngle - LPhi1 - ANominalsRight.FlankShiftAngle), true);
        }

        /// <summary>
        /// Determines the position of a ball at the given height that touches both flanks
        /// </summary>
        /// <param name="ABaseNominals"></param>
        /// <param name="ASphereRadius"></param>
        /// <param name="AOffsetRight"></param>
        /// <param name="AOffsetLeft"></param>
        /// <param name="AZ00"></param>
        /// <param name="ACenterRadius"></param>
        /// <param name="AStatus"></param>
        /// <param name="APosition"></param>
        public static TErrorInfo
        SphereDistance(TBevelNominals ABaseNominals, double ASphereRadius,
                       double AOffsetRight, double AOffsetLeft,
                       double AZ00, double ACenterRadius,
                       out StatusMask AStatus, out TVector3D APosition)
        {
            // LFlankLeft holds Flanks[TFlankDirection.Right] and is paired with AOffsetLeft;
            // LFlankRight holds the Left flank and AOffsetRight.
            TBevelFlankNominals LFlankLeft = ABaseNominals.Flanks[TFlankDirection.Right];
            TBevelFlankFitResult LFitResultLeft = new TBevelFlankFitResult(LFlankLeft.NominalFlankParameter);

            LFitResultLeft.PhiFit = AOffsetLeft;

            TBevelFlankNominals LFlankRight = ABaseNominals.Flanks[TFlankDirection.Left];
            TBevelFlankFitResult LFitResultRight = new TBevelFlankFitResult(LFlankRight.NominalFlankParameter);
            LFitResultRight.PhiFit = AOffsetRight;

            APosition = TVector3D.NaN;
            AStatus = StatusMask.Outside;

            // Any NaN input returns at once with a NaN position and Outside status.
            if (CommonMath.IsNaN(AOffsetLeft) || CommonMath.IsNaN(AOffsetRight) || CommonMath.IsNaN(AZ00) ||
                CommonMath.IsNaN(ASphereRadius))
                return new TErrorInfo("Ballposition - missing information", "{07F8414E-5240-4882-89B4-0E9EFC0429F0}",
                                      WorkpieceResult.NotEnoughPoints);

            // Kugelzentrum ist zunaechst einmal Null

            TMeasuringPoint BallCenter = new TMeasuringPoint(TVector3D.Zero, ASphereRadius, StatusMask.None);
            // Both contact points start at their flank's nominal AlphaRef.
            TBevelPointResult LeftBallPoint = new TBevelPointResult(BallCenter) { FlankDirection = TFlankDirection.Right, Alpha = LFlankLeft.NominalFlankParameter.AlphaRef };
            TBevelPointResult RightBallPoint = new TBevelPointResult(BallCenter) { FlankDirection = TFlankDirection.Left, Alpha = LFlankRight.NominalFlankParameter.AlphaRef };

            // Shift of the contact points along the flank caused by the spiral angle
            double ALfkErr = ASphereRadius * Math.Sin(ABaseNominals.SpiralAngle);

            // Spiral length from the requested height, with the two contact points shifted in
            // opposite directions by the helix sign. Both use the DeltaB of the LFitResultRight
            // fit.
            RightBallPoint.R = - AZ00 / Math.Cos(LFitResultRight.DeltaB) - ABaseNominals.HelixDirection.AsDouble() * ALfkErr;
            LeftBallPoint.R = -AZ00 / Math.Cos(LFitResultRight.DeltaB) + ABaseNominals.HelixDirection.AsDouble() * ALfkErr;

            if (!(CalculateSurfacepoint(ABaseNominals, ref RightBallPoint, LFitResultRight) &&
                    CalculateSurfacepoint(ABaseNominals, ref LeftBallPoint, LFitResultLeft)))
            {
                return new TErrorInfo("Ballposition - parameter outside flank",
                                      "{4B00AE3E-165B-41CF-B463-C90D1C4131B4}",
                                      WorkpieceResult.NotEnoughPoints);
            }

            // Start with the mean of both contact points, shifted by the ball radius along the normals
            TVector3D LCoord = (0.5 * (RightBallPoint.NominalXYZ + ASphereRadius * (RightBallPoint.NominalUVW + LeftBallPoint.NominalUVW) +
                                LeftBallPoint.NominalXYZ));
            LCoord[2] = AZ00;
            BallCenter.XYZ = LCoord;
            int LCounter = 0;
            do
            {
                // Each pass projects the current centre onto both flanks. FN is then the centre's
                // normal distance minus TasterRadius.
                RightBallPoint.XYZ = BallCenter.XYZ;
                RightBallPoint.ResetStatus(StatusMask.None);

                WorkpieceResult LResult = Footpoint(LFlankRight, ref RightBallPoint, LFitResultRight);

                if (RightBallPoint.Status.TestOneFlag(StatusMask.Outside) || LResult != WorkpieceResult.NoError)
                {
                    return new TErrorInfo("Ballposition - contact point calculation failed",
                                          "{B7A2BB54-7BC0-4C4D-A6CB-97AE76E61055}", WorkpieceResult.EvaluationError);
                }

                LeftBallPoint.XYZ = BallCenter.XYZ;
                LeftBallPoint.ResetStatus(StatusMask.None);
                LResult = Footpoint(LFlankLeft, ref LeftBallPoint, LFitResultLeft);

                if (LeftBallPoint.Status.TestOneFlag(StatusMask.Outside) || LResult != WorkpieceResult.NoError)
                {
                    return new TErrorInfo("Ballposition - contact point calculation failed",
                                          "{F6445F4C-9A0B-4375-91CF-C013304C34E0}",
                                          WorkpieceResult.EvaluationError);
                }

                // Done when the summed gap to both flanks is below 1e-7.
                if (Math.Abs(RightBallPoint.FN) + Math.Abs(LeftBallPoint.FN) < 1.0E-7)
                    break;

                // The centre and its projections onto both flank offset surfaces give three
                // points. A circle is fitted through them in XY.
                TVector3D[] LP = new TVector3D[3]
                {BallCenter.XYZ, BallCenter.XYZ - RightBallPoint.FN * RightBallPoint.NominalUVW,
                    BallCenter.XYZ - LeftBallPoint.FN * LeftBallPoint.NominalUVW};

                TVector3D Schwerpunkt = TVector3D.Zero;
                foreach (TVector3D LPercent in LP)
                    Schwerpunkt += LPercent;
                Schwerpunkt *= 1.0 / 3.0;

                TMatrix2x2 LJ2 = new TMatrix2x2(0.0, 0.0, 0.0, 0.0);
                TVector2D LJ1 = TVector2D.Zero;
                foreach (TVector3D LPoint in LP)
                {
                    TVector3D deltaX = new TVector3D(LPoint);
                    deltaX -= Schwerpunkt;
                    LJ2[0, 0] += deltaX[0] * deltaX[0];
                    LJ2[0, 1] += deltaX[0] * deltaX[1];
                    LJ2[1, 1] += deltaX[1] * deltaX[1];

                    LJ1[0] += deltaX[0] * deltaX[0] * deltaX[0] + deltaX[1] * deltaX[1] * deltaX[0];
                    LJ1[1] += deltaX[0] * deltaX[0] * deltaX[1] + deltaX[1] * deltaX[1] * deltaX[1];
                }
                // n is the Schur complement Syy - Sxy²/Sxx of the 2×2 scatter matrix. Near zero
                // the three points are collinear in XY and no circle exists.
                double n = LJ2[1, 1] - LJ2[0, 1] * LJ2[0, 1] / LJ2[0, 0];
                if (Math.Abs(n) < 1.0E-30)
                {
                    return new TErrorInfo("Ballposition - no solution", "{8759252C-AF66-476C-8409-3EC3773D2857}",
                                          WorkpieceResult.EvaluationError);
                }
                else
                {
                    // Solves the centred least-squares circle equations by elimination; half the
                    // solution is the circle centre's offset from the centroid.
                    Schwerpunkt[0] = Schwerpunkt[0] + (LJ1[0] * LJ2[1, 1] / LJ2[0, 0] - LJ1[1] * LJ2[0, 1] / LJ2[0, 0]) / 2.0 / n;
                    Schwerpunkt[1] = Schwerpunkt[1] + (LJ1[1] - LJ1[0] * LJ2[0, 1] / LJ2[0, 0]) / 2.0 / n;
                }

                // The new centre is the old one mirrored through the fitted circle centre in XY. Z
                // stays at AZ00.
                BallCenter.XYZ = new TVector3D(BallCenter.XYZ[0] + 2.0 * (Schwerpunkt[0] - BallCenter.XYZ[0]), BallCenter.XYZ[1] + 2.0 * (Schwerpunkt[1] - BallCenter.XYZ[1]), AZ00);
                // Gives up on the 152nd pass.
                if (LCounter++ > 150)
                {
                    return new TErrorInfo("Ballposition - no convergence",
                                          "{661E9458-9DB9-4F1F-91D5-4364A42CD5EC}",
                                          WorkpieceResult.EvaluationError);
                }
            } while (Math.Abs(RightBallPoint.FN) + Math.Abs(LeftBallPoint.FN) > 1.0E-7);

            APosition = BallCenter.XYZ;
            AStatus = StatusMask.None;
            // Coinciding contact points mark the result Invalid, but the position is still
            // returned.
            if ((LeftBallPoint.NominalXYZ - RightBallPoint.NominalXYZ).Norm < 1.0E-7)
            {
                AStatus = StatusMask.Invalid;
            }
            return null;
        }
    }
}
