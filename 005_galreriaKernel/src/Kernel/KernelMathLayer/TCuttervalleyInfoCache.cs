/*
 * Finds cutter valleys along one flank's measured involute points and derives a feed from their
 * spacing. The constructor sorts the points by Zeta, removes a regression trend and keeps the
 * residual after Gauss filtering. Calculate takes a feed estimate from an autocorrelation of that
 * residual when none is given. It then correlates a parabolic pulse with the detrended points,
 * refines each peak with a local parabola, fits a line through the results and fills
 * Cuttervalleys. The static methods combine several calculated caches into a common feed and its
 * sign, and Store writes the valleys to the XML results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public partial class TCuttervalleyInfoCache
    {
        /// <summary>
        /// Calculate looks up the first entry at or beyond each valley's Z in this array to take
        /// its nominal X and Y.
        /// </summary>
        readonly TInvolutePointResult[] InvolutePointResults;

        /// <summary>
        /// Pairs of (Zeta, F), with the regression trend subtracted when that fit succeeds; the
        /// pulse correlation runs on these.
        /// </summary>
        readonly TVector2D[] Points;

        /// <summary>
        /// Sample spacing along Zeta, for example a span of 20 over 400 points gives 0.05; it turns
        /// feeds into sample counts.
        /// </summary>
        readonly double ZStep;

        /// <summary>
        /// Detrended F minus its Gauss-filtered value at each index; only used for the
        /// autocorrelation when no feed estimate is given.
        /// </summary>
        readonly TVector2D[] Vorfilterung;

        /// <summary>
        /// Cleared and refilled by a successful Calculate; its counts and Z values feed the static
        /// methods, and Store writes it out.
        /// </summary>
        public List<TCuttervalley> Cuttervalleys = new List<TCuttervalley>();

        /// <summary>
        /// the lead whose cutter valleys are evaluated
        /// </summary>
        public TCommonRootObject CommonObject { get; private set; }

        /// <summary>
        /// wird die Vorschubrichtung ermittelt
        /// </summary>
        public static WorkpieceResult CalculateFeedDirection(IEnumerable<TCuttervalleyInfoCache> ACuttervalleyInfoCaches, double AZz, ref double AFeed)
        {
            // The first cache is the reference, and the other cache is the first one with a
            // different, non-negative CountingNo whose angle difference yields a positive step
            // count.
            const double lDirPeriod = 2.0 * Math.PI;
            // Angle per step of AZz, for example 2π/40 ≈ 0.157 rad when AZz is 40.
            double lStep = lDirPeriod / AZz;
            IList<TCuttervalley> lOtherCuttervalleys = new List<TCuttervalley>();
            int lOtherCountingNo = 0;
            double lSelZ = double.NaN;
            double lSelOtherZ = double.NaN;
            if (ACuttervalleyInfoCaches.Count() > 1)
            {
                double lFieb = ACuttervalleyInfoCaches.First().Fieb;
                IList<TCuttervalley> lCuttervalleys = ACuttervalleyInfoCaches.First().Cuttervalleys;
                int lCountingNo = ACuttervalleyInfoCaches.First().CountingNo;
                foreach (TCuttervalleyInfoCache lItem in ACuttervalleyInfoCaches)
                {
                    lOtherCountingNo = lItem.CountingNo;
                    if (lOtherCountingNo >= 0 && lOtherCountingNo != lCountingNo)
                    {
                        // Becomes the count difference to the reference; after the break it is the
                        // value used for the distance estimate and the sign test.
                        lOtherCountingNo -= lCountingNo;
                        double lDifAngle = lItem.Fieb - lFieb;
                        if (!double.IsNaN(lDifAngle))
                        {
                            lDifAngle = CommonMath.Normalize2FirstValue(lDifAngle, lDirPeriod, Math.PI);
                            if (lDifAngle > 0.8 * Math.PI && lDifAngle < 1.2 * Math.PI)
                            {
                                // in diesem Fall ist die Richtung nicht eindeutig festlegbar
                                continue;
                            }
                            // Rounds the angle difference to whole steps modulo AZz, for example
                            // 0.5 rad / 0.157 ≈ 3.2 gives 3 and selects this cache; zero or
                            // negative results keep searching.
                            int lDir2 = (int)Math.Round(lDifAngle / lStep) % (int)AZz;
                            if (lDir2 > 0)
                            {
                                lOtherCuttervalleys = lItem.Cuttervalleys;
                                break;
                            }
                        }
                    }
                }
                if (lOtherCuttervalleys.Count == 0)
                {
                    return WorkpieceResult.EvaluationError;
                }
                // Wraps the count difference into a signed range, for example 30 with AZz 40
                // becomes -10.
                if (lOtherCountingNo > AZz / 2)
                {
                    lOtherCountingNo -= (int)Math.Round(AZz);
                }
                // Expected Z distance between matching valleys, for example feed 2, difference -10
                // and AZz 40 give |2·(-10)/40| = 0.5.
                double lDifEstimated = Math.Abs(AFeed * lOtherCountingNo / AZz);
                // Starting the error at AFeed means only pairs deviating by less than one feed can
                // be selected; with a zero or negative AFeed none is.
                double lError = AFeed;
                // Abweichung vom lDifEstimated
                for (int i = 0; i < lCuttervalleys.Count; i++)
                {
                    // Every valley pair of the two caches is compared, and the pair whose distance
                    // is closest to the estimate is kept.
                    double lz = lCuttervalleys[i].Z;
                    for (int k = 0; k < lOtherCuttervalleys.Count; k++)
                    {
                        double lz2 = lOtherCuttervalleys[k].Z;
                        var lAbw = Math.Abs(Math.Abs(lz - lz2) - lDifEstimated);
                        if (lAbw < lError)
                        {
                            lSelZ = lz;
                            lSelOtherZ = lz2;
                            lError = lAbw;
                        }
                    }
                }
            }
            // Also reached with fewer than two caches, since nothing was selected then.
            if (double.IsNaN(lSelOtherZ))
            {
                return WorkpieceResult.EvaluationError;
            }
            // AFeed is negated when the Z difference and the count difference have opposite signs,
            // for example Z 5.0 against 4.5 with difference -10 gives (-0.5)(-10) = 5, so AFeed is
            // unchanged.
            if ((lSelOtherZ - lSelZ) * lOtherCountingNo < 0)
            {
                AFeed = -AFeed;
            }
            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// berechnet den Hauptvorschub aller Flanken
        /// </summary>
        public static double CalculateMainFeed(IEnumerable<TCuttervalleyInfoCache> ACuttervalleyInfoCaches)
        {
            // Each cache contributes the pair (|Feed|, valley count).
            long lMaxCuttervalleys = 0;
            List<TVector2D> lRadialFeeds = new List<TVector2D>();
            foreach (TCuttervalleyInfoCache lItem in ACuttervalleyInfoCaches)
            {
                double d = Math.Abs(lItem.Feed);
                long e = lItem.Cuttervalleys.Count;
                lRadialFeeds.Add(new TVector2D(d, e));
                lMaxCuttervalleys = Math.Max(lMaxCuttervalleys, e);
            }
            TInterval lRadialFeedRange = new TInterval();
            // alle feeds entfernen, die keine "echte" Anzahl ergeben
            int ln = 0;
            double est_feed = 0;
            // Drops caches with more than one valley fewer than the maximum, for example with a
            // maximum of 12 it keeps 11 and 12 and drops 10; walking backwards keeps RemoveAt from
            // shifting unvisited entries.
            for (int li = lRadialFeeds.Count - 1; li >= 0; li--)
            {
                if (lRadialFeeds[li][1] < lMaxCuttervalleys - 1)
                {
                    lRadialFeeds.RemoveAt(li);
                    continue;
                }
                lRadialFeedRange.Expand(lRadialFeeds[li][0]);
                ++ln;
                est_feed += lRadialFeeds[li][0];
            }
            // Ascending by feed, so the relative gaps below compare neighbouring feeds.
            lRadialFeeds.Sort((feed1, feed2) => feed1[0] == feed2[0] ? 0 : feed1[0] > feed2[0] ? 1 : -1);
            est_feed /= ln;

            // nach relativem Gap gruppieren
            TVector2D[] lRadialClasses = lRadialFeeds.ToArray();
            // The second component is reused as a class id, and the smallest feed starts class 0.
            lRadialClasses[0][1] = 0;
            for (int li = 0; li < lRadialClasses.Length - 1; li++)
            {
                // A gap above 5% opens a new class, for example 2.00 to 2.08 is 4% and stays in
                // the class, while 2.08 to 2.20 is about 5.8% and starts the next.
                if ((lRadialClasses[li + 1][0] - lRadialClasses[li][0]) / lRadialClasses[li][0] > 0.05)
                {
                    lRadialClasses[li + 1][1] = lRadialClasses[li][1] + 1;
                }
                else
                {
                    lRadialClasses[li + 1][1] = lRadialClasses[li][1];
                }
            }

            int max_class_count = 0;
            int best_class = 0;
            int class_counter = 0;
            int current_class_id = 0;
            // Sorting makes each class one contiguous run, so counting run lengths finds the
            // largest class; the strict comparison keeps the earlier class on ties.
            Array.ForEach(lRadialClasses, f =>
            {
                if (Math.Round(f[1]) == current_class_id)
                {
                    ++class_counter;
                    return;
                }
                if (class_counter > max_class_count)
                {
                    best_class = current_class_id;
                    max_class_count = class_counter;
                }
                class_counter = 1;
                current_class_id = (int)Math.Round(f[1]);
            });
            if (class_counter > max_class_count)
            {
                best_class = current_class_id;
            }
            est_feed = 0;
            class_counter = 0;
            // Averages the feeds of the winning class, for example 2.00, 2.08 and 2.20 give
            // classes 0, 0 and 1, and the result is 2.04.
            Array.ForEach(lRadialClasses, f =>
            {
                if (Math.Round(f[1]) == best_class)
                {
                    est_feed += f[0];
                    ++class_counter;
                }
            });
            est_feed /= class_counter;
            return est_feed;
        }

        /// <summary>
        /// Set by Calculate to the fitted line's slope, even when that calculation is then
        /// rejected, and overwritten by Store with the main feed.
        /// </summary>
        public double Feed { get; protected set; }

        public double Fieb { get; protected set; }

        /// <summary>
        /// Negative values exclude a cache from the direction search.
        /// </summary>
        public int CountingNo { get; protected set; }

        public TFlankDirection FlankDirection { get; protected set; }

        /// <param name="AZSpan">
        /// Abwälz bzw. Meßspanne Zylinder
        /// </param>
        public TCuttervalleyInfoCache(TCommonRootObject ACommonObject, TInvolutePointResult[] AInvolutepointResults, double AZSpan, double AFieb, int ACountingNo, TFlankDirection AFlankDirection)
        {
            this.CommonObject = ACommonObject;
            this.InvolutePointResults = AInvolutepointResults;

            this.Fieb = AFieb;
            this.CountingNo = ACountingNo;
            this.FlankDirection = AFlankDirection;
            // aufsteigend sortieren nach Zeta (NbZylinder)
            AInvolutepointResults.SortAscending<TInvolutePointResult, double>(pt => { return pt.Zeta; });
            // Built after sorting, so index order in Points follows ascending Zeta.
            this.Points = (from pt in AInvolutepointResults select new TVector2D(pt.Zeta, pt.F)).ToArray();
            TVector3D lSlope = TVector3D.Zero;
            if (CommonMath.RegressionFunc2D(Points, out lSlope, true, false, false))
            {
                // Regressionsgerade von den Punkten subtrahieren
                for (int i = 0; i < Points.Length; i++)
                {
                    // Subtracts the fitted polynomial's value at each Zeta, which removes the
                    // overall trend of F.
                    Points[i][1] -= CommonMath.PolynomValue(Points[i][0], lSlope);
                }
            }
            this.ZStep = AZSpan / this.Points.Length;
            // The filter length is an eighth of the point count, for example 50 for 400 points.
            int lLength = Points.Length / 8;
            this.Vorfilterung = KernelMath2.GaussFilter(Points, lLength);
            for (int i = 0; i < Points.Length; i++)
            {
                Vorfilterung[i][1] = Points[i][1] - Vorfilterung[i][1];
            }
        }

        public WorkpieceResult Calculate(double AFeedEstimate = double.NaN)
        {
            // Without an estimate, maxima above 10% of the first autocorrelation value are fitted
            // with a line, refitting while CleanMaxima reports removals at 10% of the slope; the
            // slope becomes the estimate.
            if (double.IsNaN(AFeedEstimate))
            {
                List<TVector2D> lKorrelationResult = KernelMath2.Korrelation(Vorfilterung, Vorfilterung, ZStep, true);
                List<TVector2D> lMaxima = KernelMath2.SearchMaxima(lKorrelationResult, 2, 0.1 * lKorrelationResult[0][1], AFeedEstimate, true);
                TVector3D lFunction;
                do
                {
                    if (!CommonMath.RegressionFunc2D(lMaxima.ToArray(), out lFunction, false, false, false))
                    {
                        return WorkpieceResult.EvaluationError;
                    }
                }
                while (KernelMath2.CleanMaxima(lMaxima, lFunction, 0.1 * lFunction[1]) > 0);
                AFeedEstimate = lFunction[1];
            }
            // Half a feed in samples, for example feed 2 with ZStep 0.05 gives 20, so the pulse
            // has 41 samples.
            int lvalueCount = (int)(AFeedEstimate / ZStep / 2);
            TVector2D[] lPulse = new TVector2D[2 * lvalueCount + 1];
            for (int i = -lvalueCount; i <= lvalueCount; i++)
            {
                // x runs from -feed/2 to +feed/2, so the pulse is a parabola going from -0.36 at
                // the centre to 0.64 at both ends.
                double x = 0.5 * AFeedEstimate / lvalueCount * i;
                lPulse[lvalueCount + i] = new TVector2D(x, CommonMath.Sqr(2 * x / AFeedEstimate) - 0.36);
            }
            List<TVector2D> lPulsKorrelation = KernelMath2.Korrelation(lPulse, Points, ZStep, false);
            double max_kk = 0;
            lPulsKorrelation.ForEach(p => max_kk = Math.Max(max_kk, p[1]));
            // Peaks must be at least lvalueCount/2 apart and reach 10% of the largest correlation.
            List<TVector2D> lPulsMaxima = KernelMath2.SearchMaxima(lPulsKorrelation, lvalueCount / 2, 0.1 * max_kk, AFeedEstimate, false);
            // Werte verfeinern
            List<TVector2D> lFeedResults = new List<TVector2D>(lPulsMaxima.Count);
            for (int i=0; i<lPulsMaxima.Count; i++)
            {
                // The window is one feed wide around the peak position; below, the second
                // component is used as the valley's Z and the first as its index.
                TInterval lRange = new TInterval(lPulsMaxima[i][1] - 0.5 * AFeedEstimate, lPulsMaxima[i][1] + 0.5 * AFeedEstimate);
                // relevante Daten ausschneiden und Regressionsparabel bestimmen
                TVector2D[] lPoints = CommonMath.CopyAndCut(Points, lRange);
                TVector2D lVorausschuss = lPulsMaxima[i];
                TVector3D reg_vector = TVector3D.Zero;
                if (CommonMath.RegressionFunc2D(lPoints, out reg_vector, true, false, true))
                {
                    double lZOffsAdd = 0;
                    if (reg_vector[2] != 0)
                    {
                        // Vertex of the local parabola, taking reg_vector as constant, linear and
                        // quadratic coefficients; b = -0.4 and c = 0.1 give Z = 2.0, which
                        // replaces the peak position. With c zero the peak position is kept.
                        lZOffsAdd = -reg_vector[1] / 2 / reg_vector[2];
                        lVorausschuss[1] = lZOffsAdd;
                    }
                    lFeedResults.Add(lVorausschuss);
                }
            }
            TVector3D lRegVec = TVector3D.Zero;
            if (lFeedResults.Count > 1)
            {
                CommonMath.RegressionFunc2D(lFeedResults.ToArray(), out lRegVec, false, false, true);
            }
            // With three or more results the line is refitted while CleanMaxima reports removals
            // at 20% of the slope; with fewer, the slope is forced to the estimate.
            if (lFeedResults.Count > 2)
            {
                do
                {
                    if (!CommonMath.RegressionFunc2D(lFeedResults.ToArray(), out lRegVec, false, false, true))
                    {
                        return WorkpieceResult.EvaluationError;
                    }
                }
                while (KernelMath2.CleanMaxima(lFeedResults, lRegVec, 0.2 * lRegVec[1]) > 0);
            }
            else
            {
                lRegVec[1] = AFeedEstimate;
            }
            Feed = lRegVec[1];
            // Abweichung über 25% ist zu groß, wird komplett verworfen
            if (Math.Abs(lRegVec[1] - AFeedEstimate) > 0.25 * Math.Max(AFeedEstimate, lRegVec[1]))
            {
                return WorkpieceResult.EvaluationError;
            }
            this.Cuttervalleys.Clear();
            lFeedResults.ForEach(p =>
            {
                // Valleys lying beyond the last involute point get no entry; Iz is the fitted line
                // evaluated at the valley's index.
                int n = InvolutePointResults.IndexOf(pt => pt.Zeta >= p[1]);
                if (n >= 0)
                {
                    Cuttervalleys.Add(new TCuttervalley() { Z = p[1], Iz = lRegVec[0] + lRegVec[1] * p[0], Index = p[0], X = this.InvolutePointResults[n].NominalXYZ.X, Y = this.InvolutePointResults[n].NominalXYZ.Y });
                }
            });
            return WorkpieceResult.NoError;
        }

        internal void Store(MSXML2.IXMLDOMNode ATaskNode, double main_feed, double gradient)
        {
            this.Feed = main_feed;
            // Earlier cuttervalleys features are removed before the new one is created.
            this.CommonObject.ResultsNode.DeleteNodes("feature[@type='cuttervalleys']");
            MSXML2.IXMLDOMElement lFeatureNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, this.CommonObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "cuttervalleys"));
            lFeatureNode.SetAttributeValue("feed", main_feed);
            lFeatureNode.SetAttributeValue("gradient", gradient);
            lFeatureNode = lFeatureNode.AddElement("values");
            foreach (TCuttervalley lCuttervalley in this.Cuttervalleys)
            {
                // Each valley becomes a value element with Z as its text and index, iz, x and y as
                // attributes.
                MSXML2.IXMLDOMElement lValueNode = lFeatureNode.AddElement("value");
                lValueNode.SetAttributeValue("index", lCuttervalley.Index);
                lValueNode.SetValue(lCuttervalley.Z);
                lValueNode.SetAttributeValue("iz", lCuttervalley.Iz);
                lValueNode.SetAttributeValue("x", lCuttervalley.X);
                lValueNode.SetAttributeValue("y", lCuttervalley.Y);
            }
        }
    }
}
