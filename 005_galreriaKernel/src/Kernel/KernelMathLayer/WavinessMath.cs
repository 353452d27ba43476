using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    /// <summary>
    /// Waviness of a gear: the flank deviations laid over the rotation angle (single flank composite) and their harmonic orders,
    /// X sin(k t) + Y cos(k t) over the angle t.
    /// </summary>
    public static class WavinessMath
    {
        private const StatusMask NotUsed = StatusMask.Invalid | StatusMask.Skip | StatusMask.Outlier | StatusMask.Gap;

        // roll angle of a flank point: its roll length over the base radius
        private static double RollAngle(TInvolutePointResult APoint) => Math.Tan(APoint.Alpha);

        /// <summary>
        /// Rotation angle at which the flank meets its partner at the reference roll length and height.
        /// </summary>
        public static double StartingAngle(TGearNominals ANominals, TFlankDirection AFlankDirection, double AReferenceHeight, double AReferenceRoll)
        {
            var flank = ANominals.Flanks[AFlankDirection];
            double sigma = ANominals.NominalOrientation.AsDouble() * AFlankDirection.AsDouble();
            double height = double.IsNaN(AReferenceHeight) ? 0.0 : AReferenceHeight;
            double roll = double.IsNaN(AReferenceRoll) ? 0.0 : AReferenceRoll / flank.Rb;
            return sigma * roll - height * Math.Tan(flank.Betabn) / flank.Rb;
        }

        /// <summary>
        /// Adds the deviations of a flank scan over the rotation angle: tooth position plus roll angle less the helix twist, from
        /// AReferenceAngle. The corrections of the elimination options are taken off. Returns the scan's id, or -1 where it has no
        /// valid points; AMaxAngleStep is the largest angle between neighbouring points. A scan may be laid on another tooth
        /// (ASimulatedToothIndex, zero based) and added under another id (AID).
        /// </summary>
        public static int AddPointDeviations(List<TCompositeDeviation> ADeviations, List<TObjectPointDeviation> AOriginals, TGearSurfacePointobject ASource,
            TGearNominals ANominals, TWavinessEliminationOptions AOptions, double AReferenceAngle, double AReferenceRadius, out double AMaxAngleStep,
            int ASimulatedToothIndex = -1, int AID = -1)
        {
            int tooth = ASimulatedToothIndex >= 0 ? ASimulatedToothIndex : Math.Max(0, ASource.CountingNo - 1);
            int id = AID >= 0 ? AID : ASource.ID;
            AMaxAngleStep = double.NaN;
            var flank = ANominals.Flanks[ASource.FlankDirection];
            double sigma = ANominals.NominalOrientation.AsDouble() * ASource.FlankDirection.AsDouble();
            double scale = double.IsNaN(AReferenceRadius) ? 1.0 : AReferenceRadius / flank.Rb;
            var positions = new List<double>();
            foreach (var point in ASource.Points ?? new TInvolutePointResult[0])
            {
                if (double.IsNaN(point.F) || double.IsNaN(point.Alpha) || point.Status.TestOneFlag(NotUsed))
                    continue;
                double position = ANominals.AngularDirection * ANominals.Pitch * tooth
                    + sigma * RollAngle(point) - point.Zeta * Math.Tan(flank.Betabn) / flank.Rb - AReferenceAngle;
                position = position.NormalizeAngle();
                double deviation = point.F - ASource.CalculateRegressionCorrection(point, AOptions.wavinessCompositeMode);
                if (AOptions.slopeElimination == CorrectionType.Mean)
                    deviation -= ASource.CalculateRegressionCorrection(point, AOptions.meanSlopeRegression);
                if (AOptions.crowningElimination == CorrectionType.Mean)
                    deviation -= ASource.CalculateRegressionCorrection(point, AOptions.meanCrowningRegression);
                ADeviations.Add(new TCompositeDeviation(position, scale * deviation, id, point.Status));
                AOriginals?.Add(new TObjectPointDeviation(position, scale * deviation, point.Status));
                positions.Add(position);
            }
            if (positions.Count == 0)
                return -1;
            // the largest step round the circle is the turn outside the scan, wherever the angles wrap
            positions.Sort();
            positions.Add(positions[0] + 2 * Math.PI);
            var steps = positions.Zip(positions.Skip(1), (a, b) => b - a).OrderByDescending(step => step).ToList();
            AMaxAngleStep = steps.Count > 1 ? steps[1] : 0.0;
            return id;
        }

        /// <summary>
        /// Options of a waviness task: the orders (minimal_order, maximal_order, by default up to three times the tooth count), the
        /// amplitude and remaining sigma thresholds, the wave angle (betaw) range.
        /// </summary>
        public static TWavinessOptions ReadWavinessOptions(IXMLDOMNode ATaskNode, double ARb, int AZz)
        {
            var options = new TWavinessOptions(ATaskNode.GetOption("maximal_order", 3 * AZz))
            {
                minOrder = ATaskNode.GetOption("minimal_order", 1),
                minAmplitudeThreshold = ATaskNode.GetOption("amplitude_threshold", 0.0),
                remainingSigmaThreshold = ATaskNode.GetOption("sigma_threshold", 0.0),
                maxResultCount = ATaskNode.GetOption("result_count", 0)
            };
            var betaw = ATaskNode.GetFeatureNode("betaw");
            options.maxBeta = CommonMath.DegToRad(betaw.GetOption("maximum", 0.0));
            options.minBeta = CommonMath.DegToRad(betaw.GetOption("minimum", 0.0));
            return options;
        }

        // least squares sine and cosine of one order over the weighted values
        private static TWavinessOrder FitOrder(IList<double> AAngles, IList<double> AValues, IList<double> AWeights, int AOrder, double ABeta = 0.0)
        {
            double ss = 0, sc = 0, cc = 0, sy = 0, cy = 0;
            for (int i = 0; i < AAngles.Count; i++)
            {
                double s = Math.Sin(AOrder * AAngles[i]), c = Math.Cos(AOrder * AAngles[i]), w = AWeights[i];
                ss += w * s * s; sc += w * s * c; cc += w * c * c; sy += w * s * AValues[i]; cy += w * c * AValues[i];
            }
            double det = ss * cc - sc * sc;
            if (Math.Abs(det) < 1e-300)
                return new TWavinessOrder(AOrder, 0.0, 0.0, ABeta);
            return new TWavinessOrder(AOrder, (sy * cc - cy * sc) / det, (cy * ss - sy * sc) / det, ABeta);
        }

        private static double Weight(TCompositeDeviation ADeviation) => ADeviation.Weight > 0.0 ? ADeviation.Weight : 1.0;

        /// <summary>
        /// Harmonic orders of the composite deviations from AMinOrder to the options' maximal order whose amplitude reaches the
        /// amplitude threshold; with AValid false (gaps in the angle) each order is found alone, else they are fitted one after
        /// the other on what the stronger ones leave.
        /// </summary>
        public static List<TWavinessOrder> AnalyzeWaviness(this List<TCompositeDeviation> ADeviations, int AMinOrder, TWavinessOptions AOptions, bool AValid = true)
        {
            var used = ADeviations.Where(d => !d.Status.TestOneFlag(NotUsed) && !double.IsNaN(d.Deviation)).ToList();
            var angles = used.Select(d => d.Position).ToList();
            var weights = used.Select(Weight).ToList();
            var values = used.Select(d => d.Deviation).ToList();
            var orders = new List<TWavinessOrder>();
            if (used.Count == 0)
                return orders;
            double mean = values.Average();
            var remaining = values.Select(v => v - mean).ToList();
            for (int order = Math.Max(1, Math.Max(AMinOrder, AOptions.minOrder)); order <= AOptions.maxOrder; order++)
            {
                var found = FitOrder(angles, AValid ? remaining : values.Select(v => v - mean).ToList(), weights, order);
                if (found.Amplitude() < AOptions.minAmplitudeThreshold)
                    continue;
                orders.Add(found);
                if (AValid)
                    for (int i = 0; i < remaining.Count; i++)
                        remaining[i] -= found.Value(angles[i]);
            }
            if (AOptions.maxResultCount > 0)
                orders = orders.OrderByDescending(o => o.Amplitude()).Take(AOptions.maxResultCount).ToList();
            return orders;
        }

        private static double RemainingSigma(List<TCompositeDeviation> ADeviations, List<TWavinessOrder> AOrders, bool AStore)
        {
            var used = ADeviations.Where(d => !d.Status.TestOneFlag(NotUsed) && !double.IsNaN(d.Deviation)).ToList();
            if (used.Count == 0)
                return double.NaN;
            double mean = used.Average(d => d.Deviation);
            double sum = 0.0;
            foreach (var deviation in used)
            {
                double remaining = deviation.Deviation - mean - AOrders.Sum(o => o.Value(deviation.Position));
                if (AStore)
                    deviation.RemainingDeviation = remaining;
                sum += remaining * remaining;
            }
            return Math.Sqrt(sum / used.Count);
        }

        /// <summary>
        /// Takes the orders off the deviations (their remaining deviation) and returns the remaining standard deviation.
        /// </summary>
        public static double OptimizeWaviness(this List<TCompositeDeviation> ADeviations, List<TWavinessOrder> AOrders, TWavinessOptions AOptions,
            int AStartIndex = 0, ILoggerNX ALogger = null, string AInfo = null)
        {
            double sigma = RemainingSigma(ADeviations, AOrders.Skip(AStartIndex).ToList(), true);
            ALogger?.Info($"{AInfo} waviness: {AOrders.Count} orders, remaining sigma {sigma}");
            return sigma;
        }

        /// <summary>
        /// Remaining standard deviation of the deviations less the orders, the deviations unchanged.
        /// </summary>
        public static double TestWaviness(List<TCompositeDeviation> ADeviations, List<TWavinessOrder> AOrders, TWavinessOptions AOptions)
        {
            return RemainingSigma(ADeviations, AOrders, false);
        }

        /// <summary>
        /// Harmonic orders over a flank: waves along the roll length l and the height z, (k / rb)(l + z tan βw), with βw the
        /// options' wave angle.
        /// </summary>
        public static List<TWavinessOrder> Analyze2DWaviness(List<TFlankDeviationInfo> ALines, TGearFlankNominals AFlankNominals, TWavinessOptions AOptions)
        {
            var points = ALines.Where(l => l?.FlankPointDeviations != null).SelectMany(l => l.FlankPointDeviations)
                .Where(p => p != null && !p.Status.TestOneFlag(NotUsed) && !double.IsNaN(p.Deviation)).ToList();
            var orders = new List<TWavinessOrder>();
            if (points.Count == 0)
                return orders;
            double tanBeta = Math.Tan(AOptions.maxBeta);
            var angles = points.Select(p => (p.Position[0] + p.Position[1] * tanBeta) / AFlankNominals.Rb).ToList();
            var weights = points.Select(p => p.Weight > 0.0 ? p.Weight : 1.0).ToList();
            double mean = points.Average(p => p.Deviation);
            var values = points.Select(p => p.Deviation - mean).ToList();
            for (int order = Math.Max(1, AOptions.minOrder); order <= AOptions.maxOrder; order++)
            {
                var found = FitOrder(angles, values, weights, order, AOptions.maxBeta);
                if (found.Amplitude() >= AOptions.minAmplitudeThreshold)
                    orders.Add(found);
            }
            return orders;
        }
    }
}
