using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    /// <summary>
    /// Fits of cylinders, axes and harmonics, and the signal tools of the cutter valley evaluation.
    /// </summary>
    public static partial class KernelMath2
    {
        public enum CylinderMode
        {
            Inscribed,
            Circumscribed
        }

        // axis matrix whose last row is the unit axis direction (see TTransformationInfo: p' = R (p - c))
        private static TMatrix3x3 AxisMatrix(TVector3D ADirection)
        {
            var d = ADirection / ADirection.Norm;
            return TMatrix3x3.RotationMatrix(Math.Atan2(-d.Y, d.Z), Math.Asin(Math.Max(-1.0, Math.Min(1.0, d.X))));
        }

        /// <summary>
        /// Least squares cylinder (circle where the axis stays parallel to z) through the points. With AVertical set the axis may tilt
        /// (if the points span enough height); AVertical tells on return whether it was tilted. The radius is that of the surface
        /// (the points are probe centres, taken back by the probe radius).
        /// </summary>
        public static TMathLayerResult CalculateBestFitCylinder<T>(this IEnumerable<T> APoints, double AInternalExternal, ref bool AVertical,
            out double ARadius, out TVector3D ACenter, out TMatrix3x3 ARotation) where T : IFitPoint
        {
            ARadius = double.NaN;
            ACenter = TVector3D.NaN;
            ARotation = TMatrix3x3.Identity;
            var points = APoints.Where(p => p != null && !p.XYZ.IsNaN && !p.Status.TestOneFlag(StatusMask.Invalid)).ToList();
            if (points.Count < 3)
                return new TMathLayerResult("not enough points for the cylinder", "{5D7F9B1C-3E5A-4C7E-9A1B-4D6F8B0C2E53}");
            double zMean = points.Average(p => p.XYZ.Z);
            double zSpan = points.Max(p => p.XYZ.Z) - points.Min(p => p.XYZ.Z);
            bool tilt = AVertical && points.Count >= 5 && zSpan > 1e-3;

            // algebraic circle as start: x² + y² + a x + b y + c = 0
            double[] start = LeastSquares(new List<double[]>
            {
                points.Select(p => p.XYZ.X).ToArray(), points.Select(p => p.XYZ.Y).ToArray(), points.Select(p => 1.0).ToArray()
            }, points.Select(p => -(p.XYZ.X * p.XYZ.X + p.XYZ.Y * p.XYZ.Y)).ToArray());
            if (start == null)
                return new TMathLayerResult("cylinder fit singular", "{7F9B1D3E-5A7C-4E9A-B1C3-6F8A0D2E4B64}");
            double[] x = { -0.5 * start[0], -0.5 * start[1], 0.0, 0.0, 0.0 };
            x[2] = Math.Sqrt(Math.Max(0.0, x[0] * x[0] + x[1] * x[1] - start[2]));
            Func<double[], double[]> residuals = AParams => points.Select(p =>
                CommonMath.Hypot(p.XYZ.X - AParams[0] - AParams[3] * (p.XYZ.Z - zMean), p.XYZ.Y - AParams[1] - AParams[4] * (p.XYZ.Z - zMean)) - AParams[2]).ToArray();
            int count = tilt ? 5 : 3;
            for (int iteration = 0; iteration < 20; iteration++)
            {
                double[] r0 = residuals(x);
                var columns = new List<double[]>();
                for (int k = 0; k < count; k++)
                {
                    var shifted = (double[])x.Clone();
                    shifted[k] += 1e-7;
                    columns.Add(Difference(residuals(shifted), r0, 1e-7));
                }
                double[] step = LeastSquares(columns, r0);
                if (step == null)
                    return new TMathLayerResult("cylinder fit singular", "{9B1D3F5A-7C9E-4A1B-C3D5-8A0B2C4D6E75}");
                for (int k = 0; k < count; k++)
                    x[k] -= step[k];
                if (step.All(s => Math.Abs(s) < 1e-12))
                    break;
            }
            AVertical = tilt;
            ARadius = x[2] - AInternalExternal * points.Average(p => p.TasterRadius);
            ACenter = new TVector3D(x[0], x[1], zMean);
            if (tilt)
                ARotation = AxisMatrix(new TVector3D(x[3], x[4], 1.0));
            SetNominalsAboutAxis(points, ACenter, ARotation);
            return null;
        }

        /// <summary>
        /// Smallest circumscribed or largest inscribed cylinder of the points, about the axis of the best fit cylinder.
        /// </summary>
        public static TMathLayerResult CalculateInscribedCircumscribedCylinder<T>(this IEnumerable<T> APoints, double AInternalExternal, CylinderMode AMode,
            ref bool AVertical, out double ARadius, out TVector3D ACenter, out TMatrix3x3 ARotation) where T : IFitPoint
        {
            var points = APoints.Where(p => p != null).ToList();
            var result = points.CalculateBestFitCylinder(AInternalExternal, ref AVertical, out ARadius, out ACenter, out ARotation);
            if (result != null)
                return result;
            var rotation = ARotation;
            var center = ACenter;
            var plane = points.Where(p => !p.XYZ.IsNaN && !p.Status.TestOneFlag(StatusMask.Invalid)).Select(p => rotation * (p.XYZ - center)).ToList();
            Func<double, double, double> objective = (AX, AY) => AMode == CylinderMode.Circumscribed
                ? plane.Max(p => CommonMath.Hypot(p.X - AX, p.Y - AY))
                : -plane.Min(p => CommonMath.Hypot(p.X - AX, p.Y - AY));
            var best = NelderMead(objective, 0.0, 0.0, 0.01 * Math.Max(ARadius, 1.0));
            ACenter = center + TMatrix3x3.Transpose(rotation) * new TVector3D(best.X, best.Y, 0.0);
            ARadius = Math.Abs(objective(best.X, best.Y)) - AInternalExternal * points.Average(p => p.TasterRadius);
            SetNominalsAboutAxis(points.Where(p => !p.XYZ.IsNaN && !p.Status.TestOneFlag(StatusMask.Invalid)), ACenter, rotation);
            return null;
        }

        // each point's nominal is the measured point in the frame of the fitted axis (through ACenter, its direction the last row of ARotation,
        // its origin at height 0), so that its radius is its distance from that axis
        private static void SetNominalsAboutAxis<T>(IEnumerable<T> APoints, TVector3D ACenter, TMatrix3x3 ARotation) where T : IFitPoint
        {
            var axis = TMatrix3x3.Transpose(ARotation) * new TVector3D(0.0, 0.0, 1.0);
            var origin = ACenter - (ACenter.Z / axis.Z) * axis;
            foreach (var point in APoints.OfType<TPointResult>())
                point.NominalXYZ = ARotation * (point.XYZ - origin);
        }

        // minimum of a function of two variables (Nelder-Mead simplex)
        private static TVector2D NelderMead(Func<double, double, double> AFunction, double AX, double AY, double AStep)
        {
            var simplex = new[] { new TVector2D(AX, AY), new TVector2D(AX + AStep, AY), new TVector2D(AX, AY + AStep) };
            Func<TVector2D, double> f = p => AFunction(p.X, p.Y);
            for (int iteration = 0; iteration < 2000; iteration++)
            {
                simplex = simplex.OrderBy(f).ToArray();
                if (Math.Abs(f(simplex[2]) - f(simplex[0])) < 1e-14 && (simplex[2] - simplex[0]).Length < 1e-12)
                    break;
                var centroid = 0.5 * (simplex[0] + simplex[1]);
                var reflected = centroid + (centroid - simplex[2]);
                if (f(reflected) < f(simplex[0]))
                {
                    var expanded = centroid + 2.0 * (centroid - simplex[2]);
                    simplex[2] = f(expanded) < f(reflected) ? expanded : reflected;
                }
                else if (f(reflected) < f(simplex[1]))
                    simplex[2] = reflected;
                else
                {
                    var contracted = centroid + 0.5 * (simplex[2] - centroid);
                    if (f(contracted) < f(simplex[2]))
                        simplex[2] = contracted;
                    else
                    {
                        simplex[1] = simplex[0] + 0.5 * (simplex[1] - simplex[0]);
                        simplex[2] = simplex[0] + 0.5 * (simplex[2] - simplex[0]);
                    }
                }
            }
            return simplex.OrderBy(f).First();
        }

        /// <summary>
        /// Axis through points on it (centres at several heights): with ATilted the line fitted through them, else the parallel to z
        /// through their mean. AVector is the axis point at height 0, AMatrix turns the axis into z.
        /// </summary>
        public static TMathLayerResult Calculate3DAxisTransformation(TVector3D[] APoints, ref bool ATilted, out TVector3D AVector, out TMatrix3x3 AMatrix)
        {
            AVector = TVector3D.NaN;
            AMatrix = TMatrix3x3.Identity;
            var points = APoints.Where(p => !p.IsNaN).ToArray();
            if (points.Length == 0)
                return new TMathLayerResult("no axis points", "{2C4E6A8C-0E2A-4C6E-8A0C-2E4A6C8E0A86}");
            ATilted = ATilted && points.Length >= 2 && points.Max(p => p.Z) - points.Min(p => p.Z) > 1e-6;
            if (!ATilted)
            {
                AVector = new TVector3D(points.Average(p => p.X), points.Average(p => p.Y), 0.0);
                return null;
            }
            var columns = new List<double[]> { points.Select(p => 1.0).ToArray(), points.Select(p => p.Z).ToArray() };
            double[] lineX = LeastSquares(columns, points.Select(p => p.X).ToArray());
            double[] lineY = LeastSquares(columns, points.Select(p => p.Y).ToArray());
            if (lineX == null || lineY == null)
                return new TMathLayerResult("axis fit singular", "{4E6A8C0E-2A4C-4E8A-0C2E-4A6C8E0A2C97}");
            AVector = new TVector3D(lineX[0], lineY[0], 0.0);
            AMatrix = AxisMatrix(new TVector3D(lineX[1], lineY[1], 1.0));
            return null;
        }

        /// <summary>
        /// First harmonic y = F + C cos x + S sin x of the values over the angle x. Where they cover less than half a turn
        /// (AAngularRange) or are fewer than three, only the mean F is found (no eccentric part).
        /// </summary>
        public static TErrorInfo DoCalculateHarmonics(IList<TVector2D> AValues, out THarmonicResult AHarmonics, double AAngularRange = 2.0 * Math.PI)
        {
            AHarmonics = THarmonicResult.NaN;
            var values = AValues.Where(v => !v.IsNaN).ToList();
            if (values.Count == 0)
                return new TErrorInfo("no values for the harmonic analysis", "{6A8C0E2A-4C6E-4A0C-2E4A-6C8E0A2C4EA8}", WorkpieceResult.NotEnoughPoints);
            if (values.Count < 3 || AAngularRange < Math.PI)
            {
                AHarmonics = new THarmonicResult(values.Average(v => v.Y), 0.0, 0.0, true);
                return null;
            }
            double[] solution = LeastSquares(new List<double[]>
            {
                values.Select(v => 1.0).ToArray(), values.Select(v => Math.Cos(v.X)).ToArray(), values.Select(v => Math.Sin(v.X)).ToArray()
            }, values.Select(v => v.Y).ToArray());
            if (solution == null)
            {
                AHarmonics = new THarmonicResult(values.Average(v => v.Y), 0.0, 0.0, true);
                return null;
            }
            AHarmonics = new THarmonicResult(solution[0], solution[1], solution[2]);
            return null;
        }

        /// <summary>
        /// Gaussian smoothing of the values over neighbouring indices, AWidth indices to each side.
        /// </summary>
        public static TVector2D[] GaussFilter(TVector2D[] APoints, int AWidth)
        {
            var result = APoints.Select(p => new TVector2D(p)).ToArray();
            if (AWidth < 1)
                return result;
            double sigma = 0.5 * AWidth;
            for (int i = 0; i < APoints.Length; i++)
            {
                double sum = 0.0, weights = 0.0;
                for (int k = Math.Max(0, i - AWidth); k <= Math.Min(APoints.Length - 1, i + AWidth); k++)
                {
                    double weight = Math.Exp(-0.5 * CommonMath.Sqr((k - i) / sigma));
                    sum += weight * APoints[k].Y;
                    weights += weight;
                }
                result[i].Y = sum / weights;
            }
            return result;
        }

        /// <summary>
        /// Correlation of two value series sampled every AStep: with AAuto the autocorrelation over the shifts (shift, value),
        /// else the pattern ASignal laid on ASeries at each of its positions (position, value).
        /// </summary>
        public static List<TVector2D> Korrelation(TVector2D[] ASignal, TVector2D[] ASeries, double AStep, bool AAuto)
        {
            var result = new List<TVector2D>();
            if (AAuto)
            {
                for (int shift = 0; shift < ASeries.Length / 2; shift++)
                {
                    double sum = 0.0;
                    for (int i = 0; i + shift < ASeries.Length; i++)
                        sum += ASeries[i].Y * ASeries[i + shift].Y;
                    result.Add(new TVector2D(shift * AStep, sum / (ASeries.Length - shift)));
                }
                return result;
            }
            int half = ASignal.Length / 2;
            for (int j = half; j < ASeries.Length - half; j++)
            {
                double sum = 0.0;
                for (int i = 0; i < ASignal.Length; i++)
                    sum += ASignal[i].Y * ASeries[j - half + i].Y;
                result.Add(new TVector2D(ASeries[j].X, sum / ASignal.Length));
            }
            return result;
        }

        /// <summary>
        /// Local maxima of a correlation that reach AThreshold and are the largest within ADistance values to each side, as
        /// (running number, position). ASkipFirst leaves out a maximum at the first value (the zero shift of an autocorrelation).
        /// </summary>
        public static List<TVector2D> SearchMaxima(List<TVector2D> ACorrelation, int ADistance, double AThreshold, double AFeedEstimate, bool ASkipFirst)
        {
            var result = new List<TVector2D>();
            int distance = Math.Max(1, ADistance);
            for (int i = ASkipFirst ? 1 : 0; i < ACorrelation.Count; i++)
            {
                double value = ACorrelation[i].Y;
                if (value < AThreshold)
                    continue;
                bool isMaximum = true;
                for (int k = Math.Max(0, i - distance); k <= Math.Min(ACorrelation.Count - 1, i + distance) && isMaximum; k++)
                    isMaximum = k == i || ACorrelation[k].Y < value || (ACorrelation[k].Y == value && k > i);
                if (isMaximum)
                    result.Add(new TVector2D(result.Count + 1, ACorrelation[i].X));
            }
            return result;
        }

        /// <summary>
        /// Removes the maxima that lie further than ATolerance from the line (c0, c1); returns how many were removed.
        /// </summary>
        public static int CleanMaxima(List<TVector2D> AMaxima, TVector3D ALine, double ATolerance)
        {
            return AMaxima.RemoveAll(m => Math.Abs(m.Y - (ALine[0] + ALine[1] * m.X)) > Math.Abs(ATolerance));
        }
    }
}
