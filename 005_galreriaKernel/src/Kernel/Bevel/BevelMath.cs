/*
 * Evaluates a spherical-involute bevel flank and projects measured points onto it. AlphaAtCone and
 * SphericalInvolutePointAngle turn a cone angle into the roll parameter Alpha. CalculateMue turns
 * the tool geometry (straight, continuous helix or arc) into a rotation about Z that depends on
 * the spiral length R. SphiCoordinates, CalculateSurfacepoint and ConicalDirection use that
 * rotation, plus PhiFit and PhiBaseDiff, to return the position, profile normal, spiral normal and
 * surface normal for a given (Alpha, R). Footpoint repeats CalculateSurfacepoint while it adjusts
 * Alpha and R until the nominal point sits under the measured point, and then writes the
 * deviations. ExtractLead and EstimateFlankParameter take lead and profile point sets from a
 * nominal grid and estimate ToolCircle and ToolEcc from them.
 */
using System;
using System.Collections.Generic;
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
        #region Conversion between parameter in curve
        /// <summary>
        /// Kegelwinkel in Abwaelzwinkel der Kugelevolvente umrechnen
        /// </summary>
        /// <param name="AConeAngle"> Kegelwinkel </param>
        /// <param name="ABaseConeAngle"> Grundkegelwinkel </param>
        /// <returns> Abwaelzwinkel </returns>
        public static double
        AlphaAtCone(double AConeAngle, double ABaseConeAngle)
        {
            // Below the base cone the result is linear in the cone angle, so it is negative and
            // meets the upper branch at 0 when AConeAngle equals ABaseConeAngle. Above it,
            // acos(cos δ / cos δb) / sin δb is used. Example: δb = 0.5, δ = 0.6 gives
            // acos(0.8253/0.8776) = 0.3464, and 0.3464 / 0.4794 = 0.7226. With δ = 0.4 the lower
            // branch gives -0.1 / 0.4794 = -0.2086.
            if (AConeAngle < ABaseConeAngle)
                return ((AConeAngle - ABaseConeAngle) / Math.Sin(ABaseConeAngle));
            else
                return (Math.Acos (Math.Cos(AConeAngle) / Math.Cos(ABaseConeAngle))) / Math.Sin(ABaseConeAngle ) ;
        }

        /// <summary>
        /// Spherical involute curve - transfer cone angle to spherical involute curve parameter
        /// </summary>
        /// <param name="ADelta">Cone angle</param>
        /// <param name="ABaseConeAngle">Base cone angle</param>
        public static double
        SphericalInvolutePointAngle( double ADelta, double ABaseConeAngle)
        {
            // At or inside the base cone the involute has not started yet, so the point angle is
            // 0.
            if (ADelta <= ABaseConeAngle)
                return 0.0d;

            // Returns atan(sqrt((tan δ / tan δb)² - 1)). Example: δb = 0.5, δ = 0.6 gives a ratio
            // of 1.2523, then 1.5682 - 1 = 0.5682, sqrt = 0.7538 and atan = 0.6458 rad.
            return (Math.Atan(Math.Sqrt(CommonMath.Sqr (Math.Tan(ADelta) / Math.Tan (ABaseConeAngle)) - 1)));
        }

        /// <summary>
        ///   E = SQRT (rN^2 + lEingriff^2 - 2*rN*lEingriff*sin(|Beta0|))
        /// </summary>
        public static double
        SpiralEccentricity(double ARefLength, double ACCircle, double ABeta0)
        {
            // Uses the law of cosines. The sign of ABeta0 is dropped by Abs. Example: ARefLength
            // 100, ACCircle 60, β0 = 30° gives 10000 + 3600 - 2·100·60·0.5 = 7600, whose square
            // root is 87.18.
            return Math.Sqrt(
                CommonMath.Sqr(ARefLength) + CommonMath.Sqr(ACCircle) - 2.0 * ARefLength * ACCircle*Math.Sin(Math.Abs(ABeta0)));
        }
        #endregion

        #region Calculate points on spiral surface
        /// <summary>
        /// Returns only the Cartesian position of the flank at roll parameter AAlpha and spiral
        /// length ALength, with no normals. The result stays NaN when PhiBaseDiff is NaN or when
        /// ADirection is neither Left nor Right.
        /// </summary>
        public static TVector3D
        SphiCoordinates(TBevelNominals ANominals, TFlankDirection ADirection, double AAlpha, double ALength, TBevelFlankFitResult AFitResult)
        {
            // Starts as NaN, so every path that assigns nothing returns NaN.
            TVector3D Result = TVector3D.NaN;

            // The flank-direction factor mirrors the tangential terms of the involute branch.
            double LMuex0 = ADirection.AsDouble();
            // sin of the fitted base cone angle DeltaB. The involute uses Alpha·sin δb as its
            // angle in the rotated frame.
            double LSIBeta0 = Math.Sin(AFitResult.DeltaB);

            if (CommonMath.IsNaN(AFitResult.PhiBaseDiff))
                return Result;

            // The polar angle of the profile at this length is the fitted offset, plus the
            // base-cone phase, plus the lead rotation from CalculateMue. CalculateMue is zero at
            // AFitResult.LRef when Mue0 belongs to LRef.
            double LPhiBase = AFitResult.PhiFit + AFitResult.PhiBaseDiff + CalculateMue (AFitResult, ANominals.HelixDirection, ALength);

            if (ADirection == TFlankDirection.Left || ADirection == TFlankDirection.Right)						// Left, Right
            {
                // A negative Alpha lies inside the base cone. There the point lies on the meridian
                // at cone angle δb + Alpha·sin δb, which inverts the lower branch of AlphaAtCone.
                if (AAlpha < 0.0)
                {
                    double LBAlpha = AFitResult.DeltaB + AAlpha * LSIBeta0;

                    // These are plain spherical coordinates: radius ALength, polar angle LPhiBase,
                    // and the cone angle measured from the -Z axis, so Z is negative.
                    Result[0] = ALength * Math.Cos(LPhiBase) * Math.Sin(LBAlpha);
                    Result[1] = ALength * Math.Sin(LPhiBase) * Math.Sin(LBAlpha);
                    Result[2] = -ALength * Math.Cos(LBAlpha);
                }
                else
                {
                    // Involute branch: the two bracketed terms are the tangential and radial parts
                    // of the unit involute point, rotated into place by LPhiBase and scaled by
                    // ALength.
                    Result[0] = ALength * LMuex0 * Math.Sin(LPhiBase) *
                        (Math.Cos(AAlpha * LSIBeta0) * Math.Sin(AAlpha) * LSIBeta0 -Math.Cos(AAlpha)	*  Math.Sin(AAlpha*LSIBeta0)) +
                        ALength *Math.Cos(LPhiBase) *(Math.Cos(AAlpha) *Math.Cos(AAlpha * LSIBeta0) * LSIBeta0 +Math.Sin(AAlpha) *Math.Sin(AAlpha* LSIBeta0));
                   
                    Result[1] = -ALength* LMuex0 * Math.Cos(LPhiBase) *(Math.Cos(AAlpha*LSIBeta0) *Math.Sin(AAlpha) *LSIBeta0 -Math.Cos(AAlpha) *Math.Sin(AAlpha 
                        * LSIBeta0)) +ALength * Math.Sin(LPhiBase) *(Math.Cos(AAlpha) *Math.Cos(AAlpha * LSIBeta0) 
                        *LSIBeta0 +Math.Sin(AAlpha) *Math.Sin(AAlpha * LSIBeta0));
                 
                    // Z depends only on δb and Alpha·sin δb and not on the rotation about the
                    // axis.
                    Result[2] = -(ALength * Math.Cos(AFitResult.DeltaB) * Math.Cos(AAlpha *LSIBeta0));
                }
            }
            
            return Result;
        }

        /// <summary>
        /// Calculation of the nominal surface point for the flank parameters of the point:
        /// Position, profile normal, spiral normal and surface normal vector.
        /// The surface normal is the cross product of profile normal and spiral normal.
        /// </summary>
        /// <param name="APoint"></param>
        public static bool
        CalculateSurfacepoint(TBevelNominals ABaseNominals, ref TBevelPointResult APoint, TBevelFlankFitResult AFitParams)
        {
            // The flank-direction factor flips the tangential (second) component of the involute
            // point and of the profile normal.
            double LMuex0 = APoint.FlankDirection.AsDouble();
            double LSIBeta0 = Math.Sin(AFitParams.DeltaB);

            // Returns false before it writes anything, so APoint keeps its previous nominal
            // values.
            if (CommonMath.IsNaN(AFitParams.PhiBaseDiff))
                return false;

            // Same base polar angle as in SphiCoordinates, evaluated at the point's own spiral
            // length R.
            double LPhiBase = AFitParams.PhiFit + AFitParams.PhiBaseDiff + CalculateMue(AFitParams, ABaseNominals.HelixDirection, APoint.R);

            TVector3D LXYZ = TVector3D.NaN;
            TVector3D LUVW = TVector3D.NaN;

            // Inside the base cone the point lies on the meridian at cone angle LBAlpha. LUVW is
            // the derivative of the unit position with respect to that angle: (cos φ cos β, sin φ
            // cos β, sin β).
            if (APoint.Alpha < 0.0)
            {
                double LBAlpha = AFitParams.DeltaB + APoint.Alpha * LSIBeta0;
                LXYZ[0] = APoint.R * Math.Cos(LPhiBase) * Math.Sin(LBAlpha);
                LXYZ[1] = APoint.R * Math.Sin(LPhiBase) * Math.Sin(LBAlpha);
                LXYZ[2] = -APoint.R * Math.Cos(LBAlpha);
                LUVW[0] = Math.Cos(LPhiBase) * Math.Cos(LBAlpha);
                LUVW[1] = Math.Sin(LPhiBase) * Math.Cos(LBAlpha);
                LUVW[2] = Math.Sin(LBAlpha);
            }
            else
            {
                // Involute angle in the rotated frame; the unit point is built first and then
                // rotated and scaled.
                double LAlpha = APoint.Alpha * LSIBeta0;
                LXYZ[0] = Math.Cos(APoint.Alpha) * Math.Cos(LAlpha) * LSIBeta0 +
                    Math.Sin(APoint.Alpha) * Math.Sin(LAlpha);
                LXYZ[1] = -LMuex0 *
                    (Math.Sin(APoint.Alpha) * Math.Cos(LAlpha) * LSIBeta0 -
                     Math.Cos(APoint.Alpha) * Math.Sin(LAlpha));
                LXYZ[2] = -(Math.Cos(AFitParams.DeltaB) *
                    Math.Cos(LAlpha));

                // Rotating by -LPhiBase about Z puts the unit involute at its polar position, and
                // multiplying by R gives the final point.
                TMatrix3x3 LPhi = TMatrix3x3.RotMatZ(-LPhiBase);
                LXYZ = APoint.R * (LPhi * LXYZ);

                // This is the profile tangent before normalization. Its length works out to cos δb
                // · sin(Alpha·sin δb), the same divisor Footpoint uses to turn a profile
                // displacement into an Alpha step.
                LUVW[0] =
                    Math.Cos(APoint.Alpha) *
                    CommonMath.Sqr(Math.Cos(AFitParams.DeltaB)) *
                    Math.Sin(LAlpha);
                LUVW[1] =
                    -LMuex0 *
                    Math.Sin(APoint.Alpha) *
                    CommonMath.Sqr(Math.Cos(AFitParams.DeltaB)) *
                    Math.Sin(LAlpha);
                LUVW[2] =
                     Math.Cos(AFitParams.DeltaB) * LSIBeta0 * Math.Sin(LAlpha);

                LUVW = LPhi * LUVW;
            }

            // A NaN here, for example from an impossible cone angle, makes the call fail without
            // changing APoint.
            if (LXYZ.IsNaN || LUVW.IsNaN)
                return false;

            // Normalizes the profile normal; only its direction is used from here on.
            LUVW *= 1.0 / LUVW.Norm;

            // The spiral normal comes from the tool-specific tangent along R in ConicalDirection,
            // so it depends on BaseNominals.FlankForm.
            APoint.SpiralNormal = ConicalDirection(ABaseNominals, APoint.FlankDirection, APoint.Alpha, APoint.R, AFitParams);

            APoint.ProfileNormal = LUVW;
            APoint.NominalXYZ = LXYZ;
            // The surface normal is the profile direction crossed with the spiral direction. The
            // internal/external and flank-direction factors flip its sign so both flanks and both
            // gear types use one convention. It is normalized on the next line.
            APoint.NominalUVW = ABaseNominals.InternalExternal.AsDouble() * APoint.FlankDirection.AsDouble() * CommonMath.Cross(LUVW, APoint.SpiralNormal);
            APoint.NominalUVW *= 1.0 / APoint.NominalUVW.Norm;
            return true;
        }

        /// <summary>
        /// Calculates the unit spiral normal at the given flank parameters
        /// </summary>
        /// <param name="ANominals"></param>
        /// <param name="ADirection"></param>
        /// <param name="AAlpha"></param>
        /// <param name="ALength"></param>
        /// <param name="AFitResult"></param>
        public static TVector3D
        ConicalDirection(TBevelNominals ANominals, TFlankDirection ADirection, double AAlpha, double ALength,
                         TBevelFlankFitResult AFitResult)
        {
            // Stays NaN for flank forms not in the switch, and on the early return when the arc
            // geometry has no solution.
            TVector3D Result = TVector3D.NaN;

            double LMuex0 = ADirection.AsDouble();
            double LSIBeta0 = Math.Sin(AFitResult.DeltaB);

            // Same base polar angle as CalculateSurfacepoint, so the tangent matches the point
            // that routine returns.
            double LPhiBase = AFitResult.PhiFit + AFitResult.PhiBaseDiff + CalculateMue(AFitResult, ANominals.HelixDirection, ALength);

            TBevelFlankForm Case = ANominals.FlankForm;

            switch (Case)
            {

                // Arc tool: the lead rotation depends on R through the triangle formed by the
                // spiral length R, the tool eccentricity ToolEcc and the tool radius ToolCircle.
                case TBevelFlankForm.bevArc:
                    {
                        if (AAlpha >= 0.0)
                        {
                            double l0 = AFitResult.ToolEcc;
                            double rSprof = AFitResult.ToolCircle;
                            // This expression is 16 times the squared area of a triangle with
                            // sides ALength, l0 and rSprof (Heron's formula). A negative value
                            // means no such triangle exists: the tool circle does not reach this
                            // spiral length, so NaN is returned.
                            double Sqrt = -(CommonMath.Sqr(CommonMath.Sqr(ALength)) + CommonMath.Sqr(CommonMath.Sqr(l0) - CommonMath.Sqr(rSprof)) - 2 * CommonMath.Sqr(ALength) * (CommonMath.Sqr(l0) + CommonMath.Sqr(rSprof)));

                            if (Sqrt < 0.0)
                                return Result;

                            Sqrt = Math.Sqrt(Sqrt);

                            // Comes from differentiating the arc lead angle with respect to the
                            // spiral length. Together with Sqrt it sets how strongly the rotation
                            // term bends the tangent.
                            double dDotDelta = CommonMath.Sqr(ALength) - CommonMath.Sqr(l0) + CommonMath.Sqr(rSprof);

                            // X and Y add the radial derivative of the rotated involute to R times
                            // dφ/dR acting on the tangential involute part. The helix sign and
                            // 1/sin(Delta0) scale the rotation term.
                            Result[0] = -LMuex0 * ANominals.HelixDirection.AsDouble() / Math.Sin(ANominals.Delta0) * dDotDelta * Math.Cos(LPhiBase) / Sqrt * (Math.Cos(AAlpha * LSIBeta0) * Math.Sin(AAlpha) * LSIBeta0 - Math.Cos(AAlpha) * Math.Sin(AAlpha * LSIBeta0))
                                        - LMuex0 * Math.Sin(LPhiBase) * (-(Math.Cos(AAlpha * LSIBeta0) * Math.Sin(AAlpha) * LSIBeta0) + Math.Cos(AAlpha) * Math.Sin(AAlpha * LSIBeta0))
                                        + Math.Cos(LPhiBase) * (Math.Cos(AAlpha) * Math.Cos(AAlpha * LSIBeta0) * LSIBeta0 + Math.Sin(AAlpha) * Math.Sin(AAlpha * LSIBeta0))
                                        + ANominals.HelixDirection.AsDouble() * dDotDelta / Math.Sin(ANominals.Delta0) * Math.Sin(LPhiBase) * (Math.Cos(AAlpha) * Math.Cos(AAlpha * LSIBeta0) * LSIBeta0 + Math.Sin(AAlpha) * Math.Sin(AAlpha * LSIBeta0)) / Sqrt;

                            Result[1] = -LMuex0 * Math.Cos(LPhiBase) * (Math.Cos(AAlpha * LSIBeta0) * Math.Sin(AAlpha) * LSIBeta0 - Math.Cos(AAlpha) * Math.Sin(AAlpha * LSIBeta0))
                                        + dDotDelta * (-LMuex0 * ANominals.HelixDirection.AsDouble()) / Math.Sin(ANominals.Delta0) * Math.Sin(LPhiBase) * (Math.Cos(AAlpha * LSIBeta0) * Math.Sin(AAlpha) * LSIBeta0 - Math.Cos(AAlpha) * Math.Sin(AAlpha * LSIBeta0)) / Sqrt
                                        - dDotDelta * ANominals.HelixDirection.AsDouble() * Math.Cos(LPhiBase) / Math.Sin(ANominals.Delta0) * (Math.Cos(AAlpha) * Math.Cos(AAlpha * LSIBeta0) * LSIBeta0 + Math.Sin(AAlpha) * Math.Sin(AAlpha * LSIBeta0)) / Sqrt
                                        + Math.Sin(LPhiBase) * (Math.Cos(AAlpha) * Math.Cos(AAlpha * LSIBeta0) * LSIBeta0 + Math.Sin(AAlpha) * Math.Sin(AAlpha * LSIBeta0));
                            // Z is unaffected by rotation about the axis, so it keeps the plain
                            // involute value.
                            Result[2] = -Math.Cos(AFitResult.DeltaB) * Math.Cos(AAlpha * LSIBeta0);

                        }
                        else
                        {
                            double LBAlpha = AFitResult.DeltaB + AAlpha * LSIBeta0;

                            double l0 = AFitResult.ToolEcc;
                            double rSprof = AFitResult.ToolCircle;
                            // sin of the triangle angle between ALength and l0, taken from the law
                            // of cosines. It is NaN when the three lengths cannot form a triangle.
                            double Sqrt = Math.Sqrt(1.0 - CommonMath.Sqr(CommonMath.Sqr(ALength) + CommonMath.Sqr(l0) - CommonMath.Sqr(rSprof)) / (4.0 * CommonMath.Sqr(ALength) * CommonMath.Sqr(l0)));

                            // Inside the base cone the tangent is the radial meridian direction
                            // plus the rotation term perpendicular to it.
                            Result[0] = Math.Cos(LPhiBase) * Math.Sin(LBAlpha)
                                        + ALength * ANominals.HelixDirection.AsDouble()
                                          * (1.0 / (l0) -
                                             (CommonMath.Sqr(ALength) + CommonMath.Sqr(l0) -
                                              CommonMath.Sqr(rSprof)) /
                                             (2 * CommonMath.Sqr(ALength) * l0)) / LSIBeta0
                                          * Math.Sin(LPhiBase) * Math.Sin(LBAlpha) / Sqrt;

                            Result[1] = -(ALength * ANominals.HelixDirection.AsDouble()
                                          * (1.0 / (l0) -
                                             (CommonMath.Sqr(ALength) + CommonMath.Sqr(l0) -
                                              CommonMath.Sqr(rSprof)) /
                                             (2 * CommonMath.Sqr(ALength) * l0)) * Math.Cos(LPhiBase) / LSIBeta0
                                          * Math.Sin(LBAlpha)) / Sqrt
                                        + Math.Sin(LPhiBase) * Math.Sin(LBAlpha);
                            Result[2] = -Math.Cos(LBAlpha);
                        }
                    }
                    break;

                // Continuous helix: Mue uses asin(rSprof/R), so the rotation rate depends only on
                // ToolCircle and R.
                case TBevelFlankForm.bevHelixContinous:
                    {
                        double rSprof = AFitResult.ToolCircle;
                        // Fac·rSprof equals R times the magnitude of d/dR asin(rSprof/R), divided
                        // by sin δb. Example: rSprof 30 and R 60 give 30/(60·0.866) = 0.577, then
                        // divided by sin δb. It needs |rSprof| < R.
                        double Fac = 1.0 / ALength / Math.Sqrt(1.0 - CommonMath.Sqr(rSprof) / CommonMath.Sqr(ALength)) / LSIBeta0;

                        if (AAlpha >= 0.0)
                        {
                            double LBAlpha = AAlpha * LSIBeta0;
                            double LCosB = Math.Cos(LBAlpha);
                            // G1 and G2 are the tangential and radial parts of the unit involute
                            // point. Both helix-branch components rotate them by LPhiBase and add
                            // the Fac term.
                            double G1 = LCosB * Math.Sin(AAlpha) * LSIBeta0 - Math.Cos(AAlpha) * Math.Sin(LBAlpha);
                            double G2 = Math.Cos(AAlpha) * Math.Cos(LBAlpha) * LSIBeta0 + Math.Sin(AAlpha) * Math.Sin(LBAlpha);

                            Result[0] = Math.Cos(LPhiBase) * (G2 - Fac * LMuex0 * ANominals.HelixDirection.AsDouble() * rSprof * G1)
                                        - (-LMuex0 * G1 - Fac * ANominals.HelixDirection.AsDouble() * rSprof * G2) * Math.Sin(LPhiBase);
                            Result[1] = Math.Cos(LPhiBase) * (-LMuex0 * G1 - Fac * ANominals.HelixDirection.AsDouble() * rSprof * G2)
                                        + (G2 - Fac * LMuex0 * ANominals.HelixDirection.AsDouble() * rSprof * G1) * Math.Sin(LPhiBase);
                            Result[2] = -Math.Cos(AFitResult.DeltaB) * Math.Cos(LBAlpha);
                        }
                        else
                        {
                            // Inside the base cone only the meridian direction and the helix
                            // rotation term remain.
                            double LBAlpha = AFitResult.DeltaB + AAlpha * LSIBeta0;

                            Result[0] = Math.Cos(LPhiBase) * Math.Sin(LBAlpha)
                                        + Fac * ANominals.HelixDirection.AsDouble() * rSprof * Math.Sin(LPhiBase) *
                                        Math.Sin(LBAlpha);
                            Result[1] = -Fac * ANominals.HelixDirection.AsDouble() * rSprof * Math.Cos(LPhiBase) *
                                Math.Sin(LBAlpha)
                                        + Math.Sin(LPhiBase) * Math.Sin(LBAlpha);
                            Result[2] = -Math.Cos(LBAlpha);
                        }
                    }
                    break;

                // Gerade Zaehne
                case TBevelFlankForm.bevStraight:
                    {
                        // For straight teeth Mue is zero, so the spiral direction is the unit
                        // position vector itself: along the ray from the apex through the point.
                        if (AAlpha >= 0.0)
                        {
                            double LBAlpha = AAlpha * LSIBeta0;
                            Result[0] = LMuex0 * Math.Sin(LPhiBase) * (Math.Cos(LBAlpha) * Math.Sin(AAlpha) * LSIBeta0 - Math.Cos(AAlpha) * Math.Sin(LBAlpha)) + Math.Cos(LPhiBase) * (Math.Cos(AAlpha) * Math.Cos(LBAlpha) * LSIBeta0 + Math.Sin(AAlpha) * Math.Sin(LBAlpha));
                            Result[1] = -LMuex0 * Math.Cos(LPhiBase) * (Math.Cos(LBAlpha) * Math.Sin(AAlpha) * LSIBeta0 - Math.Cos(AAlpha) * Math.Sin(LBAlpha)) + Math.Sin(LPhiBase) * (Math.Cos(AAlpha) * Math.Cos(LBAlpha) * LSIBeta0 + Math.Sin(AAlpha) * Math.Sin(LBAlpha));
                            Result[2] = -Math.Cos(AFitResult.DeltaB) * Math.Cos(LBAlpha);
                        }
                        else
                        {
                            double LBAlpha = AFitResult.DeltaB + AAlpha * LSIBeta0;
                            Result[0] = Math.Cos(LPhiBase) * Math.Sin(LBAlpha);
                            Result[1] = Math.Sin(LPhiBase) * Math.Sin(LBAlpha);
                            Result[2] = -Math.Cos(LBAlpha);
                        }
                    }
                    break;
            } // End Case


            // Normalizes to unit length. A NaN Result stays NaN.
            Result = Result * (1.0 / Result.Norm);

            return Result;
        }
        #endregion

        #region Calculate Mue
        /// <summary>
        /// Generating lead angle at spiral length ALength. It is 0 for straight teeth and
        /// asin(ToolCircle/L) for a continuous helix. For the arc form it is the law-of-cosines
        /// angle at the apex between the tool centre and the point. Example: ToolEcc 80, ToolCircle
        /// 60, L 70 give acos(7700/11200) = acos(0.6875) ≈ 0.813 rad.
        /// </summary>
        public static double
        CalculateMueGenerating(TBevelFlankFitResult AFitParams, double ALength)
        {
            switch (AFitParams.FlankForm)
            {
                case TBevelFlankForm.bevStraight: return 0;
                case TBevelFlankForm.bevHelixContinous: return Math.Asin(AFitParams.ToolCircle / ALength);
                case TBevelFlankForm.bevArc: return Math.Acos((CommonMath.Sqr(AFitParams.ToolEcc) + CommonMath.Sqr(ALength) - CommonMath.Sqr(AFitParams.ToolCircle)) / 2.0 / ALength / AFitParams.ToolEcc);
                default: return 0;
            }
        }

        /// <summary>
        /// Rotation relative to the reference length: (generating angle at L minus Mue0) ×
        /// ConeCorrection / sin δb, signed by the helix direction. Example: helix with ToolCircle
        /// 30, L 60 and LRef 50 gives 0.5236 - 0.6435 = -0.1199, then / 0.4794 = -0.250 for
        /// ConeCorrection 1.
        /// </summary>
        public static double
        CalculateMue(TBevelFlankFitResult AFitParams, THelixDirection AHelixDirection, double ALength)
        {
            return AHelixDirection.AsDouble() * (CalculateMueGenerating(AFitParams, ALength) - AFitParams.Mue0) * AFitParams.ConeCorrection / Math.Sin(AFitParams.DeltaB);
        }

        /// <summary>
        /// Tool-related angle at L: 0 for straight, -asin(ToolCircle/L) for the helix, and the
        /// law-of-cosines angle at the tool centre for the arc. Other forms give 0.
        /// </summary>
        public static double
        CalculateBeta(TBevelFlankFitResult AFitParams, double ALength)
        {
            switch (AFitParams.FlankForm)
            {
                case TBevelFlankForm.bevStraight: return 0;
                case TBevelFlankForm.bevHelixContinous: return -Math.Asin(AFitParams.ToolCircle / ALength);
                case TBevelFlankForm.bevArc: return Math.Asin((CommonMath.Sqr(AFitParams.ToolCircle) + CommonMath.Sqr(ALength) - CommonMath.Sqr(AFitParams.ToolEcc)) / 2.0 / ALength / AFitParams.ToolCircle);
                default: return 0;
            }
        }
        #endregion

        #region Lead extraction and estimation from sparse data
        /// <summary>
        /// Extracts the lead and profile direction points
        /// AZOffset = move grid measurement toward z=0
        /// </summary>
        /// <param name="AFlankNominals"></param>
        /// <param name="AZOffset"></param>
        /// <param name="ALeadPoints"></param>
        /// <param name="AProfilePoints"></param>
        public static WorkpieceResult
        ExtractLead(TBevelFlankNominals AFlankNominals, double AZOffset, 
                    out List<TBevelPointResult> ALeadPoints, out List<TBevelPointResult> AProfilePoints)
        {
            // Both out lists are created first, so callers get empty lists and not null on every
            // return path.
            ALeadPoints = new List<TBevelPointResult>();
            AProfilePoints = new List<TBevelPointResult>();

            // Each grid point keeps its index in LGridPoints through LSphiGridIndex, so the sorted
            // spherical points can be mapped back to the original results.
            IList<TBevelPointResult> LGridPoints = AFlankNominals.Gridpoints;

            // Transform to spherical coordinates
            // x = R, y = cone angle, z = polar angle

            IList<TVector3D> LSphiPoints = new List<TVector3D>();
            // Runs parallel to LSphiPoints and must be reordered with it after each sort.
            List<int> LSphiGridIndex = new List<int>();

            // Set to the first valid point's polar angle. That point gets 0 and the others are
            // stored relative to it.
            double LPhiOffset = Double.NaN;
            // Holds component 1 of the spherical points, which is the cone angle and not the polar
            // angle.
            TInterval LPhiInterval = new TInterval();
            TInterval LRInterval = new TInterval();

            for (int i = 0; i < LGridPoints.Count; i++)
            {
                TVector3D LSphiPoint = new TVector3D();
                // Component 0 is the distance from the shifted origin (0, 0, AZOffset). Component
                // 1 is the cone angle from -Z about that origin. Component 2 is the polar angle
                // about Z.
                LSphiPoint[0] = (LGridPoints[i].XYZ + new TVector3D(0.0, 0.0, -AZOffset)).Norm;
                LSphiPoint[1] = Math.Atan2((CommonMath.Hypot (LGridPoints[i].XYZ[0], LGridPoints[i].XYZ[1])), -LGridPoints[i].XYZ[2] + AZOffset);
                LSphiPoint[2] = Math.Atan2(LGridPoints[i].XYZ[1], LGridPoints[i].XYZ[0]);

                // Points with a NaN radius are dropped entirely and get no index entry.
                if (!Double.IsNaN(LSphiPoint[0]))
                {
                    LRInterval.Expand(LSphiPoint[0]);
                    LPhiInterval.Expand(LSphiPoint[1]);

                    if (Double.IsNaN(LPhiOffset))
                    {
                        LPhiOffset = LSphiPoint[2];
                        LSphiPoint[2] = 0.0;
                    }
                    else
                        LSphiPoint[2] = CommonMath.Normalize2FirstValue(LSphiPoint[2] - LPhiOffset, 2.0 * Math.PI, 0.0);

                    LSphiPoints.Add(LSphiPoint);
                    LSphiGridIndex.Add(i);
                }
            }
            // Minimum number of points -- if too few, this is invalid
            if (LSphiPoints.Count < 3)
                return WorkpieceResult.EvaluationError;

            // A profile line is only taken when the cone angles span more than π/150 rad (1.2°).
            if (LPhiInterval.Length > Math.PI / 150.0)
            {
                // Gefahr von Oszillationen, daher mit dem Gnomen-Sort
                IList<int> LGnomeIndex = BevelSorter.GnomeSort(LSphiPoints, delegate(TVector3D point) { return point[0]; });
                LSphiPoints = BevelSorter.SortByIndex(LSphiPoints, LGnomeIndex);
                // ToList runs the Select over the old index list before the variable is replaced.
                LSphiGridIndex = LGnomeIndex.Select(LPos => LSphiGridIndex[LPos]).ToList();

                // Median of the set, not the mean of the interval
                double LRMean = LSphiPoints[LSphiPoints.Count / 2][0];
                // Initial half-width of the radius band: 1/50 of the radius span plus 0.10.
                // Example: a span of 20 gives 0.4 + 0.1 = 0.5.
                double LDR = LRInterval.Length / 50.0 + 0.10;
                // Not reset inside the loop. The band keeps its centre and only widens, so the
                // accumulated range equals the range of the current band.
                TInterval LPhiRange = new TInterval();
                int LCount = 0;
                List<int> LRCoordinatedPoints = new List<int>();
                do
                {
                    TInterval LRInt = new TInterval((LRMean - LDR), (LRMean + LDR));
                    LRCoordinatedPoints.Clear();
                    // If the median lies outside the radius interval, the band is centred on the
                    // interval mean instead.
                    if (!LRInterval.IsIncluding(LRMean, true))
                        LRInt = new TInterval(LRInterval.Mean - LDR, LRInterval.Mean + LDR);

                    for (int i = 0; i < LSphiPoints.Count; i++)
                    {
                        if (LRInt.IsIncluding(LSphiPoints[i][0], true))
                        {
                            LRCoordinatedPoints.Add(LSphiGridIndex[i]);
                            LPhiRange.Expand(LSphiPoints[i][1]);
                        }
                    }
                    // Widens the band by 1.5 each pass: 0.5, 0.75, 1.125, and so on.
                    LDR *= 1.5;
                    // Ends the search on the 252nd pass whatever the coverage.
                    if (LCount++ > 250)
                        break;
                } while (((LPhiRange.Length < 0.75 * LPhiInterval.Length)) &&
                    (LRCoordinatedPoints.Count < AFlankNominals.LineInterval.Length));

                // Adds the original grid result objects, not the spherical copies.
                foreach (int LIdx in LRCoordinatedPoints)
                    AProfilePoints.Add(LGridPoints[LIdx]);
            }

            // A lead line is only taken when the radius span exceeds 10 % of the mean radius.
            // Example: radii 40 to 60 give a span of 20, which is more than 5.
            if (LRInterval.Length > 0.1 * LRInterval.Mean)
            {
                // Gefahr von Oszillationen, daher mit dem Gnomen-Sort
                IList<int> LGnomeIndex = BevelSorter.GnomeSort(LSphiPoints, delegate(TVector3D point) { return point[1]; });
                LSphiPoints = BevelSorter.SortByIndex(LSphiPoints, LGnomeIndex);
                LSphiGridIndex = LGnomeIndex.Select(LPos => LSphiGridIndex[LPos]).ToList();

                double LPhiMean = LSphiPoints[LSphiPoints.Count / 2][1];
                // Initial half-width: 1/50 of the cone-angle span plus 0.25° in radians.
                double LDPhi = LPhiInterval.Length / 50.0 + 0.25 * Math.PI / 180.0;				// mindesintervall 0.25 Grad
                TInterval LRRange = new TInterval();
                int LCount = 0;

                do
                {
                    TInterval LPhiInt = new TInterval((LPhiMean - LDPhi), (LPhiMean + LDPhi));
                    // The lead list is rebuilt from scratch for each wider band.
                    ALeadPoints.Clear();
                    if (!LPhiInterval.IsIncluding(LPhiMean, true))
                        LPhiInt = new TInterval(LPhiInterval.Mean - LDPhi, LPhiInterval.Mean + LDPhi);

                    for (int i = 0; i < LSphiPoints.Count; i++)
                    {
                        if (LPhiInt.IsIncluding(LSphiPoints[i][1], true))
                        {
                            ALeadPoints.Add(LGridPoints[LSphiGridIndex[i]]);
                            LRRange.Expand(LSphiPoints[i][0]);
                        }
                    }
                    LDPhi *= 1.5;
                    if (LCount++ > 250)
                        break;

                } while (LRRange.Length < 0.75 * LRInterval.Length);
            }

            // Fails only when neither the profile nor the lead extraction produced a point.
            if (ALeadPoints.Count == 0 && AProfilePoints.Count == 0)
                return WorkpieceResult.InvalidNominalParameter;

            return WorkpieceResult.NoError;
        }

        public static WorkpieceResult
        EstimateFlankParameter(THelixDirection AHxDirection,
                                IList<TBevelPointResult> ALeadPoints,
                                TBevelFlankFitResult AFitResult)
        {
            WorkpieceResult LRes = WorkpieceResult.NoError;

            // Spherical coordinates about the origin without a Z offset: distance, cone angle from
            // -Z, and polar angle.
            TVector3D[] LLeadPoints = (from LPt in ALeadPoints
                                       let rho = LPt.XYZ.Norm
                                       let alpha = Math.Atan2(CommonMath.Hypot(LPt.XYZ[0], LPt.XYZ[1]), -LPt.XYZ[2])
                                       let phi = Math.Atan2(LPt.XYZ[1], LPt.XYZ[0])
                                       select new TVector3D(rho, alpha, phi)).ToArray();


            // Each lead point is rolled out into a plane. The polar angle is scaled by sin δb, as
            // when a cone of half-angle δb is developed, and the distance is used as the planar
            // radius.
            TVector2D[] LLeadXY = new TVector2D[LLeadPoints.Count()];
            TVector2D LMeanXY = new TVector2D(0, 0);
            // The largest distance later decides whether a fitted circle is too large to be
            // credible.
            double LMaxEcc = 0.0d;
            double LSIBeta0 = Math.Sin(AFitResult.DeltaB);

            for (int i = 0; i < LLeadPoints.Count(); i++)
            {
                LLeadXY[i][0] = LLeadPoints[i][0] * Math.Sin(LLeadPoints[i][2] * LSIBeta0);
                LLeadXY[i][1] = -LLeadPoints[i][0] * Math.Cos(LLeadPoints[i][2] * LSIBeta0);
                LMeanXY += LLeadXY[i];
                if (LLeadPoints[i][0] > LMaxEcc)
                    LMaxEcc = LLeadPoints[i][0];
            }

            LMeanXY /= LLeadXY.Count();

            // Lead points centered at the mean position
            TVector3D[] LLeadPointsT = new TVector3D[LLeadPoints.Count()];
            for (int i = 0; i < LLeadPoints.Count(); i++)
            {
                LLeadPointsT[i][0] = LLeadXY[i][0] - LMeanXY[0];
                LLeadPointsT[i][1] = LLeadXY[i][1] - LMeanXY[1];
                LLeadPointsT[i][2] = 1.0;
            }

            // Least squares circle fit
            double[,] LGram = new double[3, 3];
            double[] LCramer = new double[3];
            double[] LResult;

            for (int i = 0; i < LLeadPoints.Count(); i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        LGram[j, k] += LLeadPointsT[i][j] * LLeadPointsT[i][k];
                    }
                }
                // Each point adds v·vᵀ to the Gram matrix and -(x² + y²)·v to the right-hand side,
                // with v = (x, y, 1).
                LCramer[0] -= LLeadPointsT[i][0] * LLeadPointsT[i][0] * LLeadPointsT[i][0] + LLeadPointsT[i][0] * LLeadPointsT[i][1] * LLeadPointsT[i][1];
                LCramer[1] -= LLeadPointsT[i][0] * LLeadPointsT[i][0] * LLeadPointsT[i][1] + LLeadPointsT[i][1] * LLeadPointsT[i][1] * LLeadPointsT[i][1];
                LCramer[2] -= LLeadPointsT[i][0] * LLeadPointsT[i][0] + LLeadPointsT[i][1] * LLeadPointsT[i][1];
            }

            // A positive return from LUSolver.Solve is treated as a failed circle fit.
            if (LUSolver.Solve(LGram, LCramer, out LResult) > 0)
                LRes = WorkpieceResult.EvaluationError;
            else
            {
                // Radius = sqrt(D²/4 + E²/4 - F). The centre in centred coordinates is (-D/2,
                // -E/2), so ToolEcc is the distance of mean - (D, E)/2 from the developed apex.
                AFitResult.ToolCircle = Math.Sqrt(CommonMath.Sqr(LResult[0]) / 4.0 + CommonMath.Sqr(LResult[1]) / 4.0 - LResult[2]);
                AFitResult.ToolEcc = CommonMath.Hypot(LMeanXY[0] - LResult[0] / 2.0, LMeanXY[1] - LResult[1] / 2.0);

                // The curvature of the lead must match the helix direction
                if (LResult[0] > 0.0 && AHxDirection != THelixDirection.Left)
                    return WorkpieceResult.EvaluationError;
                else if (LResult[0] < 0.0 && AHxDirection != THelixDirection.Right)
                    return WorkpieceResult.EvaluationError;
            }

            // Circle fit failed or circle too large: fit a straight lead line by principal component
            if (LRes != WorkpieceResult.NoError || AFitResult.ToolCircle > 2.0 * LMaxEcc)
            {
                double[,] LGram2 = new double[2, 2];
                for (int i = 0; i < LLeadXY.Count(); i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        for (int k = 0; k < 2; k++)
                        {
                            LGram2[j, k] += LLeadPointsT[i][j] * LLeadPointsT[i][k];
                        }
                    }
                }

                // Principal axis of the centred points: ½·atan2(2·Sxy, Sxx - Syy).
                double LAlpha = Math.Atan2(2.0 * LGram2[0, 1], (LGram2[0, 0] - LGram2[1, 1])) / 2.0;
                TVector2D LPCX2 = new TVector2D(Math.Cos(LAlpha), Math.Sin(LAlpha));
                double LStd = 0.0;
                for (int i = 0; i < LLeadXY.Count(); i++)
                {
                    // Perpendicular distance of each centred point from the principal axis (2-D
                    // cross product with the axis direction).
                    double LDiff = LLeadPointsT[i][0] * LPCX2[1] - LLeadPointsT[i][1] * LPCX2[0];
                    LStd += CommonMath.Sqr(LDiff);
                }

                LStd = Math.Sqrt(LStd / LLeadXY.Count());
                // Accepts the line when the RMS deviation is below 0.002 times the distance of the
                // mean point from the apex. Example: a mean distance of 50 allows an RMS of 0.1.
                if (LStd < 0.002 * LMeanXY.Length)
                {
                    // Switches the fit to continuous helix. ToolCircle becomes the apex distance
                    // of the mean times sin of the line angle, and ToolEcc is set to NaN because
                    // that form does not use it.
                    AFitResult.FlankForm = TBevelFlankForm.bevHelixContinous;
                    AFitResult.ToolCircle = LMeanXY.Length * Math.Sin(LAlpha);
                    AFitResult.ToolEcc = Double.NaN;
                    LRes = WorkpieceResult.NoError;

                    // The sign of the slope must match the helix direction. On a mismatch the
                    // flank form and ToolCircle have already been changed.
                    if (LPCX2[0] * LPCX2[1] > 0.0 && AHxDirection != THelixDirection.Left)
                        return WorkpieceResult.InvalidNominalParameter;
                    else if (LPCX2[0] * LPCX2[1] < 0.0 && AHxDirection != THelixDirection.Right)
                        return WorkpieceResult.InvalidNominalParameter;
                }
            }
            // If the line test fails, LRes keeps the circle-fit outcome: EvaluationError after a
            // failed solve, otherwise NoError with the large circle kept.
            return LRes;
        }
        #endregion

        // Determines the foot point of a measured point on the nominal flank and its deviations
        public static WorkpieceResult
        Footpoint(TBevelFlankNominals ANominals, ref TBevelPointResult AFootpoint,
                  TBevelFlankFitResult AFitParams)
        {

            // Stays NoError; every failure leaves through an early return.
            WorkpieceResult LResult = WorkpieceResult.NoError;

            double LSIBeta0 = Math.Sin(AFitParams.DeltaB);
            double LCOBeta0 = Math.Cos(AFitParams.DeltaB);

            AFootpoint.FlankDirection = ANominals.Direction;

            // Start values from the measured position, corrected by the probe radius
            if ((AFootpoint.Status.TestOneFlag(StatusMask.Outside | StatusMask.Invalid) ||
                 AFootpoint.NominalXYZ.IsNaN))
            {

                // First guess uses the measured centre directly. The surface normal from this
                // guess is then used to step back by the probe radius to the contact point.
                AFootpoint.R = AFootpoint.XYZ.Norm;
                double LConeAngle = AFootpoint.XYZ.ConicalAngle;
                //Get the spiral angle from the cone angle
                AFootpoint.Alpha = AlphaAtCone(LConeAngle, AFitParams.DeltaB);
                CalculateSurfacepoint(ANominals.BaseNominals, ref AFootpoint, AFitParams);

                // Moves from the probe centre to the probe surface along the nominal normal. Alpha
                // and R are then recomputed from that contact estimate.
                TVector3D LPointOnTaster = AFootpoint.XYZ - AFootpoint.TasterRadius * AFootpoint.NominalUVW;

                LConeAngle = LPointOnTaster.ConicalAngle;
                AFootpoint.Alpha = AlphaAtCone(LConeAngle, AFitParams.DeltaB);
                AFootpoint.R = LPointOnTaster.Norm;
                AFootpoint.FlankDirection = ANominals.Direction;
            }

            // Without a valid nominal at the start values no iteration is possible.
            if (!CalculateSurfacepoint(ANominals.BaseNominals, ref AFootpoint, AFitParams))
                return WorkpieceResult.NotEnoughPoints;

            AFootpoint.ClearFlags(StatusMask.None);

            int LIt = 0;
            // Caps the number of iterations; reaching the cap without convergence is not reported
            // as an error.
            int LItMax = 200;

            // Corrections of the profile parameter and of the spiral length

            double LProfile;
            double LSpiral;

            do
            {
                // Residual from the nominal point to the measured point.
                TVector3D LDeltaXYZ = AFootpoint.XYZ - AFootpoint.NominalXYZ;

                // Removes the normal component, leaving the residual in the tangent plane.
                TVector3D LFootpointProjectedToSpiral = LDeltaXYZ - CommonMath.Dot(LDeltaXYZ, AFootpoint.NominalUVW) * AFootpoint.NominalUVW;

                // The part along the spiral normal, after taking out the profile-direction part,
                // is used directly as the step in R.
                LSpiral = CommonMath.Dot(LFootpointProjectedToSpiral - CommonMath.Dot(LFootpointProjectedToSpiral, AFootpoint.ProfileNormal) * AFootpoint.ProfileNormal, AFootpoint.SpiralNormal);

                // What remains is the displacement along the profile direction.
                TVector3D lxy = LFootpointProjectedToSpiral - LSpiral * AFootpoint.SpiralNormal;

                // Turns a displacement along the profile into an Alpha step: the profile tangent
                // length per unit Alpha is R·cos δb·sin(Alpha·sin δb) above the base cone and
                // R·sin δb inside it. The magnitude is held at or above 0.001, keeping the sign.
                // Example: Alpha 0.001 and δb 0.5 give 0.00042, which becomes 0.001.
                double LDivisor = Math.Sin(AFootpoint.Alpha * LSIBeta0) * LCOBeta0;
                if (Math.Abs(LDivisor) < 0.001)
                    LDivisor = Math.Sign(LDivisor) * 0.001;
                if (AFootpoint.Alpha <= 0.0)
                    LDivisor = LSIBeta0;

                LProfile = CommonMath.Dot(lxy, AFootpoint.ProfileNormal) / AFootpoint.R / LDivisor;

                // A positive Alpha that would overshoot below zero is stopped at 0. That keeps the
                // step from jumping across the base cone in one move.
                if (AFootpoint.Alpha > 0.0 && (AFootpoint.Alpha + LProfile < 0.0))
                    AFootpoint.Alpha = 0.0;
                else
                    AFootpoint.Alpha += LProfile;

                // R is kept positive: an overshoot halves it instead.
                if (AFootpoint.R + LSpiral < 0.0)
                    AFootpoint.R *= 0.5;
                else
                    AFootpoint.R += LSpiral;

                // A failed evaluation marks the point Outside, which ends the loop and the call.
                if (!CalculateSurfacepoint(ANominals.BaseNominals, ref AFootpoint, AFitParams))
                    AFootpoint.SetFlags(StatusMask.Outside);

                LIt++;
            } while ((Math.Abs(LProfile) + Math.Abs(LSpiral)) > 1.0E-7 && !(AFootpoint.Status.TestOneFlag(StatusMask.Outside | StatusMask.Invalid)) && (LIt < LItMax));

            if (AFootpoint.Status.TestOneFlag(StatusMask.Outside | StatusMask.Invalid))
            {
                return WorkpieceResult.NotEnoughPoints;
            }

            TVector3D LDelta = AFootpoint.XYZ - AFootpoint.NominalXYZ;

            // Normal deviation of the probe surface from the nominal flank: the centre distance
            // along the normal minus the probe radius.
            AFootpoint.FN = CommonMath.Dot(LDelta, AFootpoint.NominalUVW) - AFootpoint.TasterRadius;

            // The modification value is subtracted only when a modification exists and the fit
            // mode includes the FlankModification bit.
            if (ANominals.NominalFlankModification != null && (AFitParams.FitMode & BevelEvaluationMask.FlankModification) > 0)
            {
                AFootpoint.FC = ANominals.NominalFlankModification.Value(AFootpoint.Alpha, AFootpoint.R);
            }
            else
                AFootpoint.FC = 0.0;

            // FR keeps the raw normal deviation, FN becomes the deviation from the modified
            // nominal, and F starts equal to FR. Set_F_InDeviationDirection later reprojects F
            // from FN.
            AFootpoint.FR = AFootpoint.FN;
            AFootpoint.FN -= AFootpoint.FC;
            AFootpoint.F = AFootpoint.FR;

            return LResult;
        }
    }
}
