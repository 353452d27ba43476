using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    /// <summary>
    /// Mathematics of the involute gear evaluation.
    /// A flank is the involute helicoid θ(r, z) = φb − σ inv α(r) + z tan βb / rb (<see cref="InvoluteMath.GetPhiAtRadius"/>).
    /// A point whose angle differs by δ from the flank lies rb δ off it in the transverse plane and rb δ cos βb along the
    /// flank normal; positive deviations stand out of the tooth (plus material).
    /// </summary>
    public static partial class KernelMath2
    {
        /// <summary>
        /// These flags keep a point out of the parameter fit only. The deviation loop at the end
        /// still evaluates such points.
        /// </summary>
        private const StatusMask NotFitted = StatusMask.Invalid | StatusMask.Skip | StatusMask.Outlier | StatusMask.Gap;

        private static double Sigma(TFlankDirection AFlankDirection, TNominalOrientation AOrientation) => AOrientation.AsDouble() * AFlankDirection.AsDouble();

        // angle of the point from the flank of the given parameters, in (-π, π]
        private static double AngleFromFlank(TVector3D AXYZ, double APhiB, double ARb, double ABetab, double ASigma)
        {
            double alpha = InvoluteMath.RadiusToAlpha(AXYZ.Radius, ARb);
            double theta = APhiB - ASigma * InvoluteMath.Evolvence(alpha) + AXYZ.Z * Math.Tan(ABetab) / ARb;
            return (AXYZ.PolarAngle - theta).NormalizeAngle(true);
        }

        /// <summary>
        /// Deviation of one point from the involute helicoid: FN along the flank normal, F in the transverse plane,
        /// the foot point NominalXYZ with its normal NominalUVW, its pressure angle Alpha and height Zeta.
        /// </summary>
        public static TErrorInfo EvolventenFusspunkt(TVector3D AXYZ, IInvolutePointResult APoint, TFlankDirection AFlankDirection, TInternalExternal AInternalExternal,
            TNominalOrientation AOrientation, double ARb, double ABetab, double APhiB)
        {
            if (AXYZ.IsNaN || double.IsNaN(ARb) || double.IsNaN(ABetab) || double.IsNaN(APhiB))
                return new TErrorInfo("invalid involute parameters", "{5C1F2C57-3E1D-4B7B-9E43-6A2B4E5B0A11}", WorkpieceResult.InvalidNominalParameter);
            if (AXYZ.Radius < ARb)
            {
                APoint.SetFlags(StatusMask.Invalid);
                return new TErrorInfo("point below base circle", "{0E9C6B92-1C54-4AF0-A93B-3C1F6B3C77E2}", WorkpieceResult.OutOfProfileDiameterArea);
            }
            double sigma = Sigma(AFlankDirection, AOrientation);
            double ie = AInternalExternal.AsDouble();
            // The angle δ from the flank becomes a length of rb δ cos βb along the normal, with
            // the sign turned for internal gears so that plus material stays positive. Example: rb
            // = 30, δ = 1e-4 rad, βb = 0 gives 0.003.
            double distance = ie * sigma * ARb * AngleFromFlank(AXYZ, APhiB, ARb, ABetab, sigma) * Math.Cos(ABetab);
            double alpha = InvoluteMath.RadiusToAlpha(AXYZ.Radius, ARb);
            AXYZ.Z.InvolutePoint(alpha, APhiB, ARb, ABetab, AFlankDirection, AOrientation, out TVector3D normal);
            APoint.NominalUVW = ie * normal;
            // The foot point is reached by one step back along the nominal normal by the distance.
            // It is not iterated onto the helicoid.
            APoint.NominalXYZ = AXYZ - distance * APoint.NominalUVW;
            // Alpha belongs to the foot point's radius, not to the measured radius.
            APoint.Alpha = InvoluteMath.RadiusToAlpha(APoint.NominalXYZ.Radius, ARb);
            APoint.Zeta = APoint.NominalXYZ.Z;
            // Since the points are probe centres, a probe of radius 0.5 touching the flank gives a
            // distance of 0.5 and FN 0. A distance of 0.503 gives FN 0.003.
            APoint.FN = distance - APoint.TasterRadius; // the points are probe centres
            // F is FN taken back into the transverse plane. Example: FN 0.003 at βb = 0.3 gives
            // about 0.00314.
            APoint.F = APoint.FN / Math.Cos(ABetab);
            return null;
        }

        /// <summary>
        /// Deviations of the points from the involute helicoid. The parameters are fitted to the points inside the radius and height
        /// ranges (all points for <see cref="EvalMode.UnknownRange"/>): the base angle where APhiB is NaN or the mode fits, the base radius
        /// for <see cref="EvalMode.FitProfile"/>, the base helix angle for <see cref="EvalMode.FitLead"/>, both for <see cref="EvalMode.FitFlank"/>;
        /// the rule modes (VDI, PTB) keep the nominal base radius and helix angle. A base radius or helix angle given as NaN is fitted too.
        /// </summary>
        public static TErrorInfo EvolventenFlaeche2002(IInvolutePointResult[] APoints, TInterval ARadiusRange, TInterval AHeightRange, EvalMode AEvalMode,
            TFlankDirection AFlankDirection, TInternalExternal AInternalExternal, TNominalOrientation AOrientation, ref double ARb, ref double ABetab, ref double APhiB)
        {
            if (APoints == null || APoints.Length == 0)
                return new TErrorInfo("no measuring points", "{8D2F1E0B-5C1B-4B5D-8C6F-2A4B9E7D1C30}", WorkpieceResult.NotEnoughPoints);
            double sigma = Sigma(AFlankDirection, AOrientation);
            double rbStart = ARb;
            bool fitRb = AEvalMode == EvalMode.FitFlank || AEvalMode == EvalMode.FitProfile || double.IsNaN(ARb);
            bool fitBeta = AEvalMode == EvalMode.FitFlank || AEvalMode == EvalMode.FitLead || double.IsNaN(ABetab);
            // The base angle is always fitted together with the base radius or helix angle,
            // because changing either of them moves the flank at every point.
            bool fitPhi = double.IsNaN(APhiB) || fitRb || fitBeta;

            var fitPoints = APoints.Where(p => !p.XYZ.IsNaN && !p.Status.TestOneFlag(NotFitted)
                && (AEvalMode == EvalMode.UnknownRange || ((ARadiusRange == null || p.XYZ.Radius.IsInInterval(ARadiusRange)) && (AHeightRange == null || p.XYZ.Z.IsInInterval(AHeightRange)))))
                .Select(p => p.XYZ).ToArray();
            int parameters = (fitPhi ? 1 : 0) + (fitRb ? 1 : 0) + (fitBeta ? 1 : 0);
            if (fitPoints.Length < Math.Max(1, parameters))
                return new TErrorInfo("not enough points for the involute fit", "{3B5E7A21-9F0C-4D2E-B1A8-6C7D5E4F3A29}", WorkpieceResult.NotEnoughPoints);
            // The relative tolerance lets a point that lies on the base circle within rounding
            // through. A NaN start radius makes every comparison false, so the check passes.
            if (fitPoints.Any(p => p.Radius < rbStart * (1.0 - 1e-9)))
                return new TErrorInfo("points below base circle", "{7A4C2E19-0B3D-4F6A-9E8C-1D2B3A4C5E6F}", WorkpieceResult.OutOfProfileDiameterArea);

            if (parameters > 0)
            {
                double tanBeta = double.IsNaN(ABetab) ? 0.0 : Math.Tan(ABetab);
                // Where no base radius is given, it comes from a coarse search, since Gauss–Newton
                // needs a start near the solution.
                double rb = double.IsNaN(ARb) ? StartBaseRadius(fitPoints, sigma, fitBeta, tanBeta) : ARb;
                double phi = double.IsNaN(APhiB) ? 0.0 : APhiB;
                // The start base angle is the circular mean of the points' angles at φb = 0. A
                // plain average would fail for angles on both sides of ±π.
                if (double.IsNaN(APhiB))
                    phi = Math.Atan2(fitPoints.Sum(p => Math.Sin(AngleFromFlank(p, 0.0, rb, Math.Atan(tanBeta), sigma))), fitPoints.Sum(p => Math.Cos(AngleFromFlank(p, 0.0, rb, Math.Atan(tanBeta), sigma))));
                // At most 12 Gauss–Newton steps are taken. The loop stops early once every step is
                // below 1e-13, and no error is reported if it never gets there.
                for (int iteration = 0; iteration < 12; iteration++)
                {
                    // residuals in the transverse plane, Jacobian by differences
                    Func<double, double, double, double[]> residuals = (APhi, ARbFit, ATan) =>
                        fitPoints.Select(p => ARbFit * AngleFromFlank(p, APhi, ARbFit, Math.Atan(ATan), sigma)).ToArray();
                    double[] r0 = residuals(phi, rb, tanBeta);
                    var columns = new List<double[]>();
                    // The step for the base radius is relative to it. The helix is fitted through
                    // tan βb so that the difference quotient stays linear in z.
                    double hPhi = 1e-7, hRb = 1e-6 * rb, hTan = 1e-7;
                    if (fitPhi) columns.Add(Difference(residuals(phi + hPhi, rb, tanBeta), r0, hPhi));
                    if (fitRb) columns.Add(Difference(residuals(phi, rb + hRb, tanBeta), r0, hRb));
                    if (fitBeta) columns.Add(Difference(residuals(phi, rb, tanBeta + hTan), r0, hTan));
                    double[] step = LeastSquares(columns, r0);
                    if (step == null)
                        return new TErrorInfo("involute fit singular", "{2E6D4C8A-1B3F-4A5E-9D7C-0F1E2D3C4B5A}", WorkpieceResult.EvaluationError);
                    // The columns were added in the order φb, rb, tan βb, and the step components
                    // are taken back in that same order.
                    int k = 0;
                    if (fitPhi) phi -= step[k++];
                    if (fitRb) rb -= step[k++];
                    if (fitBeta) tanBeta -= step[k++];
                    if (step.All(s => Math.Abs(s) < 1e-13))
                        break;
                }
                APhiB = phi;
                ARb = rb;
                // The helix is fitted as a tangent and handed back as an angle.
                ABetab = Math.Atan(tanBeta);
            }

            // Every point is evaluated here, including those kept out of the fit. Points that lie
            // inside the fitted base circle are flagged Invalid.
            foreach (var point in APoints)
            {
                if (point.XYZ.IsNaN || point.XYZ.Radius < ARb)
                {
                    point.SetFlags(StatusMask.Invalid);
                    continue;
                }
                EvolventenFusspunkt(point.XYZ, point, AFlankDirection, AInternalExternal, AOrientation, ARb, ABetab, APhiB);
            }
            return null;
        }

        // base radius to start from where none is given: the best of a search below the smallest radius, the base angle (and the
        // helix, where it is fitted) solved linearly for each candidate: polar angle + σ inv α = φb + z tan βb / rb
        private static double StartBaseRadius(TVector3D[] APoints, double ASigma, bool AFitBeta, double ATanBeta)
        {
            double rMin = APoints.Min(p => p.Radius), best = double.NaN, bestSum = double.PositiveInfinity;
            for (int i = 1; i < 200; i++)
            {
                // There are 199 candidates below the smallest radius. Example: rMin = 40 gives
                // 0.2, 0.4 … 39.8.
                double rb = rMin * i / 200.0;
                // Each angle is taken relative to the first point and wrapped into (-π, π], so
                // that the mean below does not break at ±π.
                double[] d = APoints.Select(p => (p.PolarAngle + ASigma * InvoluteMath.Evolvence(InvoluteMath.RadiusToAlpha(p.Radius, rb)) - APoints[0].PolarAngle).NormalizeAngle(true)).ToArray();
                double[] h = APoints.Select(p => p.Z / rb).ToArray();
                double mh = h.Average(), md = d.Average();
                double shh = h.Sum(x => (x - mh) * (x - mh));
                // The helix is solved linearly as the regression slope of the angle on z / rb.
                // Where it is not fitted, or all heights are equal, the given tangent is used.
                double t = AFitBeta && shh > 1e-12 ? h.Select((x, k) => (x - mh) * (d[k] - md)).Sum() / shh : ATanBeta;
                // This is the sum of squared transverse residuals that remain for this candidate.
                double sum = d.Select((x, k) => Math.Pow(rb * (x - md - (h[k] - mh) * t), 2)).Sum();
                if (sum < bestSum)
                {
                    bestSum = sum;
                    best = rb;
                }
            }
            // The result is NaN only when no candidate gives a finite sum.
            return best;
        }

        /// <summary>
        /// This is a forward difference quotient, one Jacobian column per fitted parameter.
        /// </summary>
        private static double[] Difference(double[] AShifted, double[] ABase, double AStep)
        {
            var result = new double[ABase.Length];
            for (int i = 0; i < ABase.Length; i++)
                result[i] = (AShifted[i] - ABase[i]) / AStep;
            return result;
        }

        // least squares solution x of J x = r, J given by its columns
        private static double[] LeastSquares(IList<double[]> AColumns, double[] AValues)
        {
            int n = AColumns.Count;
            var matrix = new double[n, n];
            var vector = new double[n];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                    for (int k = 0; k < AValues.Length; k++)
                        matrix[i, j] += AColumns[i][k] * AColumns[j][k];
                for (int k = 0; k < AValues.Length; k++)
                    vector[i] += AColumns[i][k] * AValues[k];
            }
            return InvoluteNX.Common.Numerics.LUSolver.Solve(matrix, vector, out double[] solution) == 0 ? solution : null;
        }

        /// <summary>
        /// Kind of a scan from the spread of its points: a lead keeps its radius, a transverse profile its height,
        /// an axial profile its angle (in a plane through the axis); anything else is a spline.
        /// </summary>
        public static ElementMode PointObjectClassification(IInvolutePointResult[] APoints, TCylindricNominals ANominals, double ARadiusRange, double AHeightRange)
        {
            var points = APoints.Where(p => !p.XYZ.IsNaN && !p.Status.TestOneFlag(StatusMask.Invalid)).Select(p => p.XYZ).ToArray();
            if (points.Length < 2)
                return ElementMode.Unknown;
            double radialSpan = points.Max(p => p.Radius) - points.Min(p => p.Radius);
            double heightSpan = points.Max(p => p.Z) - points.Min(p => p.Z);
            // The reference angle is the mean after wrapping around the first point, so a scan
            // across ±π keeps one side.
            double reference = points.Average(p => CommonMath.NormalizeAngle(p.PolarAngle, points[0].PolarAngle));
            // The angular spread is measured as arc length, radius times angle, so that it can be
            // compared with the radial span.
            double angularSpan = points.Max(p => p.Radius * CommonMath.NormalizeAngle(p.PolarAngle, reference)) - points.Min(p => p.Radius * CommonMath.NormalizeAngle(p.PolarAngle, reference));
            // The order of these tests matters: a scan that spans little in both radius and height
            // is a lead. Example: radial span 0.5 and height span 20 gives Lead.
            if (radialSpan < 0.1 * heightSpan)
                return ElementMode.Lead;
            if (heightSpan < 0.05 * radialSpan)
                return ElementMode.TransverseProfile;
            if (angularSpan < 0.05 * radialSpan)
                return ElementMode.AxialProfile;
            return ElementMode.Spline;
        }

        /// <summary>
        /// Length along the line of action of the profile from the base circle to the pressure angle, seen in the normal section.
        /// </summary>
        public static double AxialInvoluteProfileLength(double AAlpha, double ARb, double ABetab)
        {
            // Example: rb = 30, α = 20°, βb = 0 gives 30 · 0.364 = 10.92.
            return ARb * Math.Tan(AAlpha) / Math.Cos(ABetab);
        }

        // angle of a fitted flank at radius and height
        private static double FlankAngle(TGearPitchFitResult AFit, double ARadius, double AZ, TFlankDirection AFlankDirection, TNominalOrientation AOrientation)
        {
            return InvoluteMath.GetPhiAtRadius(ARadius, AFit.PhiBase, AFit.RadiusBase, AFit.BetaBase, AZ, AFlankDirection, AOrientation);
        }

        /// <summary>
        /// Centre of a ball of radius ABallRadius at height AZ00 that touches the right flank ARight and the left flank ALeft of a gap.
        /// The centre lies ABallRadius off both flanks along their normals, on the side away from the material.
        /// </summary>
        public static TErrorInfo Kugelposition(TGearPitchFitResult ARight, TGearPitchFitResult ALeft, double AZ00, TInternalExternal AInternalExternal,
            TNominalOrientation AOrientation, double AAlpha0t, double ABallRadius, out TVector3D APosition)
        {
            APosition = TVector3D.NaN;
            if (ARight == null || ALeft == null || double.IsNaN(ARight.PhiBase) || double.IsNaN(ALeft.PhiBase) || double.IsNaN(ABallRadius))
                return new TErrorInfo("incomplete flank parameters for the ball position", "{9B1D3F5A-7C2E-4B6D-8A0F-1E3C5D7B9A20}", WorkpieceResult.InvalidEvaluationInformation);
            double ie = AInternalExternal.AsDouble();
            // The ball radius is turned into an angle with the same factor as the deviation in
            // EvolventenFusspunkt, so the centre lies one ball radius off each flank.
            double offsetRight = ABallRadius / (ie * Sigma(TFlankDirection.Right, AOrientation) * ARight.RadiusBase * Math.Cos(ARight.BetaBase));
            double offsetLeft = ABallRadius / (ie * Sigma(TFlankDirection.Left, AOrientation) * ALeft.RadiusBase * Math.Cos(ALeft.BetaBase));
            // The gap is the angle between the two offset flanks at radius r. Its zero is the ball
            // centre's radius.
            Func<double, double> gap = r => CommonMath.NormalizeAngle(FlankAngle(ARight, r, AZ00, TFlankDirection.Right, AOrientation) + offsetRight
                - FlankAngle(ALeft, r, AZ00, TFlankDirection.Left, AOrientation) - offsetLeft, true);
            // The search runs from just above the larger base radius, where both involutes exist,
            // up to four times that radius, in 400 samples.
            double low = Math.Max(ARight.RadiusBase, ALeft.RadiusBase) * (1 + 1e-12);
            double high = 4.0 * low;
            int samples = 400;
            double previous = gap(low);
            for (int i = 1; i <= samples; i++)
            {
                double r = low + (high - low) * i / samples;
                double value = gap(r);
                // A sign change that comes with a jump of π or more is the wrap of the normalised
                // angle, not a crossing, and is passed over.
                if (Math.Sign(value) != Math.Sign(previous) && Math.Abs(value - previous) < Math.PI)
                {
                    double a = low + (high - low) * (i - 1) / samples, b = r;
                    // 100 bisections shrink the sample interval far below double precision.
                    for (int k = 0; k < 100; k++)
                    {
                        double m = 0.5 * (a + b);
                        if (Math.Sign(gap(m)) == Math.Sign(gap(a))) a = m; else b = m;
                    }
                    double radius = 0.5 * (a + b);
                    // The centre's angle is taken from the offset right flank. At the root the
                    // offset left flank gives the same angle.
                    double angle = FlankAngle(ARight, radius, AZ00, TFlankDirection.Right, AOrientation) + offsetRight;
                    APosition = new TVector3D(radius * Math.Cos(angle), radius * Math.Sin(angle), AZ00);
                    return null;
                }
                previous = value;
            }
            return new TErrorInfo("no ball position between the flanks", "{4F2A6C8E-0D1B-4E3F-A5C7-9B1D3E5F7A12}", WorkpieceResult.EvaluationError);
        }

        /// <summary>
        /// Base tangent length between two flanks of opposite direction: the arc between their base angles on the base circle,
        /// in the normal section.
        /// </summary>
        public static TErrorInfo Zahnweite(TGearPitchFitResult AFirst, TGearPitchFitResult ASecond, double AZ00, out double ALength)
        {
            ALength = double.NaN;
            if (AFirst == null || ASecond == null || double.IsNaN(AFirst.PhiBase) || double.IsNaN(ASecond.PhiBase))
                return new TErrorInfo("incomplete flank parameters for the base tangent length", "{6E8A0C2F-3B5D-4A7E-9C1F-2D4B6F8A0C31}", WorkpieceResult.InvalidEvaluationInformation);
            // A NaN height is taken as height 0.
            double z = double.IsNaN(AZ00) ? 0.0 : AZ00;
            // Each base angle is carried along its helix to the height z.
            double first = AFirst.PhiBase + z * Math.Tan(AFirst.BetaBase) / AFirst.RadiusBase;
            double second = ASecond.PhiBase + z * Math.Tan(ASecond.BetaBase) / ASecond.RadiusBase;
            double rb = 0.5 * (AFirst.RadiusBase + ASecond.RadiusBase);
            double betab = 0.5 * (AFirst.BetaBase + ASecond.BetaBase);
            // The arc uses the mean base radius and helix angle of both flanks.
            ALength = rb * Math.Abs(CommonMath.NormalizeAngle(first - second, true)) * Math.Cos(betab);
            return null;
        }

        /// <summary>
        /// Angle spanned by a base tangent length over ATeeth teeth (ATeeth - 1 pitches for an external gear, ATeeth for an
        /// internal one); NaN if the tooth count does not fit the gear.
        /// </summary>
        public static double CheckBaseTangentLengthParameters(Common.TNominals ANominals, int ATeeth)
        {
            // The tooth count must be at least 1 and below the rounded-up number of teeth.
            int teeth = ANominals.Zz.RoundUp();
            if (ATeeth < 1 || ATeeth >= teeth)
                return double.NaN;
            int pitches = ANominals.InternalExternal == TInternalExternal.External ? ATeeth - 1 : ATeeth;
            // The angle is negative. Example: Zz = 30 and 4 teeth on an external gear gives −3 ·
            // 2π / 30 ≈ −0.628.
            return -pitches * 2.0 * Math.PI / ANominals.Zz;
        }

        /// <summary>
        /// Transverse tooth thickness at the reference radius from a base tangent length over ATeeth teeth.
        /// </summary>
        public static double ToothThickness4BaseTangentlength(double ARb1, double ABetab1, double ARb2, double ABetab2, double AZz, double AR0,
            TInternalExternal AInternalExternal, int ATeeth, double ABaseTangentLength)
        {
            double rb = 0.5 * (ARb1 + ARb2), betab = 0.5 * (ABetab1 + ABetab2);
            int pitches = AInternalExternal == TInternalExternal.External ? ATeeth - 1 : ATeeth;
            // The tangent length is turned back into an angle on the base circle, and the whole
            // pitches it spans are removed.
            double baseAngle = ABaseTangentLength / (rb * Math.Cos(betab)) - pitches * 2.0 * Math.PI / AZz;
            // Subtracting the involute function at R0 on both flanks leaves the thickness angle at
            // R0, which is then turned into an arc length.
            return AR0 * (baseAngle - 2.0 * InvoluteMath.Evolvence(InvoluteMath.RadiusToAlpha(AR0, rb)));
        }

        /// <summary>
        /// Transverse tooth thickness at the reference radius from the radius ABallDistance of the ball of radius ABallRadius in a gap
        /// (the ball touches both flanks of the gap).
        /// </summary>
        public static double ToothThickness4BallDistance(double ARb1, double ABetab1, double ARb2, double ABetab2, double AZz, double AR0,
            TInternalExternal AInternalExternal, double ABallRadius, double ABallDistance)
        {
            double rb = 0.5 * (ARb1 + ARb2), betab = 0.5 * (ABetab1 + ABetab2);
            double ie = AInternalExternal.AsDouble();
            double centre = ABallDistance - ie * ABallRadius;
            // half gap angle at the ball centre, less the ball: the involutes through the contact points
            double halfGap = ABallRadius / (rb * Math.Cos(betab)) - InvoluteMath.Evolvence(InvoluteMath.RadiusToAlpha(centre, rb))
                + InvoluteMath.Evolvence(InvoluteMath.RadiusToAlpha(AR0, rb));
            // The tooth thickness is the pitch angle less the gap, taken as an arc at R0.
            return AR0 * (2.0 * Math.PI / AZz - 2.0 * halfGap);
        }

        /// <summary>
        /// Base pitch deviation between two neighbouring flanks of one direction: their distance on the base circle less the nominal
        /// base pitch, in the deviation direction.
        /// </summary>
        public static TErrorInfo Eingriffsteilung(TGearFlankNominals AFlankNominals, TGearPitchFitResult AFirst, TGearPitchFitResult ASecond,
            TFlankDirection AFlankDirection, TDeviationDirection ADeviationDirection, double AZ00, double ARadius, out double ABasePitchDeviation)
        {
            ABasePitchDeviation = double.NaN;
            if (AFirst == null || ASecond == null)
                return new TErrorInfo("incomplete flank parameters for the base pitch", "{1A3C5E7F-9B0D-4C2E-8F6A-3B5D7F9A1C42}", WorkpieceResult.InvalidEvaluationInformation);
            double z = double.IsNaN(AZ00) ? 0.0 : AZ00;
            double rb = AFlankNominals.Rb;
            double pitch = 2.0 * Math.PI / AFlankNominals.BaseNominals.Zz;
            double first = AFirst.PhiBase + z * Math.Tan(AFirst.BetaBase) / AFirst.RadiusBase;
            double second = ASecond.PhiBase + z * Math.Tan(ASecond.BetaBase) / ASecond.RadiusBase;
            // The absolute difference makes the order of the two flanks irrelevant. Example: Zz =
            // 20, rb = 40 and a difference of 0.3145 rad give 40 · (0.3145 − 0.31416) ≈ 0.0137.
            double deviation = rb * (Math.Abs(CommonMath.NormalizeAngle(first - second, true)) - pitch);
            // For the normal direction, the transverse value is multiplied by cos Betabn.
            ABasePitchDeviation = ADeviationDirection == TDeviationDirection.Normal ? deviation * Math.Cos(AFlankNominals.Betabn) : deviation;
            return null;
        }

        /// <summary>
        /// Flank parameters of each tooth of an axial pitch scan: the base angle of each point at the given parameters, the points
        /// gathered by tooth, each tooth's height where its flank crosses the plane of the scan; AZRef is the points' mean height, APhi00 the plane of the scan (the mean polar angle of its points). With AByWinding (a worm, whose
        /// threads cross the scan more than once) the points are gathered by winding instead, numbered by their axial position.
        /// </summary>
        public static TGearPitchFitResult[] AxialTeilungsBerechnung(TGearFlankNominals AFlankNominals, TInvolutePointResult[] APoints, TInterval ARadius,
            TFlankDirection AFlankDirection, TGearHarmonicCache AHarmonics, bool AHarmonicCorrection, double ARh, out double APhi00, out double AZRef, bool AByWinding = false)
        {
            var nominals = AFlankNominals.BaseNominals;
            var heightsOfPoints = APoints?.Where(p => !p.XYZ.IsNaN).Select(p => p.XYZ.Z).ToList() ?? new List<double>();
            double zFirst = heightsOfPoints.DefaultIfEmpty(0.0).Min();
            // By winding, the count is the axial extent in axial pitches plus one. Example:
            // heights 0 … 30 with an axial pitch of 10 give 4.
            int teeth = AByWinding ? (int)Math.Round((heightsOfPoints.DefaultIfEmpty(0.0).Max() - zFirst) / nominals.Axialpitch) + 1 : nominals.Zz.RoundUp();
            var results = new TGearPitchFitResult[teeth];
            double phi00 = double.NaN;
            // the plane of the scan: the mean polar angle of its points
            var polar = APoints?.Where(p => !p.XYZ.IsNaN).Select(p => p.XYZ.PolarAngle).ToList() ?? new List<double>();
            // Angles are wrapped around the first point before averaging, so that ±π does not
            // split the mean.
            APhi00 = polar.Select(a => CommonMath.NormalizeAngle(a, polar[0])).DefaultIfEmpty(double.NaN).Average();
            AZRef = heightsOfPoints.DefaultIfEmpty(double.NaN).Average();
            // Without points, the result holds only null entries, and APhi00 and AZRef are NaN.
            if (APoints == null)
                return results;
            var byTooth = new List<double>[teeth];
            var heights = new List<double>[teeth];
            foreach (var point in APoints)
            {
                double rb = AFlankNominals.Rb, betab = AFlankNominals.Betabn, phiB = double.NaN;
                // Each point is fitted alone: base radius and helix are given and phiB is NaN, so
                // only its base angle is fitted. This also writes the point's deviations. A point
                // that fails is skipped.
                if (EvolventenFlaeche2002(new IInvolutePointResult[] { point }, null, null, EvalMode.Deviations, AFlankDirection, nominals.InternalExternal, nominals.NominalOrientation, ref rb, ref betab, ref phiB) != null)
                    continue;
                // With harmonic correction, base radius and helix are replaced by their values at
                // the point's first base angle, and the base angle is fitted again with them.
                if (AHarmonicCorrection && AHarmonics != null)
                {
                    if (AHarmonics.Harmonics_RadiusBase.IsValid()) rb = AHarmonics.Harmonics_RadiusBase.Value(phiB);
                    if (AHarmonics.Harmonics_BetaBase.IsValid()) betab = AHarmonics.Harmonics_BetaBase.Value(phiB);
                    phiB = double.NaN;
                    EvolventenFlaeche2002(new IInvolutePointResult[] { point }, null, null, EvalMode.Deviations, AFlankDirection, nominals.InternalExternal, nominals.NominalOrientation, ref rb, ref betab, ref phiB);
                }
                // The first point that gets through sets the angle of tooth 0.
                if (double.IsNaN(phi00))
                    phi00 = phiB;
                int tooth = AByWinding ? (int)Math.Round((point.XYZ.Z - zFirst) / nominals.Axialpitch)
                    : (int)CommonMath.Mod(Math.Round(nominals.AngularDirection * CommonMath.NormalizeAngle(phiB - phi00, true) / nominals.Pitch), teeth);
                (byTooth[tooth] = byTooth[tooth] ?? new List<double>()).Add(CommonMath.NormalizeAngle(phiB, phi00 + nominals.AngularDirection * tooth * nominals.Pitch));
                (heights[tooth] = heights[tooth] ?? new List<double>()).Add(point.XYZ.Z + nominals.HelixDirection.AsDouble() * CommonMath.NormalizeAngle(APhi00 - point.XYZ.PolarAngle, true) * nominals.Lead / CommonMath.TWO_PI);
            }
            for (int tooth = 0; tooth < teeth; tooth++)
            {
                if (byTooth[tooth] == null)
                    continue;
                double phiB = byTooth[tooth].Average();
                // A NaN ARh means R0 is used.
                double radius = double.IsNaN(ARh) ? AFlankNominals.R0 : ARh;
                results[tooth] = new TGearPitchFitResult
                {
                    PhiBase = CommonMath.NormalizeAngle(phiB, true),
                    RadiusBase = AFlankNominals.Rb,
                    BetaBase = AFlankNominals.Betabn,
                    Height = heights[tooth].Average(),
                    PhiP = InvoluteMath.GetPhiAtRadius(radius, phiB, AFlankNominals.Rb, AFlankNominals.Betabn, AZRef, AFlankDirection, nominals.NominalOrientation)
                };
            }
            return results;
        }
    }
}
