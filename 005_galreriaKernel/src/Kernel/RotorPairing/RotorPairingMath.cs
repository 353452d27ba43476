/*
 * Computes how a male and a female rotor sit against each other in one transverse section, using
 * nominal shapes plus measured normal deviations. PrepareDeviations lays a section's usable
 * measured points on one parameter axis across all teeth, and MapDeviation reads that list back by
 * bracketing and interpolation, so that OppositePoint can subtract the mating rotor's deviation
 * from a nominal gap. MinimumDistance searches the rotation angle for the smallest gap, and the
 * synchronisation methods repeatedly adjust the Offset of fit parameters they receive by ref until
 * that gap reaches zero. CalculateMinimumAxialDistance builds on the tooth-pair synchronisation to
 * lower the axis distance until the teeth just touch, and the last two methods convert tooth
 * positions into offsets and indices.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.RotorPairing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Zenlelio.DortaRa.InvoluteNX.Common;
    using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
    using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

    public static class RotorPairingMath
    {
        /// <summary>
        /// Largest distance, in unrolled spline-parameter units, at which MapDeviation copies the
        /// FN of a single neighbour when both bracketing deviations carry CalculationProblems;
        /// beyond it the value stays NaN or is interpolated.
        /// </summary>
        const double DISTANCE_GAP_POINT = 0.6;

        /// <summary>
        /// One measured deviation placed on the unrolled parameter axis; lists of these are sorted
        /// by mapParameter and searched by MapDeviation.
        /// </summary>
        public class TPointDeviation
        {
            /// <summary>
            /// Spline parameter T shifted by ToothIndex whole tooth ranges, so that the points of
            /// all teeth lie on one increasing axis.
            /// </summary>
            public double mapParameter;
            public double FN;
            public int ToothIndex;
            public StatusMask Status;
        }

        public static List<TPointDeviation> PrepareDeviations(TRotorTransverseSection ASection)
        {
            // Drops points for which TestOneFlag reports Invalid, Outside or CalculationProblems;
            // a null Points collection leaves rotorSection null.
            var  rotorSection = ASection.Points?.Where(pt => !pt.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems)).ToArray();

            List<TPointDeviation> deviations = new List<TPointDeviation>();

            // Missing points yield an empty list rather than null, so callers can always iterate
            // the result.
            if (rotorSection == null) return deviations;

#pragma warning disable CA1831 // Verwenden Sie die Eigenschaft "AsSpan" oder "AsMemory" anstelle von ElementAt für den Zugriff auf den Bereich.
            for (int i = 0; i < rotorSection.Count(); i++)
            {
                // Example: with SplineParameterEnd 10, a point on tooth 2 at T 3.5 gets
                // mapParameter 23.5, above every point of teeth 0 and 1.
                TPointDeviation deviation = new TPointDeviation()
                {
                    mapParameter = rotorSection[i].T + rotorSection[i].ToothIndex *  ASection.Nominals.Shape.SplineParameterEnd,
                    FN = rotorSection[i].FN,
                    ToothIndex = rotorSection[i].ToothIndex,
                    Status = rotorSection[i].Status,
                };

                deviations.Add(deviation);
            }
#pragma warning restore CA1831 // Verwenden Sie die Eigenschaft "AsSpan" oder "AsMemory" anstelle von ElementAt für den Zugriff auf den Bereich.

            // MapDeviation searches this order for the first entry at or above a target, so the
            // list must stay sorted ascending.
            deviations.SortAscending(pt => pt.mapParameter);

            return deviations;

        }

        /// <summary>
        /// Returns a copy of APoint whose FN is ARotor's measured deviation at the point's spline
        /// position, found between the two neighbouring deviations on the unrolled axis. The copy
        /// starts Invalid with FN NaN and becomes valid only once a number is found.
        /// </summary>
        public static TRotorPointResult MapDeviation(TRotorSectionDeviationShape ARotor, TRotorPointResult APoint, bool ACheckLocal = true)
        {
            TRotorPointResult result = new TRotorPointResult(APoint);

            result.ResetStatus(StatusMask.Invalid);
            result.FN = double.NaN;

            // Without measured data the rotor counts as nominal: zero deviation and a valid
            // status.
            if (ARotor.Deviations == null)
            {
                result.ResetStatus(StatusMask.None);
                result.FN = 0.0;

                return result;
            }

            // The target is built the same way as mapParameter in PrepareDeviations, after
            // NormalizeSplineParameter has adjusted T and ToothIndex.
            RotorMath.NormalizeSplineParameter(ARotor.Nominals, ref result);

            double t_target = result.T + result.ToothIndex * ARotor.Nominals.Shape.SplineParameterEnd;

            // q marks a wrap past the ends of the list: 1 when the target lies beyond the last
            // deviation, -1 when no entry lies below it; 0 means no wrap.
            int q = 0;

            // index is the first deviation at or above the target and supplies lowerPoint; index2,
            // found below, supplies upperPoint.
            int index = ARotor.Deviations.IndexOf(pt => pt.mapParameter >= t_target - 0.0);

            if (index == -1)
            {
                // Past the end, the first deviation one full revolution (Zz times
                // SplineParameterEnd) later brackets the target from above.
                if (t_target > ARotor.Deviations.Last().mapParameter)
                {
                    index = 0;
                    q = 1;
                }

                else return result;
            }

            int index2 = index;

            // Walks down from index to the nearest deviation strictly below the target; reaching
            // the start wraps to the last entry and, if no wrap happened yet, raises the target by
            // one revolution so the last entries can lie below it.
            do
            {
                if (index2 > 0)
                    index2--;
                else
                {
                    index2 = ARotor.Deviations.Count() - 1;

                    if (q == 0)
                    {
                        t_target += ARotor.Nominals.Zz * ARotor.Nominals.Shape.SplineParameterEnd;
                        q = -1;
                    }
                }
            }
            while (ARotor.Deviations[index2].mapParameter >= t_target - 0.0);

            if (index == -1 || index2 == -1) return result;

            TVector2D upperPoint = new TVector2D(ARotor.Deviations[index2].mapParameter, ARotor.Deviations[index2].FN);

            // Example with Zz 4 and SplineParameterEnd 10, one revolution being 40, and deviations
            // from 1.0 to 38.0: target 0.5 finds index 0, wraps to 38.0 with the target raised to
            // 40.5, then both drop by 40, so 0.5 lies between -2.0 and 1.0.
            if (q == -1)
            {
                upperPoint.X -= (ARotor.Nominals.Zz * ARotor.Nominals.Shape.SplineParameterEnd);

                t_target = t_target - ARotor.Nominals.Zz * ARotor.Nominals.Shape.SplineParameterEnd;
            }

            TVector2D lowerPoint = new TVector2D(ARotor.Deviations[index].mapParameter, ARotor.Deviations[index].FN);

            // Example for the other wrap with the same numbers: target 39 has no entry at or above
            // it, so the bracket becomes 38.0 below and 1.0 + 40 = 41.0 above.
            if (q == 1)
            {
                lowerPoint.X += (ARotor.Nominals.Zz * ARotor.Nominals.Shape.SplineParameterEnd);
            }

            // When both neighbours carry CalculationProblems, only the nearer neighbour's FN is
            // taken, and only if it lies within DISTANCE_GAP_POINT.
            if (ARotor.Deviations[index2].Status.TestOneFlag(StatusMask.CalculationProblems)
                && ARotor.Deviations[index].Status.TestOneFlag(StatusMask.CalculationProblems))
            {
                if (t_target - upperPoint.X < lowerPoint.X - t_target)
                {
                    if (t_target - upperPoint.X < DISTANCE_GAP_POINT)
                        result.FN = upperPoint.Y;
                }
                else if (lowerPoint.X - t_target < DISTANCE_GAP_POINT)
                    result.FN = lowerPoint.Y;

                // No neighbour close enough: with ACheckLocal the result stays Invalid with FN
                // NaN, otherwise the two neighbours are interpolated anyway.
                if (result.FN.IsNaN())
                {
                    if (ACheckLocal) return result;
                    result.FN = t_target.Interpolate(upperPoint, lowerPoint, false);
                }
            }
            else
                result.FN = t_target.Interpolate(upperPoint, lowerPoint, false);

            // The status becomes None only when a number was produced; a NaN from Interpolate
            // leaves it Invalid.
            if (!result.FN.IsNaN())
                result.ResetStatus(StatusMask.None);

            return result;
        }

        /// <summary>
        /// Finds the mating rotor's point opposite APoint from nominal geometry, then subtracts
        /// that rotor's measured deviation there, so FN holds the nominal gap minus the opposite
        /// deviation, with APoint's own FN already inside the transformed position. A NaN deviation
        /// makes FN NaN.
        /// </summary>
        public static TRotorPointResult OppositePoint(TRotorSectionDeviationShape AOpposite, TRotorPointResult APoint, double ADistance, double ARatio, TRotorFitResult ASectionParams, double ARotAngle, bool ACheckLocal = true, TRotorPointResult ALastPoint = null)
        {
            TRotorPointResult result = OppositeNominalPoint(AOpposite.Nominals, APoint, ADistance, ARatio, ASectionParams, ARotAngle, ACheckLocal, ALastPoint);

            var deviation = MapDeviation(AOpposite, result, ACheckLocal);

            result.FN -= deviation.FN;

            return result;
        }

        /// <summary>
        /// Moves APoint by its FN along its nominal normal, rotates it about Z by pi minus
        /// ARotAngle, adds the vector built from ADistance, and projects it onto the mating rotor's
        /// nominal surface. The mating rotor turns by ARotAngle / ARatio through its fit Offset,
        /// which couples the two rotations by the gear ratio.
        /// </summary>
        public static TRotorPointResult OppositeNominalPoint(TRotorNominals AOppositeNominals, TRotorPointResult APoint, double ADistance, double ARatio, TRotorFitResult ASectionParams, double ARotAngle, bool ACheckLocal = true, TRotorPointResult ALastPoint = null)
        {
            TVector3D expr = TMatrix3x3.RotMatZ(Math.PI - ARotAngle) * (APoint.NominalXYZ + (APoint.FN * APoint.NominalUVW)) + new TVector3D(ADistance);

            // A copy, so the caller's section parameters keep their Offset.
            TRotorFitResult pInDevoterParams = new TRotorFitResult(ASectionParams);
            pInDevoterParams.Offset -= ARotAngle / ARatio;

            TRotorPointResult result;
            // A previous result with zero TasterRadius serves as the start for Footpoint, skipping
            // EstimateFootpoint; MinimumDistance passes its best point here on each step.
            if (ALastPoint != null && ALastPoint.TasterRadius == 0.0)
                result = new TRotorPointResult(ALastPoint) { XYZ = expr };
            else
            {
                result = new TRotorPointResult(new TMeasuringPoint(expr, 0.0, StatusMask.None));
                result = RotorMath.EstimateFootpoint(AOppositeNominals, AOppositeNominals, 0, result, pInDevoterParams);

                // An estimate marked exactly Invalid returns without the Footpoint refinement.
                if (result.Status == StatusMask.Invalid)
                    return result;

            }

            RotorMath.Footpoint(AOppositeNominals, AOppositeNominals, result, pInDevoterParams);

            return result;
        }

        /// <summary>
        /// Line search over the rotation angle for the smallest FN from OppositePoint, starting at
        /// minus APoint's polar angle with AStep. An improving step is kept and repeated in the
        /// same direction; a worse or NaN step returns to the best angle and tries the other side,
        /// with equal size when the very first move fails and a quarter of the size otherwise,
        /// until the step is at most 1E-07.
        /// </summary>
        public static TRotorPointResult MinimumDistance(TRotorSectionDeviationShape AOpposite, TRotorPointResult APoint, double ADistance, double ARatio, TRotorFitResult ASectionParams, double AStep = 0.05, bool ACheckLocal = true)
        {
            double step = AStep;
            double rotAngle = -APoint.NominalXYZ.PolarAngle;

            TRotorPointResult value;
            TRotorPointResult minPoint = null;

            int ctr = 0;

            do
            {
                // minPoint is passed as the start point, so each evaluation begins from the best
                // foot point so far.
                value = OppositePoint(AOpposite, APoint, ADistance, ARatio, ASectionParams, rotAngle, ACheckLocal, minPoint);

                if (minPoint == null)
                {
                    // If the very first evaluation is Invalid the search stops and a default
                    // TRotorPointResult is returned.
                    if (value.Status == StatusMask.Invalid) break;

                    minPoint = new TRotorPointResult(value);
                }

                else if (!value.FN.IsNaN() && value.FN < minPoint.FN)
                {
                    minPoint = new TRotorPointResult(value);
                }
                else
                {
                    // Trace with AStep 0.05 from angle a: a+0.05 worse gives a-0.05 next; if that
                    // is worse too the step becomes 0.0125 and a+0.0125 is tried. From 0.05, about
                    // ten quarterings reach the 1E-07 limit.
                    rotAngle -= step;

                    if (ctr == 1)
                        step *= -1.0;
                    else step *= -0.25;
                }

                rotAngle += step;

                // After 102 evaluations the search gives up and returns its best point with FN NaN
                // as the failure marker.
                if (ctr++ > 100)
                {
                    minPoint.FN = double.NaN;
                    return minPoint;
                }

            }

            while (minPoint != null && Math.Abs(step) > 1E-07);

            if (minPoint == null) return new TRotorPointResult();

            return minPoint;
        }
        /// <summary>
        /// Turns the male rotor through AMaleParams.Offset until its surface just touches the
        /// female point AFemPt, returning the male point whose FN is the remaining gap. With an
        /// AStep above 0.001 the female point also moves along its flank, so the search seeks the
        /// female position with the smallest minimum gap. The Offset changes reach the caller
        /// through ref.
        /// </summary>
        public static TRotorPointResult CalculatePointSynchronisation(TRotorSectionDeviationShape AMale, TRotorSectionDeviationShape AFemale, double AxisDistance, double ARotationDirection, TRotorPointResult AFemPt, ref TRotorFitResult AMaleParams, TRotorFitResult AFemaleParams, double AStep = 0.0, bool ACheckLocal = true)
        {
            // pt4 is the female point including its own measured deviation and is used for every
            // later gap search.
            TRotorPointResult pt4 = MapDeviation(AFemale, AFemPt, ACheckLocal);
            TRotorPointResult value = OppositePoint(AMale, pt4, AxisDistance, AMale.Nominals.Zz / AFemale.Nominals.Zz, AMaleParams, -AFemPt.NominalXYZ.PolarAngle, ACheckLocal);
           
            if (value.FN.IsNaN())
                return new TRotorPointResult();

            // First correction turns the gap into an angle: FN divided by the normal's length and
            // by the radius. Example: FN 0.01 at radius 50 with a unit normal turns the male by
            // 0.0002 rad, signed by ARotationDirection.
            AMaleParams.Offset += (ARotationDirection * value.FN / value.NominalUVW.Radius / value.NominalXYZ.Radius);

            int num = 0;

            TRotorPointResult minFNPoint = MinimumDistance(AMale, pt4, AxisDistance, AMale.Nominals.Zz / AFemale.Nominals.Zz, AMaleParams, 0.05, ACheckLocal);
            if (minFNPoint == null)
                return new TRotorPointResult();

            // num2 is that angle scaled by the absolute Y part of the normal; the Offset updates
            // divide by the Y part again, which gives back the plain angle.
            double num2 = minFNPoint.FN / minFNPoint.NominalUVW.Radius / minFNPoint.NominalXYZ.Radius * Math.Abs(minFNPoint.NominalUVW.Y);

            TRotorPointResult pt5;
            do
            {
                pt5 = new TRotorPointResult(pt4);
                double num3 = num2;
                // Steps larger than 0.001 move the female point along its flank by AStep in T and
                // recompute its surface point and deviation.
                if (Math.Abs(AStep) > 0.001)
                {
                    pt4.T += AStep;
                    RotorMath.CalculateSurfacepoint(AFemale.Nominals, AFemale.Nominals, ref pt4, AFemaleParams);
                    pt4 = MapDeviation(AFemale, pt4, ACheckLocal);
                }
                minFNPoint = MinimumDistance(AMale, pt4, AxisDistance, AMale.Nominals.Zz / AFemale.Nominals.Zz, AMaleParams, 0.05, ACheckLocal);
                num2 = minFNPoint.FN / minFNPoint.NominalUVW.Radius / minFNPoint.NominalXYZ.Radius * Math.Abs(minFNPoint.NominalUVW.Y);
                // The gap grew: return to the previous female point, halve and reverse the step,
                // turn the male by the previous gap, and measure again.
                if (Math.Abs(AStep) > 0.001 && num2 > num3)
                {
                    pt4 = pt5;
                    AStep *= -0.5;
                    AMaleParams.Offset += ARotationDirection * num3 / Math.Abs(minFNPoint.NominalUVW.Y);
                    minFNPoint = MinimumDistance(AMale, pt4, AxisDistance, AMale.Nominals.Zz / AFemale.Nominals.Zz, AMaleParams, 0.05, ACheckLocal);
                    num2 = minFNPoint.FN / minFNPoint.NominalUVW.Radius / minFNPoint.NominalXYZ.Radius * Math.Abs(minFNPoint.NominalUVW.Y);
                }
                // Once the flank step is small, or the male has no deviations, each pass turns the
                // male by the current gap; while stepping on a male with deviations, the Offset
                // changes only after a reversal.
                if (!(Math.Abs(AStep) > 0.001) || AMale.Deviations == null)
                {
                    AMaleParams.Offset += ARotationDirection * num2 / Math.Abs(minFNPoint.NominalUVW.Y);
                }
                num++;
                // Marking the point Invalid after 250 passes ends the loop, and the result then
                // comes back with FN NaN.
                if (num > 250)
                {
                    minFNPoint.ResetStatus(StatusMask.Invalid);
                }
                // Done when the flank step is at most 0.01 and the gap at most 1E-06; the loop
                // also ends on any of the three failure flags.
                if (!(Math.Abs(AStep) > 0.01) && !(Math.Abs(minFNPoint.FN) > 1E-06))
                {
                    break;
                }
            }
            while (!minFNPoint.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems));
            if (minFNPoint.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems))
            {
                minFNPoint.FN = double.NaN;
            }

            return minFNPoint;
        }

        /// <summary>
        /// Nominal-only counterpart of CalculatePointSynchronisation: turns the female through
        /// AFemaleParams.Offset until its nominal surface touches AMalePt, repeating the angle
        /// correction FN / normal length / radius until the gap is at most 1E-06.
        /// </summary>
        public static TRotorPointResult CalculateNominalPointSynchronisation(TRotorNominals AFemaleNominals, double AxisDistance, double ARatio, double ARotationDirection, TRotorPointResult AMalePt, ref TRotorFitResult AFemaleParams)
        {
            TRotorPointResult  pointResult = OppositeNominalPoint(AFemaleNominals, AMalePt, AxisDistance, ARatio, AFemaleParams, -AMalePt.NominalXYZ.PolarAngle);
            
            if (pointResult.FN.IsNaN()) return new TRotorPointResult();

            AFemaleParams.Offset += ARotationDirection * pointResult.FN / pointResult.NominalUVW.Radius / pointResult.NominalXYZ.Radius;

            int ctr = 0;

            do
            {
                pointResult = OppositeNominalPoint(AFemaleNominals, AMalePt, AxisDistance, ARatio, AFemaleParams, -AMalePt.NominalXYZ.PolarAngle);

                AFemaleParams.Offset += ARotationDirection * pointResult.FN / pointResult.NominalUVW.Radius / pointResult.NominalXYZ.Radius;

                // Passes with ctr 0 to 91 run; the last of them sets Invalid, which ends the loop
                // and returns FN NaN.
                if (ctr++ > 90)
                    pointResult.ResetStatus(StatusMask.Invalid);
            }
            while (Math.Abs(pointResult.FN) > 1E-06 && !pointResult.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems));

            if (pointResult.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems))
                pointResult.FN = double.NaN;

            return pointResult;
        }

        /// <summary>
        /// Synchronises one female tooth with one male tooth and returns the resulting point with
        /// its gap. AFemPt gets AFemaleIndex and its surface point first; if that fails a default
        /// result is returned. The mode decides which rotor's Offset is adjusted and on which
        /// flanks, and both parameter sets are updated through ref.
        /// </summary>
        public static TRotorPointResult CalculateToothPairSynchronisation(RotorPairingSynchronisation ASyncMode, TRotorSectionDeviationShape AMale, TRotorSectionDeviationShape AFemale, double AxisDistance, TRotorPointResult AFemPt, int AFemaleIndex, int AMaleIndex, ref TRotorFitResult AMaleParams, ref TRotorFitResult AFemaleParams, bool ACheckLocal = true)
        {
            TRotorPointResult pointResult = new TRotorPointResult();
            TRotorNominals nominals = AFemale.Nominals;

            AFemPt.ToothIndex= AFemaleIndex;

            if (!RotorMath.CalculateSurfacepoint(nominals, nominals, ref AFemPt, AFemaleParams))
                return pointResult;

            switch (ASyncMode)
            {
                // Direct: a single contact on AFemPt's flank, with flank stepping starting at 0.5.
                case RotorPairingSynchronisation.Direct:
                    {
                        pointResult = CalculatePointSynchronisation(AMale, AFemale, AxisDistance,
                            AFemPt.FlankDirection.AsDouble(), AFemPt, ref AMaleParams, AFemaleParams, 0.5, ACheckLocal);
                        
                        TRotorPointResult tRotorPointResult = pointResult;
                        return tRotorPointResult;
                    }
                // ContourPoint: anchors on the first male nominal shape point flagged Pairing, on
                // tooth AMaleIndex, instead of on AFemPt.
                case RotorPairingSynchronisation.ContourPoint:
                    {
                        TRotorPointResult pointOnMale = new TRotorPointResult(
                            new TMeasuringPoint(TVector3D.NaN, 0.0, 0U));

                        TNominalShapePoint firstControlPoint = AMale.Nominals.Shape.Points.Find(pt => pt.Status.TestOneFlag(NominalMask.Pairing));
   
                        pointOnMale.T = firstControlPoint.SplineParameter;
                        pointOnMale.V = 0;
                        pointOnMale.ToothIndex = AMaleIndex;

                        RotorMath.CalculateSurfacepoint(AMale.Nominals, AMale.Nominals, ref pointOnMale, AMaleParams);

                        // A Gap on the control point becomes the male point's FN, and the female
                        // opposite point is computed for the current female Offset without any
                        // iteration.
                        if (!firstControlPoint.Gap.IsNaN())
                        {
                            pointOnMale.FN = firstControlPoint.Gap;
                           
                            pointResult = OppositeNominalPoint(AFemale.Nominals, pointOnMale, AxisDistance,
                                AMale.Nominals.Zz / AFemale.Nominals.Zz, AFemaleParams, -pointOnMale.NominalXYZ.PolarAngle);
                        }

                        else
                        {
                            // Without a Gap the roles swap: the female turns against the male
                            // point with the flank direction negated and no flank stepping, so
                            // AFemaleParams changes.
                            pointResult = CalculatePointSynchronisation(AFemale, AMale, AxisDistance, 
                                -pointOnMale.FlankDirection.AsDouble(), pointOnMale, ref AFemaleParams, AMaleParams, ACheckLocal: ACheckLocal);
                        }

                        if (pointResult.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems))
                            return pointResult;

                        // The result is tagged with the male tooth index.
                        pointResult.ToothIndex = pointOnMale.ToothIndex;

                        break;
                    }
                // Symmetric: synchronises on AFemPt's flank, then on the female point at the same
                // radius on the other flank, and leaves the male Offset halfway between the two
                // contact positions.
                case RotorPairingSynchronisation.Symmetric:
                    {
                        pointResult = CalculatePointSynchronisation(AMale, AFemale, AxisDistance,
                            AFemPt.FlankDirection.AsDouble(), AFemPt, ref AMaleParams, AFemaleParams, 0.5, ACheckLocal);
                        if (pointResult.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems))
                            return pointResult;

                        // Offset after the first contact, kept for the average.
                        double offset = AMaleParams.Offset;
                        // The other flank is chosen by mapping direction -1 to 1 and every other
                        // value to -1.
                        TRotorPointResult pFPoint = new TRotorPointResult(new TMeasuringPoint(TVector3D.NaN, 0.0, 0U))
                        {
                            T = AFemale.Nominals.Shape.FindParameterAtRadius(AFemPt.NominalXYZ.Radius,
                                (int)AFemPt.FlankDirection == -1 ? (TRotorFlankDirection)1 : (TRotorFlankDirection)(-1)),
                            V = 0,
                            ToothIndex = AFemPt.ToothIndex
                        };

                        RotorMath.CalculateSurfacepoint(AFemale.Nominals, AFemale.Nominals, ref pFPoint, AFemaleParams);

                        pFPoint = CalculatePointSynchronisation(AMale, AFemale, AxisDistance,
                            pFPoint.FlankDirection.AsDouble(), pFPoint, ref AMaleParams, AFemaleParams, 0.5, ACheckLocal);
                        if (pFPoint.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems))
                            return pFPoint;

                        // The returned gap is measured at AFemPt with the Offset from the second
                        // contact, before the averaging below.
                        AFemPt = MapDeviation(AFemale, AFemPt, ACheckLocal);
                        pointResult = OppositePoint(AMale, AFemPt, AxisDistance, AMale.Nominals.Zz/AFemale.Nominals.Zz, AMaleParams, -AFemPt.NominalXYZ.PolarAngle, ACheckLocal);
                        // Example: first contact Offset 0.10 rad and second 0.14 rad leave 0.12
                        // rad.
                        AMaleParams.Offset = 0.5 * (AMaleParams.Offset + offset);
                        break;
                    }
                // FreeSymmetric runs the same steps as Symmetric.
                case RotorPairingSynchronisation.FreeSymmetric:
                    {
                        pointResult = CalculatePointSynchronisation(AMale, AFemale, AxisDistance, 
                            AFemPt.FlankDirection.AsDouble(), AFemPt, ref AMaleParams, AFemaleParams, 0.5, ACheckLocal);
                        
                        if (pointResult.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems))
                            return pointResult;

                        double offset = AMaleParams.Offset;
                        TRotorPointResult pFPoint = new TRotorPointResult(new TMeasuringPoint(TVector3D.NaN, 0.0, 0U))
                        {
                            T = AFemale.Nominals.Shape.FindParameterAtRadius(AFemPt.NominalXYZ.Radius,
                                (int)AFemPt.FlankDirection == -1 ? (TRotorFlankDirection)1 : (TRotorFlankDirection)(-1)),
                            V = 0,
                            ToothIndex = AFemPt.ToothIndex
                        };

                        RotorMath.CalculateSurfacepoint(AFemale.Nominals, AFemale.Nominals, ref pFPoint, AFemaleParams);

                        pFPoint = CalculatePointSynchronisation(AMale, AFemale, AxisDistance, 
                            pFPoint.FlankDirection.AsDouble(), pFPoint, ref AMaleParams, AFemaleParams, 0.5, ACheckLocal);
                        if (pFPoint.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems))
                            return pFPoint;

                        AFemPt = MapDeviation(AFemale, AFemPt, ACheckLocal);
                        pointResult = OppositePoint(AMale, AFemPt, AxisDistance, AMale.Nominals.Zz / AFemale.Nominals.Zz, AMaleParams, -AFemPt.NominalXYZ.PolarAngle, ACheckLocal);
                        AMaleParams.Offset = 0.5 * (AMaleParams.Offset + offset);
                        break;
                    }
            }

            return pointResult;
        }

        /// <summary>
        /// Finds the axis distance at which the male and female teeth just touch, working on copies
        /// of both fit parameters so the caller's values stay unchanged. It starts from the gap at
        /// the male tip, then alternates symmetric tooth synchronisation with lowering AxisDistance
        /// by the smallest remaining gap near the tip, and returns NaN if the last synchronisation
        /// carries a failure flag.
        /// </summary>
        public static double CalculateMinimumAxialDistance(TRotorSectionDeviationShape AMale, TRotorSectionDeviationShape AFemale, double AxisDistance, TRotorFlankDirection ACoastDirection,
            int AMaleToothIndex, int AFemaleToothIndex, TRotorFitResult AMaleParams, TRotorFitResult AFemaleParams, bool ACheckLocal = true)
        {
            TRotorFitResult sectionParamsMale = new TRotorFitResult(AMaleParams);
            TRotorFitResult sectionParamsFem = new TRotorFitResult(AFemaleParams);

            // Male point at the tip radius RMax, flank direction 0, on the chosen male tooth.
            TRotorPointResult pointMale = new TRotorPointResult(new TMeasuringPoint(TVector3D.Zero, 0.0, 0U))
            {
                T = AMale.Nominals.Shape.FindParameterAtRadius(AMale.Nominals.Shape.RMax, 0),
                V = 0,
                ToothIndex = AMaleToothIndex
            };

            RotorMath.CalculateSurfacepoint(AMale.Nominals, AMale.Nominals, ref pointMale, sectionParamsMale);

            pointMale = MapDeviation(AMale, pointMale, ACheckLocal);
            TRotorPointResult pointResult = OppositePoint(AFemale, pointMale, AxisDistance, AFemale.Nominals.Zz / AMale.Nominals.Zz, sectionParamsFem, -pointMale.NominalXYZ.PolarAngle, ACheckLocal);
            if (pointResult.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems))
                return double.NaN;

            pointResult = MinimumDistance(AFemale, pointMale, AxisDistance, AFemale.Nominals.Zz / AMale.Nominals.Zz, sectionParamsFem, 0.05, ACheckLocal);

            if (pointResult.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems))
                return double.NaN;

            // The normal gap becomes a shift along X by dividing by the absolute X part of the
            // normal; only half of it is removed before the loop.
            double diff = pointResult.FN / Math.Abs(pointResult.NominalUVW.X);
            AxisDistance -= 0.5 * diff;

            // Female start point on the ACoastDirection flank at the reference radius; every
            // synchronisation pass reuses it.
            TRotorPointResult pointFemTooth = new TRotorPointResult()
            {
                T = AFemale.Nominals.Shape.FindParameterAtRadius(AFemale.Nominals.ReferenceRadius, ACoastDirection),
                V = 0,
                ToothIndex = AFemaleToothIndex,
            };

            RotorMath.CalculateSurfacepoint(AFemale.Nominals, AFemale.Nominals, ref pointFemTooth, sectionParamsFem);

            pointFemTooth = MapDeviation(AFemale, pointFemTooth, ACheckLocal);


            TRotorPointResult errorPoint;
            int cnt = 0;
            bool retry;

            do
            {
                retry = false;
                errorPoint = CalculateToothPairSynchronisation(RotorPairingSynchronisation.Symmetric, AMale, AFemale, AxisDistance,
                    pointFemTooth, AFemaleToothIndex, AMaleToothIndex, ref sectionParamsMale, ref sectionParamsFem, ACheckLocal);

                // A failure or a negative gap means overlap: half the last correction is added
                // back to AxisDistance, and the pass is retried while the shared counter stays at
                // most 20.
                if (errorPoint.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems)
                   || errorPoint.FN < 0.0)
                {
                    diff *= 0.5;
                    AxisDistance += diff;
                    retry = ++cnt <= 20;
                    continue;
                }

                // After a good synchronisation the male tip is recomputed with the new male Offset
                // and its smallest gap measured.
                RotorMath.CalculateSurfacepoint(AMale.Nominals, AMale.Nominals, ref pointMale, sectionParamsMale);

                pointMale = MapDeviation(AMale, pointMale, ACheckLocal);

                pointResult = MinimumDistance(AFemale, pointMale, AxisDistance, AFemale.Nominals.Zz / AMale.Nominals.Zz, sectionParamsFem, 0.05, ACheckLocal);

                diff = pointResult.FN / Math.Abs(pointResult.NominalUVW.X);

                List<double> valList = new List<double>();

                double splPEnd = AMale.Nominals.Shape.SplineParameterEnd;

                // Samples 100 male points around the tip, T from -50 to 49 hundredths of
                // SplineParameterEnd away; with SplineParameterEnd 10 that is T-5.0 to T+4.9 in
                // steps of 0.1. Invalid or NaN samples are skipped.
                for (int i = (-1) * 50; i < 50; i++)
                {
                    TRotorPointResult pointOnMale = new TRotorPointResult(new TMeasuringPoint(TVector3D.Zero, 0.0, 0U))
                    {
                        T = pointMale.T + (double)i * (splPEnd / 100),
                        V = 0,
                        ToothIndex = AMaleToothIndex,
                    };

                    RotorMath.CalculateSurfacepoint(AMale.Nominals, AMale.Nominals, ref pointOnMale, sectionParamsMale);

                    pointOnMale = MapDeviation(AMale, pointOnMale, ACheckLocal);

                    TRotorPointResult pointResult2 = MinimumDistance(AFemale, pointOnMale, AxisDistance, AFemale.Nominals.Zz / AMale.Nominals.Zz, sectionParamsFem, 0.05, ACheckLocal);

                    if (pointResult2.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems) || pointResult2.FN.IsNaN())
                        continue;

                    valList.Add(pointResult2.FN / Math.Abs(pointResult2.NominalUVW.X));
                }

                // The correction is the smallest gap of tip and samples; if no sample was valid it
                // is NaN, which makes AxisDistance NaN and, without a retry, ends the loop.
                diff = valList.Count == 0 ? double.NaN : Math.Min(diff, valList.Min());

                AxisDistance -= diff;
                cnt++;

                // After more than 20 passes the Invalid flag ends the loop and the result is NaN.
                if (cnt > 20)
                {

                    errorPoint.ResetStatus(StatusMask.Invalid);
                }
            }
            while (retry || (Math.Abs(diff) > 1E-05 && !errorPoint.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems)));

            if (errorPoint.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outside | StatusMask.CalculationProblems))
                AxisDistance = double.NaN;

            return AxisDistance;
        }

        /// <summary>
        /// Turns the start Offset back by whole tooth pitches: AActualPosition modulo ATeethNumber
        /// times 2 pi / ATeethNumber, signed by ADirection, then normalised. Example: 5 teeth,
        /// position 7, direction 1 subtracts 2/5 of a turn, 0.8 pi. A negative position keeps its
        /// sign under % in C#, so -1 adds one pitch.
        /// </summary>
        public static TRotorFitResult CalculateFitPosition(TRotorFitResult AStartParams, int AActualPosition, int ATeethNumber, double ADirection)
        {
            TRotorFitResult tRotorFitResult = new TRotorFitResult(AStartParams);

            tRotorFitResult.Offset = CommonMath.NormalizeAngle(AStartParams.Offset - ADirection * (double)(AActualPosition % ATeethNumber) / (double)ATeethNumber * 2.0 * Math.PI);

            return tRotorFitResult;
        }

        /// <summary>
        /// Maps a position to a tooth index: when the counting direction equals ARotation, compared
        /// exactly as doubles, the position is taken modulo AZz, otherwise it is mirrored. Example
        /// with AZz 5: position 2 mirrors to 3, position 7 to (-2 + 5) % 5 = 3, and 0 stays 0. Only
        /// the mirrored branch is forced non-negative; -1 on the direct branch stays -1.
        /// </summary>
        public static int PairingToothIndex(RotationDirection ACountingDirection, double ARotation, int APosition, int AZz)
        {
           return ACountingDirection.AsDouble() == ARotation ? APosition % AZz : ((AZz - APosition) % AZz + AZz) % AZz;
        }
    }
}
