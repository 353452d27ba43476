/*
 * Evaluates one transverse section of gear measuring points. The measuring points are wrapped as
 * gauge point results, and a flank diameter band is estimated from per-pitch maximum and minimum
 * radii; points outside the band are flagged as temporary tip or root. If the nominals carry no
 * phi0, one is estimated from those flags. Each point then gets a tooth index and a flank side,
 * and the fit runs twice, the second time after clearing all statuses, before phi0 and the tooth
 * angle are stored. The two interface methods read the evaluated _Points and Nominals.Phi0, so
 * they depend on DoBasicEvaluation having run.
 */
using System;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using MSXML2;

using static Zenlelio.DortaRa.InvoluteNX.Common.TPointStatus;
using static Zenlelio.DortaRa.InvoluteNX.Common.CommonMath;
using static Zenlelio.DortaRa.InvoluteNX.Common.InternalExternalExtension;
using static Zenlelio.DortaRa.InvoluteNX.Common.CountingTypeExtension;
using static System.Math;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
    /// <summary>
    /// Holds the section's points in the inherited _Points array and serves them per tooth and
    /// flank, or as single tip or root circle points.
    /// </summary>
    public class TGearTransverseSection : TCommonRootPointResultsObject<TGaugePointResult>, IGetFlankPoints, IGetCirclePoints
    {
        /// <summary>
        /// Assigned once in the constructor, but DeterminePhi0 writes Phi0 back into this shared
        /// object, and EnumeratePoints and IGetCirclePoints.GetPoints later read that value.
        /// </summary>
        protected TGearNominals Nominals { get; private set; }

        /// <summary>
        /// diameter interval of the flank points that take part in the fit
        /// </summary>
        public TInterval FlankDiameterInterval { get; protected set; }

        public TGaugeFit GaugeFitMode { get; protected set; }

        public TGaugeFitOption GaugeFitOptions { get; protected set; }

        /// <summary>
        /// Set only after the second fit succeeds; until then it keeps its default of zero, as does
        /// Phi0 below.
        /// </summary>
        public double ToothAngle { get; protected set; }

        public double Phi0 { get; protected set; }

        public TGearTransverseSection(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TGearNominals ANominals, string AName = "transverse_section")
            : base(AWorkpiece, AObjectManager, AName)
        {
            Nominals = ANominals;
        }

        /// <summary>
        /// The argument, when not NaN, overrides Nominals.Phi0; if both are NaN no point is touched
        /// and EvaluationError is returned.
        /// </summary>
        protected WorkpieceResult EnumeratePoints(double APhi0 = Double.NaN)
        {
            double LPhi0 = Nominals.Phi0;
            if (!APhi0.IsNaN())
            {
                LPhi0 = APhi0;
            }
            if (LPhi0.IsNaN()) return WorkpieceResult.EvaluationError;

            foreach (TGaugePointResult point in _Points)
            {
                // Tooth index comes from the polar angle and the height component of the point.
                point.ToothIndex = Nominals.CalculateCountingIndex(point.XYZ.PolarAngle, point.XYZ[2]);
                // The point's counting angle minus the nominal angle of its tooth is normalized,
                // then scaled by the internal/external and teeth/gaps factors; a positive product
                // gives Left, zero or negative gives Right.
                if ((CountingAngle(point.XYZ) - (LPhi0 + point.ToothIndex * Nominals.AngularDirection * Nominals.Pitch)).NormalizeAngle(true) * Nominals.InternalExternal.AsDouble() * Nominals.TeethCountingGaps.AsDouble() > 0)
                {
                    point.FlankDirection = TFlankDirection.Left;
                }
                else
                {
                    point.FlankDirection = TFlankDirection.Right;
                }
            }
            return WorkpieceResult.NoError;
        }
        /// <summary>
        /// Removes the helical twist at height z so points at different heights share one angle;
        /// e.g. tan(Betabn) = 0.2, z = 10, Rb = 50 subtracts 0.04 rad, and at z = 0 the polar angle
        /// is returned unchanged.
        /// </summary>
        protected double CountingAngle(TVector3D point)
        {
            return point.PolarAngle - Tan(Nominals.Betabn) * point[2] / Nominals.Rb;
        }
        /// <summary>
        /// Only forwards the base result; a failing base copy is returned as is.
        /// </summary>
        protected override WorkpieceResult DoCopyPoints(ITransformation ATransformation)
        {
            WorkpieceResult LWorkpieceResult;
            if ((LWorkpieceResult = base.DoCopyPoints(ATransformation)).IsNotOK()) return LWorkpieceResult;
            return WorkpieceResult.NoError;
        }
        /// <summary>
        /// When there are no measuring points, the estimation block is skipped and the fit runs on
        /// the current _Points with the current FlankDiameterInterval.
        /// </summary>
        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            double LBetabn, LBetab;
            TInterval LSectionAngle;

            if (MeasuringPoints.Count > 0)
            {
                // Tooth index -1 and Left are placeholders; EnumeratePoints overwrites both before
                // any fit.
                _Points = MeasuringPoints.Select(item => new TGaugePointResult(new TInvolutePointResult(item), -1, TFlankDirection.Left)).ToArray();
                // Starts from the nominal root and tip diameters; the measured estimates below can
                // only narrow this band.
                FlankDiameterInterval = new TInterval(2 * Nominals.RootRadius, 2 * Nominals.TipRadius);
                FlankDiameterInterval.Normalize();
                // lt. ASME BS B1.19 section 9.2.3.6
                // Identify the maximum diameter of all stored gear tooth profiles. The tip diameter DT is this value.
                double r_tip = _Points.Max(item => item.XYZ.Radius);
                // Starting tip diameter is the largest measured one; the per-pitch maxima below
                // can only lower it.
                double LTipDiameter = 2 * r_tip;
                // The point with the largest radius anchors the pitch windows, so window 0 is
                // centered on a tip.
                TGaugePointResult point_tip = _Points.Find(item => item.XYZ.Radius == r_tip);
                // Identify the minimum diameter of all stored gear tooth profiles.
                double LRootDiameter = 2 * _Points.Min(item => item.XYZ.Radius);
                // Identify the minimum stored profile diameter for each pitch interval in the left-right pattern.That is the form diameter for that pitch interval.

                // Identify the boundaries of each pitch interval.
                int LDiameterArraySize = (int)Floor(Nominals.Zz);
                double[] ArrayMin=new double[LDiameterArraySize];
                double[] ArrayMax = new double[LDiameterArraySize];
                foreach (var item in _Points) // calcualte all polar angles once to void lots of overhead arctan(y/x)
                {
                    // F caches the polar angle so the nested loop below reads it instead of
                    // recomputing it per window.
                    item.F = item.XYZ.PolarAngle;
                }
                // Identify the maximum form diameter of all of the pitch interval form-diameter patterns. That is the form diameter at that pitch interval.
                // Identify the minimum diameter of all of the pitch interval form-diameter patterns.
                for (int LPitchIndex = 0; LPitchIndex < LDiameterArraySize; LPitchIndex++)
                {
                    // E.g. tip point at 0.1 rad and pitch 0.2 gives window 0 as [0.0, 0.2] and
                    // window 1 as [0.2, 0.4]; each is centered on a tooth tip.
                    var pitch_interval_lower_limit = point_tip.XYZ.PolarAngle - 0.5 * Nominals.Pitch + LPitchIndex * Nominals.Pitch;
                    var pitch_interval_upper_limit = point_tip.XYZ.PolarAngle + 0.5 * Nominals.Pitch + LPitchIndex * Nominals.Pitch;
                    // The copy moved by half a pitch is used for the minimum, so it is centered
                    // between tips, where the root lies.
                    var pitch_interval_lower_limit_shift = new TInterval(pitch_interval_lower_limit, pitch_interval_upper_limit).Shift(0.5 * Nominals.Pitch);
                    // Infinite start values mark windows that receive no point; the reduction loop
                    // below skips them.
                    ArrayMin[LPitchIndex] = Double.PositiveInfinity;
                    ArrayMax[LPitchIndex] = Double.NegativeInfinity;
                    for (int LPointIndex = 0; LPointIndex < _Points.Length; LPointIndex++)
                    {
                        // Brings the cached angle into a 2π range tied to the window's upper
                        // limit, so windows crossing the angle wrap still catch their points.
                        double u_refPoint = _Points[LPointIndex].F.Normalize2FirstValue(2 * PI, pitch_interval_upper_limit);
                        if (u_refPoint.IsInInterval(new TInterval(pitch_interval_lower_limit, pitch_interval_upper_limit)))
                        {
                            if (_Points[LPointIndex].XYZ.Radius > ArrayMax[LPitchIndex])
                            {
                                ArrayMax[LPitchIndex] = _Points[LPointIndex].XYZ.Radius;
                            }
                        }
                        if (u_refPoint.IsInInterval(pitch_interval_lower_limit_shift))
                        {
                            if (_Points[LPointIndex].XYZ.Radius < ArrayMin[LPitchIndex])
                            {
                                ArrayMin[LPitchIndex] = _Points[LPointIndex].XYZ.Radius;
                            }
                        }
                    }
                }
                // flank interval:
                //     Identify the minimum of the maximum form diameters. That is the tip diameter DiTip.
                //     Identify the maximum of the minimum form diameters. That is the root diameter.
                for (int pitch = 0; pitch < LDiameterArraySize; pitch++)
                {
                    if (!ArrayMax[pitch].IsInfinityOrNaN())
                    {
                        // Tip is the smallest of the per-window maxima and root the largest of the
                        // per-window minima; e.g. maxima radii 50.1, 49.9 and 50.0 give a tip
                        // diameter of 99.8.
                        LTipDiameter = Min(LTipDiameter, 2 * ArrayMax[pitch]);
                    }
                    if (!ArrayMin[pitch].IsInfinityOrNaN())
                    {
                        LRootDiameter = Max(LRootDiameter, 2 * ArrayMin[pitch]);
                    }
                }

                // Clamps the band to the nominal limits, so a measured estimate never widens it.
                FlankDiameterInterval.Start = Max(FlankDiameterInterval.Start, LRootDiameter);
                FlankDiameterInterval.End = Min(FlankDiameterInterval.End, LTipDiameter);
                // A negative spread of one tenth of the length narrows the band, keeping the fit
                // away from its edges.
                FlankDiameterInterval.Spread(-0.1 * FlankDiameterInterval.Length);

                foreach (var point in _Points)
                {
                    // Radius is compared with half the diameter limit; points beyond the band get
                    // Outside plus TempTip or TempRoot, which DeterminePhi0 relies on.
                    if (point.XYZ.Radius > 0.5 * FlankDiameterInterval.End)
                    {
                        point.ResetStatus(StatusMask.Outside | StatusMask.TempTip);
                    }
                    if (point.XYZ.Radius < 0.5 * FlankDiameterInterval.Start)
                    {
                        point.ResetStatus(StatusMask.Outside | StatusMask.TempRoot);
                    }
                }
                if (Nominals.Phi0.IsNaN())
                {
                    // Needs the TempTip and TempRoot flags set just above; a failure ends the
                    // evaluation with that result.
                    WorkpieceResult LWorkpieceResult = DeterminePhi0();
                    if (LWorkpieceResult != WorkpieceResult.NoError)
                    {
                        return LWorkpieceResult;
                    }
                }

                // First assignment of tooth index and flank side, using the nominal or just
                // estimated phi0.
                if (EnumeratePoints().IsNotOK())
                {
                    return WorkpieceResult.EvaluationError;
                }
                {
                    // Counts points carrying neither Skip nor Invalid, only for the log entry.
                    int lcount = _Points.Where(item => ! item.Status.TestOneFlag(StatusMask.Skip| StatusMask.Invalid)).Count();
                    // adding Logging Hint
                    Workpiece.Logger?.Info(lcount.ToString() + " Flankenpunkte zur Einpassung");
                }
            }

            LBetabn = Nominals.Rb;
            LBetab = Nominals.Betabn;
            LSectionAngle = TInterval.Infinity; // open interval
            GaugeFitMode = TGaugeFit.ConditionGauss | TGaugeFit.ConditionGauss;
            GaugeFitOptions = TGaugeFitOption.ParamTA | TGaugeFitOption.Position;
            double LPhi0;
            double LToothAngle;
            TVector3D LVector3D;
            // First fit; an error is logged with its message and GUID and its result returned.
            if (KernelMath2.PassVerzahnung(ref _Points, FlankDiameterInterval, LSectionAngle, GaugeFitMode, GaugeFitOptions, Nominals, out LBetabn, out LBetab, out LPhi0, out LToothAngle, out LVector3D, out _) is TErrorInfo LErrorInfo)
            {
                Workpiece.Logger?.Error(LErrorInfo.Message + " GUID: " + LErrorInfo.GUID);
                return LErrorInfo.WorkpieceResult;
            }
            // Reassigns tooth indices and flank sides with the fitted phi0, so the second fit
            // groups points by the fitted position rather than the estimate.
            if (EnumeratePoints(LPhi0).IsNotOK())
            {
                return WorkpieceResult.EvaluationError;
            }
            for (int n = 0; n < _Points.Length; n++)
            {
                // Clears every status, including the Outside and temporary tip and root flags set
                // during estimation.
                _Points[n].ResetStatus(StatusMask.None);
            }

            // Second fit; an error here is returned without logging, and ToothAngle, Phi0 and the
            // results node stay unchanged.
            if (KernelMath2.PassVerzahnung(ref _Points, FlankDiameterInterval, LSectionAngle, GaugeFitMode, GaugeFitOptions, Nominals, out LBetabn, out LBetab, out LPhi0, out LToothAngle, out LVector3D, out _) is TErrorInfo LErrorInfo2)
            {
                return LErrorInfo2.WorkpieceResult;
            }
            else
            {
                ToothAngle = LToothAngle;
                Phi0 = LPhi0;
                ResultsNode.SetValue("phi0", LPhi0);
                ResultsNode.SetValue("tooth_angle", ToothAngle);
                return WorkpieceResult.NoError;
            }
        }

        // We determine phi0 from the estimated tip and root circle.
        // We look for the center of the gap between root of the left and right flank
        // and the tip of the left and right flank.
        protected WorkpieceResult DeterminePhi0()
        {
            // Both indexes are first occurrences in array order; the method treats _Points as an
            // ordered scan.
            int LLastLeftFlankIndex = _Points.IndexOf(item => item.Status.TestOneFlag(StatusMask.TempTip));
            int LLastRightFlankIndex = _Points.IndexOf(item => item.Status.TestOneFlag(StatusMask.TempRoot));
            // Fails when either flag is absent or both searches hit the same point.
            if (LLastLeftFlankIndex == LLastRightFlankIndex
                || LLastLeftFlankIndex == -1 || LLastRightFlankIndex == -1) return WorkpieceResult.EvaluationError;

            // Only the run that starts earlier is extended to its last consecutive flagged point;
            // the other index stays at its first point, so the search range below lies between the
            // two runs.
            if (LLastLeftFlankIndex < LLastRightFlankIndex)
            {
                for (int i = LLastLeftFlankIndex; i < _Points.Length; i++)
                {
                    if (!_Points[i].Status.TestOneFlag(StatusMask.TempTip)) break;
                    LLastLeftFlankIndex = i;
                }
            }
            else
            {
                for (int i = LLastRightFlankIndex; i < _Points.Length; i++)
                {
                    if (!_Points[i].Status.TestOneFlag(StatusMask.TempRoot)) break;
                    LLastRightFlankIndex = i;
                }
            }

            // search for the closet neighbourness of (dLowerLevel + dUpperLevel) * 0.5
            double LReferenceDiameter = FlankDiameterInterval.Mean * 0.5;
            int LReferenceIndex = -1;
            double LdeltaRofR = Double.PositiveInfinity;

            // Picks the point whose radius is closest to the middle of the flank band; the mean
            // diameter is halved to compare radii.
            for (int i = Min(LLastLeftFlankIndex, LLastRightFlankIndex) + 1; i < Max(LLastLeftFlankIndex, LLastRightFlankIndex); i++)
            {
                if (Abs(_Points[i].XYZ.Radius - LReferenceDiameter) < LdeltaRofR)
                {
                    LReferenceIndex = i;
                    LdeltaRofR = Abs(_Points[i].XYZ.Radius - LReferenceDiameter);
                }
            }
            // No point lies between the two runs, e.g. when they are adjacent.
            if (LReferenceIndex == -1) return WorkpieceResult.EvaluationError;
            // The reference point's counting angle is the origin of the pitch windows below.
            double offsetangle = CountingAngle(_Points[LReferenceIndex].XYZ);

            // LDiameterArraySize is the smallest integer not smaller than Nominals.Zz,
            // so that gears with a non-integer number of teeth are indexed correctly.
            //   e.g: Zz = 48.0 => LDiameterArraySize = 48 
            //   e.g: Zz = 48.9 => LDiameterArraySize = 49

            int LDiameterArraySize = Nominals.Zz.RoundUp();
            double[] LMax = new double[LDiameterArraySize];
            double[] LMin = new double[LDiameterArraySize];
            double delta_left = 0, delta_right = 0;
            // Identify the maximum form diameter in each pitch interval.
            for (int LIndex = 0; LIndex < LDiameterArraySize; LIndex++)
            {
                // Window LIndex covers [limit, limit + pitch) in counting angle.
                double limit = offsetangle + LIndex * Nominals.Pitch;
                var itemsLeft = _Points.Where(item => item.Status.TestOneFlag(StatusMask.TempTip) &&
                                       NormalizeAngle(CountingAngle(item.XYZ), limit) >= limit
                                    && NormalizeAngle(CountingAngle(item.XYZ), limit) < limit + Nominals.Pitch);
                if (itemsLeft.Count() == 0)
                {
                    LMax[LIndex] = Double.NaN;
                }
                else
                {
                    // Midpoint of the angular extent of the TempTip points in this window; e.g.
                    // angles 0.30 and 0.36 give 0.33 and a spread of 0.06.
                    LMax[LIndex] = (itemsLeft.Max(item => NormalizeAngle(CountingAngle(item.XYZ), limit)) + itemsLeft.Min(item => NormalizeAngle(CountingAngle(item.XYZ), limit))) * 0.5;
                    // The spread is overwritten on each window that has points, so the last such
                    // window decides the comparison below.
                    delta_left = Abs(itemsLeft.Max(item => NormalizeAngle(CountingAngle(item.XYZ), limit)) - itemsLeft.Min(item => NormalizeAngle(CountingAngle(item.XYZ), limit)));
                }

                var itemsRight = _Points.Where(item => item.Status.TestOneFlag(StatusMask.TempRoot) &&
                                       NormalizeAngle(CountingAngle(item.XYZ), limit) >= limit
                                    && NormalizeAngle(CountingAngle(item.XYZ), limit) < limit + Nominals.Pitch);
                if (itemsRight.Count() == 0)
                {
                    // NaN marks an empty window and is excluded from the average below.
                    LMin[LIndex] = Double.NaN;
                }
                else
                {
                    LMin[LIndex] = (itemsRight.Max(item => NormalizeAngle(CountingAngle(item.XYZ), limit))
                        + itemsRight.Min(item => NormalizeAngle(CountingAngle(item.XYZ), limit))) * 0.5;
                    delta_right = Abs(itemsRight.Max(item => NormalizeAngle(CountingAngle(item.XYZ), limit)) - itemsRight.Min(item => NormalizeAngle(CountingAngle(item.XYZ), limit)));
                }
            }

            // determine the average left and right pitches in relation to the index where we measured
            var LAverageLeft = LMax.Sum(item => item.IsDoubleFinite() ? item.Normalize2FirstValue(Nominals.Pitch, offsetangle) : 0) / LMax.Count(item => item.IsDoubleFinite());
            var LAverageRight = LMin.Sum(item => item.IsDoubleFinite() ? item.Normalize2FirstValue(Nominals.Pitch, offsetangle) : 0) / LMin.Count(item => item.IsDoubleFinite());

            // The side with the larger angular spread is replaced by the other side's average
            // shifted half a pitch toward it; e.g. right 0.40, pitch 0.2 and left 0.55 give left
            // 0.50.
            if (delta_left > delta_right)
            {
                LAverageLeft = LAverageLeft > LAverageRight ? LAverageRight + Nominals.Pitch * 0.5 : LAverageRight - Nominals.Pitch * 0.5;
            }
            else
            {
                LAverageRight = LAverageLeft < LAverageRight ? LAverageLeft + Nominals.Pitch * 0.5 : LAverageLeft - Nominals.Pitch * 0.5;
            }

            // External with teeth counting, or internal with gaps counting, takes the left
            // average; the other two combinations take the right.
            if (Nominals.InternalExternal == TInternalExternal.External ^ Nominals.TeethCountingGaps == TCountingType.Gaps)
            {
                // Writes into the shared nominals, so the following EnumeratePoints call and later
                // circle-point queries use this estimate.
                Nominals.Phi0 = LAverageLeft;
            }
            else
            {
                Nominals.Phi0 = LAverageRight;
            }
            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// ACounting is one-based: a point matches when its ToothIndex plus one equals it and its
        /// flank side matches.
        /// </summary>
        CommonResult IGetFlankPoints.GetFlankPoints(int ACounting, TFlankDirection AFlankDirection, out IPointResultsNX ACollectPointsNX, TInterval ADiameterRange, TInterval AHeightRange)
        {
            TGaugePointResult[] LGaugePointResult = _Points.Where(item => item.FlankDirection == AFlankDirection && item.ToothIndex + 1 == ACounting).ToArray();

            ACollectPointsNX = null;
            // Reports GeneralError when there are no points; otherwise the result is NoError even
            // if nothing matches, and then the out value stays null.
            if (_Points == null || _Points.Count() == 0)
            {
                return CommonResult.GeneralError;
            }

            double LBetabn = Nominals.Rb;
            double LBetab = Nominals.Betabn;
            double LSectionAngle = Double.NaN; // section angle == Null (solve at the end no not change evolution)
            // The fit band is centered on the mean of the nominal tip and root radii and spread by
            // 0.75 times Mn over cos(Beta0n).
            TInterval ADiameterIntervalToFit = new TInterval((Nominals.TipRadius + Nominals.RootRadius) * 0.5);
            ADiameterIntervalToFit.Spread(0.75 * Nominals.Mn / Cos(Nominals.Beta0n));

            if (LGaugePointResult.Count() > 0)
            {
                IInvolutePointResult[] _Points_copy = LGaugePointResult;
                // A failure of this pre-evaluation is only logged; the matching points are still
                // returned.
                if (KernelMath2.EvolventenFlaeche2002(_Points_copy, ADiameterIntervalToFit, AHeightRange, EvalMode.UnknownRange, AFlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref LBetabn, ref LBetab, ref LSectionAngle).IsNotOK())
                {
                    Workpiece.Logger?.Error("pre-evaluation of profile points failed {AF0CE186-B227-49C1-B41E-CDB9FDCE7D08}");
                }
                // The points handed back are those matching the requested diameter and height
                // ranges.
                ACollectPointsNX = LGaugePointResult.GetPoints(ADiameterRange, AHeightRange);
            }
            return CommonResult.NoError;
        }

        /// <summary>
        /// Returns at most one point: the outermost or innermost point within half a pitch of the
        /// requested tip or root position.
        /// </summary>
        CommonResult IGetCirclePoints.GetPoints(int ACounting, TCircleLocation ACirclePosition, out IReadMeasuringPointsNX AReadMeasuringPointsNX)
        {
            TMeasuringPointSet LReadMeasuringPointsNX = new TMeasuringPointSet();
            double LPhi = Nominals.Phi0;

            // Adds half a pitch for a tip with gaps counting or a root with teeth counting; e.g.
            // Phi0 0.1, pitch 0.2, direction 1, tip with gaps and ACounting 2 gives 0.6 and a
            // window of [0.5, 0.7).
            if (ACirclePosition == TCircleLocation.Tip ^ Nominals.TeethCountingGaps == TCountingType.Teeth)
            {
                LPhi += Nominals.AngularDirection * Nominals.Pitch * 0.5;
            }
            LPhi += Nominals.AngularDirection * Nominals.Pitch * ACounting;
            double LPitchBound = Nominals.Pitch * 0.5;
            // External tip or internal root looks for the largest radius; the other two cases look
            // for the smallest.
            if (ACirclePosition == TCircleLocation.Tip ^ Nominals.InternalExternal == TInternalExternal.Internal)
            {
                TGaugePointResult LReferencePoint = null;
                double r = Double.PositiveInfinity;
                for (int i = 0; i < _Points.Length; i++)
                {
                    // The counting angle is normalized relative to LPhi before the window test
                    // against LPhi ± half a pitch.
                    double u_ref = NormalizeAngle(CountingAngle(_Points[i].XYZ), LPhi);
                    if (u_ref >= LPhi - LPitchBound && u_ref < LPhi + LPitchBound)
                    {
                        // The first point in the window seeds the search, and ties keep the
                        // earlier point.
                        if (LReferencePoint == null)
                        {
                            LReferencePoint = _Points[i];
                            r = LReferencePoint.XYZ.Radius;
                        }
                        if (_Points[i].XYZ.Radius > r)
                        {
                            LReferencePoint = _Points[i];
                            r = _Points[i].XYZ.Radius;
                        }
                    }
                }
                if (LReferencePoint != null)
                {
                    // If no point lies in the window the set stays empty and NoError is still
                    // returned.
                    LReadMeasuringPointsNX.AddPoint(new TMeasuringPoint(LReferencePoint.XYZ, LReferencePoint.TasterRadius, StatusMask.None));
                }
            }
            else
            {
                // Punkt auf kleinstem Durchmesser
                TGaugePointResult LReferencePoint = null;
                double r = Double.PositiveInfinity;
                for (int i = 0; i < _Points.Length; i++)
                {
                    double u_ref = NormalizeAngle(CountingAngle(_Points[i].XYZ), LPhi);
                    if (u_ref >= LPhi - LPitchBound && u_ref < LPhi + LPitchBound)
                    {
                        if (LReferencePoint == null)
                        {
                            LReferencePoint = _Points[i];
                            r = LReferencePoint.XYZ.Radius;
                        }
                        // Same window search as above, but keeping the smallest radius.
                        if (_Points[i].XYZ.Radius < r)
                        {
                            LReferencePoint = _Points[i];
                            r = _Points[i].XYZ.Radius;
                        }
                    }
                }
                if (LReferencePoint != null)
                {
                    LReadMeasuringPointsNX.AddPoint(new TMeasuringPoint(LReferencePoint.XYZ, LReferencePoint.TasterRadius, StatusMask.None));
                }
            }
            AReadMeasuringPointsNX = LReadMeasuringPointsNX;
            return CommonResult.NoError;
        }
    }
}
