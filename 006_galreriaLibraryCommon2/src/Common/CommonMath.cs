using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Common mathematical helpers of the kernel. Polynomials are held as (C0, C1, C2): y = C0 + C1 x + C2 x².
    /// </summary>
    public static class CommonMath
    {
        /// <summary>
        /// Full turn in radians; the period that NormalizeAngle folds angles into.
        /// </summary>
        public const double TWO_PI = 2.0 * Math.PI;

        public static void Swap<T>(this ref T A, ref T B) where T : struct
        {
            T temp = A;
            A = B;
            B = temp;
        }

        public static bool IsNaN(this double AValue) => double.IsNaN(AValue);

        public static bool IsInfinityOrNaN(this double AValue) => double.IsNaN(AValue) || double.IsInfinity(AValue);

        public static bool IsDoubleFinite(this double AValue) => !AValue.IsInfinityOrNaN();

        /// <summary>
        /// The tolerance is absolute, not relative to the size of the values. NaN never compares
        /// equal, not even to NaN, because Abs(NaN) &lt;= AEpsilon is false.
        /// </summary>
        public static bool IsEqual(this double A, double B, double AEpsilon = 1e-9) => Math.Abs(A - B) <= AEpsilon;

        public static double NaNTo(double AValue, double AReplacement) => double.IsNaN(AValue) ? AReplacement : AValue;

        public static double Sqr(this double AValue) => AValue * AValue;

        public static double DegToRad(this double ADegree) => ADegree * Math.PI / 180.0;

        public static double RadToDeg(this double ARadian) => ARadian * 180.0 / Math.PI;

        /// <summary>
        /// Rounds to the nearest integer, halves away from zero.
        /// </summary>
        public static int RoundUp(this double AValue) => (int)Math.Round(AValue, MidpointRounding.AwayFromZero);

        /// <summary>
        /// The angle in (-π, π] where ASigned, else in [0, 2π).
        /// </summary>
        public static double NormalizeAngle(this double AAngle, bool ASigned = false)
        {
            // Floor rather than truncation keeps negative input in range as well: -π/2 gives 3π/2.
            double angle = AAngle - TWO_PI * Math.Floor(AAngle / TWO_PI);
            // Only values above π are shifted down, so π itself stays π and the signed range is
            // (-π, π].
            return ASigned && angle > Math.PI ? angle - TWO_PI : angle;
        }

        /// <summary>
        /// The angle of the same direction nearest to the reference: in (AReference - π, AReference + π].
        /// </summary>
        public static double NormalizeAngle(double AAngle, double AReference)
        {
            // Folds the difference into (-π, π] and adds it back to the reference. Example: angle
            // 350°, reference 0° gives -10°.
            return AReference + NormalizeAngle(AAngle - AReference, true);
        }

        /// <summary>
        /// Square root of a decimal by Newton's iteration, until a step is not above AEpsilon.
        /// </summary>
        public static decimal Sqrt(decimal AValue, decimal AEpsilon)
        {
            if (AValue < 0)
                throw new ArgumentOutOfRangeException(nameof(AValue), "square root of a negative value");
            if (AValue == 0)
                return 0;
            // The double seed already carries about 15 digits, so Newton only has to refine it to
            // decimal precision. Every decimal lies within double range, so the casts cannot
            // overflow.
            decimal root = (decimal)Math.Sqrt((double)AValue);
            // The cap of 100 passes ends the loop even when AEpsilon is smaller than anything
            // decimal rounding can reach.
            for (int i = 0; i < 100; i++)
            {
                decimal next = (root + AValue / root) / 2;
                decimal step = Math.Abs(next - root);
                root = next;
                if (step <= AEpsilon)
                    break;
            }
            return root;
        }

        public static double MinIgnoreNaN(this IEnumerable<double> AValues)
        {
            // Both results are NaN when the sequence is empty or holds only NaN.
            MinMaxIgnoreNaN(AValues, out double min, out double _);
            return min;
        }

        public static double MaxIgnoreNaN(this IEnumerable<double> AValues)
        {
            MinMaxIgnoreNaN(AValues, out double _, out double max);
            return max;
        }

        /// <summary>
        /// Minimum and maximum of the values that are numbers; NaN for both where there is none.
        /// </summary>
        public static void MinMaxIgnoreNaN(IEnumerable<double> AValues, out double AMin, out double AMax)
        {
            AMin = double.NaN;
            AMax = double.NaN;
            // Only NaN is skipped; infinities take part like any other value.
            foreach (double value in AValues.Where(v => !double.IsNaN(v)))
            {
                // NaN marks "nothing seen yet", so the first number always sets both limits.
                if (double.IsNaN(AMin) || value < AMin)
                    AMin = value;
                if (double.IsNaN(AMax) || value > AMax)
                    AMax = value;
            }
        }

        public static double Hypot(double AX, double AY) => Math.Sqrt(AX * AX + AY * AY);

        public static double Dot(TVector3D A, TVector3D B) => A.X * B.X + A.Y * B.Y + A.Z * B.Z;

        /// <summary>
        /// Right-handed cross product: (1,0,0) × (0,1,0) = (0,0,1).
        /// </summary>
        public static TVector3D Cross(TVector3D A, TVector3D B) => new TVector3D(A.Y * B.Z - A.Z * B.Y, A.Z * B.X - A.X * B.Z, A.X * B.Y - A.Y * B.X);

        /// <summary>
        /// Non-negative remainder of the division by AModulus.
        /// </summary>
        /// <summary>
        /// Greatest common divisor.
        /// </summary>
        public static int GCD(int A, int B) => B == 0 ? Math.Abs(A) : GCD(B, A % B);

        /// <summary>
        /// Floor gives the result the sign of the modulus, unlike the % operator: -1 mod 3 = 2,
        /// where -1 % 3 = -1.
        /// </summary>
        public static double Mod(this double AValue, double AModulus) => AValue - AModulus * Math.Floor(AValue / AModulus);

        public static bool IsEven(this int AValue) => AValue % 2 == 0;

        public static double InfinityToNaN(this double AValue) => double.IsInfinity(AValue) ? double.NaN : AValue;

        public static double RoundToSignificantDigits(double AValue, int ADigits)
        {
            // Log10 has no finite value at zero, so zero, NaN and infinities are returned
            // unchanged.
            if (AValue == 0.0 || AValue.IsInfinityOrNaN())
                return AValue;
            // Example: 12345 with 2 digits: Floor(Log10) = 4, scale = 10^(4+1-2) = 1000,
            // Round(12.345) = 12, giving 12000. Math.Round rounds halves to even here, so 12500
            // also becomes 12000.
            double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(AValue))) + 1 - ADigits);
            return scale * Math.Round(AValue / scale);
        }

        /// <summary>
        /// The value cut (not rounded) to ADigits significant digits, as invariant text.
        /// </summary>
        public static string TruncateToSignificantDigits(this double AValue, int ADigits)
        {
            if (AValue == 0.0 || AValue.IsInfinityOrNaN())
                return AValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(AValue))) + 1 - ADigits);
            // Truncation cuts toward zero, so -12345 becomes -12000. The "G" format with the same
            // digit count hides floating noise from the multiplication. It switches to exponent
            // form once the exponent reaches the digit count: 12000 with 2 digits prints as
            // "1.2E+04".
            return (scale * Math.Truncate(AValue / scale)).ToString("G" + ADigits, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value shifted by whole periods into the half period around AFirstValue.
        /// </summary>
        public static double Normalize2FirstValue(this double AValue, double APeriod, double AFirstValue = 0.0)
        {
            // The result lies within half a period of AFirstValue, and exact halves round to even.
            // Example: 370 with period 360 and first value 0 gives 10.
            return AValue - APeriod * Math.Round((AValue - AFirstValue) / APeriod);
        }

        public static double[] FillUpArray(this double[] AArray, double AValue)
        {
            for (int i = 0; i < AArray.Length; i++)
                AArray[i] = AValue;
            return AArray;
        }

        public static double MeanIgnoreNaN(this IEnumerable<double> AValues)
        {
            var values = AValues.Where(v => !double.IsNaN(v)).ToArray();
            // An empty set gives NaN here, where Average would throw.
            return values.Length == 0 ? double.NaN : values.Average();
        }

        /// <summary>
        /// The larger of two values, NaN only if both are NaN.
        /// </summary>
        public static double MinIgnoreNaN(this double AValue, double AOther) => double.IsNaN(AValue) ? AOther : (double.IsNaN(AOther) ? AValue : Math.Min(AValue, AOther));

        /// <summary>
        /// Returns the other value when one is NaN, and NaN only when both are.
        /// </summary>
        public static double MaxIgnoreNaN(this double AValue, double AOther) => double.IsNaN(AValue) ? AOther : (double.IsNaN(AOther) ? AValue : Math.Max(AValue, AOther));

        /// <summary>
        /// Indices of the first minimum and maximum that are not NaN; false if all values are NaN.
        /// </summary>
        public static bool MinMaxIndex(this IEnumerable<double> AValues, out int AMinIndex, out int AMaxIndex)
        {
            // -1 doubles as the "not found" marker. The comparisons are strict, so ties keep the
            // earliest index.
            AMinIndex = AMaxIndex = -1;
            int i = 0;
            double min = double.NaN, max = double.NaN;
            foreach (double value in AValues)
            {
                if (!double.IsNaN(value))
                {
                    if (AMinIndex < 0 || value < min) { min = value; AMinIndex = i; }
                    if (AMaxIndex < 0 || value > max) { max = value; AMaxIndex = i; }
                }
                // Counts NaN entries too, so the indices refer to positions in the original
                // sequence.
                i++;
            }
            return AMinIndex >= 0;
        }

        /// <summary>
        /// All indices holding the minimum and the maximum value.
        /// </summary>
        public static bool MinMaxIndices(this IEnumerable<double> AValues, out IEnumerable<int> AMinIndices, out IEnumerable<int> AMaxIndices)
        {
            // Materialised once, so the sequence is not enumerated again and can be indexed.
            var values = AValues.ToList();
            bool ok = values.MinMaxIndex(out int min, out int max);
            // Ties are found by exact double equality with the value at the first index. Both
            // outputs are empty lists, never null, when there is no number.
            AMinIndices = ok ? Enumerable.Range(0, values.Count).Where(i => values[i] == values[min]).ToList() : new List<int>();
            AMaxIndices = ok ? Enumerable.Range(0, values.Count).Where(i => values[i] == values[max]).ToList() : new List<int>();
            return ok;
        }

        /// <summary>
        /// Linear interpolation at AX between two points; outside them only if AExtrapolate.
        /// </summary>
        public static double Interpolate(this double AX, TVector2D AP1, TVector2D AP2, bool AExtrapolate = true)
        {
            if (!AExtrapolate && (AX < Math.Min(AP1.X, AP2.X) || AX > Math.Max(AP1.X, AP2.X)))
                return double.NaN;
            // Two points on one vertical: the mean of their Y replaces a division by zero. The
            // range check above still applies first.
            if (AP1.X == AP2.X)
                return 0.5 * (AP1.Y + AP2.Y);
            return AP1.Y + (AX - AP1.X) * (AP2.Y - AP1.Y) / (AP2.X - AP1.X);
        }

        /// <summary>
        /// Abscissae where two polynomials meet.
        /// </summary>
        public static IEnumerable<decimal> PointsOfIntersection(TRegression3D APolynom1, TRegression3D APolynom2)
        {
            // The curves meet where the difference polynomial a x² + b x + c is zero. The roots
            // are computed in double, and casting one outside the decimal range throws
            // OverflowException.
            double a = (double)(APolynom1.C2 - APolynom2.C2), b = (double)(APolynom1.C1 - APolynom2.C1), c = (double)(APolynom1.C0 - APolynom2.C0);
            var roots = new List<decimal>();
            // A near-zero a is solved as a line. When b is near zero too, nothing is returned,
            // even for identical polynomials.
            if (Math.Abs(a) < 1e-15)
            {
                if (Math.Abs(b) > 1e-15)
                    roots.Add((decimal)(-c / b));
                return roots;
            }
            double discriminant = b * b - 4 * a * c;
            if (discriminant < 0)
                return roots;
            // q takes the sign of b, so b and the root term never cancel. b = 0 counts as
            // positive. This is the numerically stable form of the quadratic formula.
            double q = -0.5 * (b + Math.Sign(b == 0 ? 1 : b) * Math.Sqrt(discriminant));
            roots.Add((decimal)(q / a));
            // The second root comes from x1·x2 = c/a, i.e. c/q. A double root is added only once.
            // q = 0 requires b = c = 0, where the single root 0 is already in the list.
            if (discriminant > 0 && q != 0)
                roots.Add((decimal)(c / q));
            // Roots are returned in ascending order.
            return roots.OrderBy(r => r);
        }

        /// <summary>
        /// Least squares surface over the points (X, Y): plane c0 + c1 x + c2 y, or with AQuadratic the full quadric
        /// c0 + c1 x + c2 y + c3 x² + c4 x y + c5 y². AWeight weights each value with the Z of its point.
        /// </summary>
        public static bool RegressionFunc3D(TVector3D[] APoints, out double[] ACoefficients, bool AQuadratic, double[] AValues, bool AWeight)
        {
            int n = AQuadratic ? 6 : 3;
            ACoefficients = null;
            var matrix = new double[n, n];
            var vector = new double[n];
            int count = 0;
            for (int i = 0; i < APoints.Length; i++)
            {
                // Skipped entries do not count toward the minimum number of points.
                if (APoints[i].IsNaN || double.IsNaN(AValues[i]))
                    continue;
                double x = APoints[i].X, y = APoints[i].Y, w = AWeight ? APoints[i].Z : 1.0;
                var basis = AQuadratic ? new[] { 1, x, y, x * x, x * y, y * y } : new[] { 1, x, y };
                for (int r = 0; r < n; r++)
                {
                    // Accumulates the weighted normal equations (BᵀWB) c = BᵀWy, one point at a
                    // time.
                    vector[r] += w * basis[r] * AValues[i];
                    for (int c = 0; c < n; c++)
                        matrix[r, c] += w * basis[r] * basis[c];
                }
                count++;
            }
            // Short-circuit: with fewer usable points than coefficients the solver is never called
            // and ACoefficients stays null. The fit is accepted only when Solve returns 0.
            return count >= n && Numerics.LUSolver.Solve(matrix, vector, out ACoefficients) == 0;
        }

        /// <summary>
        /// Horner form of C0 + C1 x + C2 x², with indices 0..2 holding C0..C2.
        /// </summary>
        public static double PolynomValue(this double AX, TVector3D APolynom) => APolynom[0] + AX * (APolynom[1] + AX * APolynom[2]);

        /// <summary>
        /// Value at (AX, AY) of a surface fitted by <see cref="RegressionFunc3D"/>: a plane of 3 or a quadric of 6 coefficients.
        /// </summary>
        public static double PolynomValue(double AX, double AY, double[] ACoefficients)
        {
            double value = ACoefficients[0] + ACoefficients[1] * AX + ACoefficients[2] * AY;
            // Three coefficients give a plane; the quadratic terms are added only when at least
            // six are present.
            if (ACoefficients.Length >= 6)
                value += ACoefficients[3] * AX * AX + ACoefficients[4] * AX * AY + ACoefficients[5] * AY * AY;
            return value;
        }

        public static decimal PolynomValue(decimal AX, TRegression3D APolynom) => APolynom.C0 + AX * (APolynom.C1 + AX * APolynom.C2);

        /// <summary>
        /// Line through two points.
        /// </summary>
        public static TVector3D CalculateLine(TVector2D AP1, TVector2D AP2)
        {
            // Equal X gives infinity or NaN in the double overload and DivideByZeroException in
            // the decimal one. C2 is 0, so the result is also a valid polynomial triple.
            double slope = (AP2.Y - AP1.Y) / (AP2.X - AP1.X);
            return new TVector3D(AP1.Y - slope * AP1.X, slope, 0.0);
        }

        public static TRegression3D CalculateLine(TDecimal2D AP1, TDecimal2D AP2)
        {
            decimal slope = (AP2.Y - AP1.Y) / (AP2.X - AP1.X);
            return new TRegression3D(AP1.Y - slope * AP1.X, slope, 0m);
        }

        /// <summary>
        /// Parabola through three points.
        /// </summary>
        public static TVector3D CalculateParabel(TVector2D AP1, TVector2D AP2, TVector2D AP3)
        {
            // Newton divided differences. Example: (0,0), (1,1), (2,4) give d12 = 1, d23 = 3, c2 =
            // 1, c1 = 1 - 1·(0+1) = 0, C0 = 0, i.e. y = x².
            double d12 = (AP2.Y - AP1.Y) / (AP2.X - AP1.X);
            double d23 = (AP3.Y - AP2.Y) / (AP3.X - AP2.X);
            double c2 = (d23 - d12) / (AP3.X - AP1.X);
            double c1 = d12 - c2 * (AP1.X + AP2.X);
            return new TVector3D(AP1.Y - c1 * AP1.X - c2 * AP1.X * AP1.X, c1, c2);
        }

        /// <summary>
        /// Parabola through two points that stands ACrowning above their chord in the middle between them.
        /// </summary>
        public static TVector3D CalculateParabel(TVector2D AP1, TVector2D AP2, double ACrowning)
        {
            var chord = CalculateLine(AP1, AP2);
            double c2 = -4.0 * ACrowning / Sqr(AP2.X - AP1.X);
            return new TVector3D(chord[0] + c2 * AP1.X * AP2.X, chord[1] - c2 * (AP1.X + AP2.X), c2);
        }

        /// <summary>
        /// The points whose abscissa lies in the range and in none of the excluded intervals.
        /// </summary>
        public static TVector2D[] CopyAndCut(this TVector2D[] APoints, TInterval ARange, IEnumerable<TInterval> AExcludes = null)
        {
            // AExcludes is enumerated again for every point.
            return APoints.Where(p => p.X.IsInInterval(ARange) && (AExcludes == null || !AExcludes.Any(e => p.X.IsInInterval(e)))).ToArray();
        }

        /// <summary>
        /// Least squares line (AQuadratic false) or parabola through the points. AWeight weights each point with the
        /// abscissa length it stands for (half the distance to its neighbours), so that unevenly spaced points count evenly.
        /// AOverdetermined asks for more points than coefficients.
        /// </summary>
        public static bool RegressionFunc2D(TVector2D[] APoints, out TRegression3D ARegression, bool AQuadratic, bool AWeight = false, bool AOverdetermined = false)
        {
            ARegression = TRegression3D.NaN;
            // The number of coefficients to fit: 2 for a line, 3 for a parabola.
            int order = AQuadratic ? 3 : 2;
            var points = APoints?.Where(p => !p.IsNaN).ToArray() ?? new TVector2D[0];
            // A null array counts as empty. AOverdetermined demands one point more than there are
            // coefficients.
            if (points.Length < order + (AOverdetermined ? 1 : 0))
                return false;

            // Neighbours are taken in array order after NaN removal, not in order of X, so the
            // weights assume the points are sorted.
            decimal[] weights = Weights(points, AWeight);
            return Fit(points.Select(p => (decimal)p.X).ToArray(), points.Select(p => (decimal)p.Y).ToArray(), weights, order, out ARegression);
        }

        public static bool RegressionFunc2D(TVector2D[] APoints, out TVector3D ARegression, bool AQuadratic, bool AWeight = false, bool AOverdetermined = false)
        {
            bool ok = RegressionFunc2D(APoints, out TRegression3D regression, AQuadratic, AWeight, AOverdetermined);
            ARegression = ok ? new TVector3D((double)regression.C0, (double)regression.C1, (double)regression.C2) : TVector3D.NaN;
            return ok;
        }

        /// <summary>
        /// Least squares parabola that meets the reference polynomial at AX0: y = ref(AX0) + b (x - AX0) + a (x - AX0)².
        /// </summary>
        public static bool RegressionParabelToParabel2D(this TVector2D[] APoints, out TRegression3D ARegression, decimal AX0, TRegression3D AReference, bool AWeight = false)
        {
            ARegression = TRegression3D.NaN;
            var points = APoints?.Where(p => !p.IsNaN).ToArray() ?? new TVector2D[0];
            // Two points suffice because only C1 and C2 are free; C0 is fixed by the reference.
            if (points.Length < 2 || AReference.IsNaN)
                return false;
            decimal y0 = PolynomValue(AX0, AReference);
            // The fit runs in coordinates shifted to (AX0, y0). AFirst = 1 pins the local constant
            // to zero, so the curve passes through the reference value at AX0.
            if (!Fit(points.Select(p => (decimal)p.X - AX0).ToArray(), points.Select(p => (decimal)p.Y - y0).ToArray(), Weights(points, AWeight), 3, out var local, 1))
                return false;
            ARegression = Shift(y0, local.C1, local.C2, AX0);
            return true;
        }

        /// <summary>
        /// Least squares parabola tangent to the reference polynomial at AX0: y = ref(AX0) + ref'(AX0) (x - AX0) + a (x - AX0)².
        /// </summary>
        public static bool RegressionParabel2FitTangentialParabel2D(this TVector2D[] APoints, out TRegression3D ARegression, decimal AX0, TRegression3D AReference)
        {
            ARegression = TRegression3D.NaN;
            var points = APoints?.Where(p => !p.IsNaN).ToArray() ?? new TVector2D[0];
            // Only the curvature is free, so a single point is enough.
            if (points.Length < 1 || AReference.IsNaN)
                return false;
            decimal y0 = PolynomValue(AX0, AReference);
            // Derivative of the reference at AX0: C1 + 2 C2 AX0.
            decimal slope = AReference.C1 + 2 * AReference.C2 * AX0;
            // Subtracting the tangent line leaves only a (x - AX0)² to fit, hence AFirst = 2. The
            // weights are always 1 here.
            if (!Fit(points.Select(p => (decimal)p.X - AX0).ToArray(), points.Select(p => (decimal)p.Y - y0 - slope * ((decimal)p.X - AX0)).ToArray(), Weights(points, false), 3, out var local, 2))
                return false;
            ARegression = Shift(y0, slope, local.C2, AX0);
            return true;
        }

        // y = AY0 + AC1 (x - AX0) + AC2 (x - AX0)² as C0 + C1 x + C2 x²
        private static TRegression3D Shift(decimal AY0, decimal AC1, decimal AC2, decimal AX0)
        {
            // Expansion back to global coefficients. Example: AY0 = 1, AC1 = 2, AC2 = 3, AX0 = 1
            // gives C0 = 2, C1 = -4, C2 = 3, which is 1 at x = 1.
            return new TRegression3D(AY0 - AC1 * AX0 + AC2 * AX0 * AX0, AC1 - 2 * AC2 * AX0, AC2);
        }

        private static decimal[] Weights(TVector2D[] APoints, bool AWeight)
        {
            var weights = new decimal[APoints.Length];
            for (int i = 0; i < APoints.Length; i++)
            {
                // End points pair with themselves, so each counts half the gap to its only
                // neighbour. Example: X = 0, 1, 3 gives weights 0.5, 1.5, 1. A single point gets
                // weight 1.
                if (!AWeight || APoints.Length < 2)
                    weights[i] = 1;
                else
                    weights[i] = (decimal)Math.Abs(APoints[Math.Min(i + 1, APoints.Length - 1)].X - APoints[Math.Max(i - 1, 0)].X) / 2;
            }
            return weights;
        }

        // weighted least squares of the coefficients from AFirst to AOrder-1 of y = sum c_k x^k (the others stay zero)
        private static bool Fit(decimal[] AX, decimal[] AY, decimal[] AW, int AOrder, out TRegression3D ARegression, int AFirst = 0)
        {
            ARegression = TRegression3D.NaN;
            // Only coefficients AFirst..AOrder-1 are unknowns; the lower ones are fixed at zero.
            int n = AOrder - AFirst;
            var matrix = new decimal[n, n];
            var vector = new decimal[n];
            try
            {
                for (int i = 0; i < AX.Length; i++)
                {
                    var powers = new decimal[AOrder];
                    powers[0] = 1;
                    for (int k = 1; k < AOrder; k++)
                        powers[k] = powers[k - 1] * AX[i];
                    for (int r = 0; r < n; r++)
                    {
                        vector[r] += AW[i] * powers[AFirst + r] * AY[i];
                        for (int c = 0; c < n; c++)
                            matrix[r, c] += AW[i] * powers[AFirst + r] * powers[AFirst + c];
                    }
                }
                // The fit is accepted only when the solver returns 0.
                if (Numerics.LUSolver.Solve(matrix, vector, out decimal[] solution) != 0)
                    return false;
                // Coefficients below AFirst stay at zero in the returned triple.
                var coefficients = new decimal[3];
                for (int r = 0; r < n; r++)
                    coefficients[AFirst + r] = solution[r];
                ARegression = new TRegression3D(coefficients[0], coefficients[1], coefficients[2]);
                return true;
            }
            catch (OverflowException)
            {
                // Decimal arithmetic throws OverflowException where double would yield infinity.
                // Such a fit is reported as failed instead.
                return false;
            }
        }
    }
}
