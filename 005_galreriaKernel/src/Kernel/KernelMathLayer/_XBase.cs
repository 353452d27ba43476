/*
 * Models integer-order waviness terms as sine/cosine component pairs, holds per-point deviation
 * records and the option structs for waviness evaluation, and runs extension methods over lists of
 * composite deviations. Points are ordered by angular position. They are then reduced to an upper
 * envelope across scans, weighted by the angular span each covers, with gaps and the seam at the
 * start and end of the list marked as edge points, and centred on their weighted mean. They are
 * finally split into a long-wave part and a short-wave residual by a Gaussian filter or a circular
 * moving average. The methods share state through each point's Weight, Status flags and
 * ShortWaveDeviation. They rely on the list being sorted ascending by position, and the averaging
 * and segmenting steps read the weights and EdgePoint flags that MarkGapsFillWeights sets.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
        //#region Struct TWavinessOrder
        public struct TWavinessOrder
        {
                /// <summary>
                /// Harmonic order of the term. Amplitude, Phase and both Value overloads return NaN
                /// when it is zero, which is also how the combining constructor marks a mismatched
                /// sum.
                /// </summary>
                private int order;
                /// <summary>
                /// Coefficient of the sine term in Value; Y below is the coefficient of the cosine
                /// term.
                /// </summary>
                private double X;
                private double Y;
                /// <summary>
                /// Cached X² + Y², kept in step with X and Y by every constructor so Sqr and
                /// Amplitude need no recomputation.
                /// </summary>
                private double squared;
                /// <summary>
                /// Angle whose tangent is cached in tanBetaW and scales the z term of the
                /// three-argument Value.
                /// </summary>
                private double betaW;
                private double tanBetaW;
                /// <summary>
                /// Stored as given, returned by Remaining and carried unchanged through the copy
                /// and combining constructors.
                /// </summary>
                private double sigmaR;

                public int Order(){ return this.order; }
                public double Sqr(){ return this.squared;}
                public double Beta(){ return this.betaW; }
                public double Remaining(){ return this.sigmaR; }
                /// <summary>
                /// Returns √(X² + Y²) for positive orders; for example X = 3, Y = 4 gives 5. Zero
                /// and negative orders give NaN.
                /// </summary>
                public double Amplitude()
                { 
                        if(this.order > 0){ 
                                return Math.Sqrt(this.squared); 
                        } 
                        return System.Double.NaN; 
                }
                /// <summary>
                /// Angle of the component vector from Atan2(Y, X), so X = 0, Y = 1 gives π/2. Zero
                /// and negative orders give NaN.
                /// </summary>
                public double Phase()
                { 
                        if(this.order > 0){ 
                                return Math.Atan2(this.Y, this.X); 
                        } 
                        return System.Double.NaN; }        
                /// <summary>
                /// Evaluates X·sin(n·t) + Y·cos(n·t) for order n. For example n = 2 and t = π/4
                /// give sin = 1 and cos = 0, so the result is X. Only order zero is rejected here,
                /// so negative orders still return a number.
                /// </summary>
                public double Value(double t)
                {
                        if(this.order == 0){ return System.Double.NaN; } 
                        return (this.X * Math.Sin(t * (double)this.order) + this.Y * Math.Cos(t * (double)this.order));   
                }
                /// <summary>
                /// Same harmonic, but the argument is built from l and z instead of a single angle,
                /// with z tilted by tan(betaW).
                /// </summary>
                public double Value(double l, double z, double ARb)
                { 
                        if(this.order == 0){ return System.Double.NaN; } 
                        // With betaW = 0 the z term drops out; for example order 3, ARb = 2 and l
                        // = 1 give tT = 1.5 for any z.
                        double tT = (double)(this.order)/ARb * (l + z * tanBetaW); 
                        return (this.X * Math.Sin(tT) + this.Y * Math.Cos(tT));
                }
                /// <summary>
                /// Derives squared and tanBetaW once from the inputs, so the accessors and the
                /// Value overloads read cached values.
                /// </summary>
                public TWavinessOrder(int AOrder, double ASinComponent, double ACosComponent, double ABetaW = 0, double ASigma = 0)
                { 
                        order = AOrder; X = ASinComponent; Y = ACosComponent;this.squared = this.X * this.X + this.Y * this.Y; betaW = ABetaW; tanBetaW = Math.Tan(this.betaW); sigmaR=ASigma; 
                }
                /// <summary>
                /// Copies order, components, betaW and sigmaR, then recomputes the cached squared
                /// and tanBetaW from the copied values rather than reading them from the source.
                /// </summary>
                public TWavinessOrder(TWavinessOrder AWOrder) 
                {
                        this.order = AWOrder.order; this.X = AWOrder.X; this.Y = AWOrder.Y; this.squared = this.X*this.X + this.Y*this.Y; this.betaW = AWOrder.betaW; tanBetaW = Math.Tan(this.betaW); this.sigmaR = AWOrder.Remaining(); 
                }
                /// <summary>
                /// Vector sum of two terms: components are added and the cached square recomputed.
                /// betaW and sigmaR come from the first operand only. For example (order 2, X 1, Y
                /// 0) plus (order 2, X 0, Y 1) gives X = Y = 1, squared 2 and amplitude √2.
                /// </summary>
                public TWavinessOrder(TWavinessOrder AWOrder, TWavinessOrder ASecondOrder) : this(AWOrder)
                {
                        // Adding terms of different orders has no single harmonic meaning, so
                        // order is zeroed. Every evaluating method then returns NaN for the
                        // result.
                        if (AWOrder.order != ASecondOrder.order)
                        {
                                this.order = 0;
                        }

                        // The first operand's components are already in place from the chained
                        // copy constructor, so only the second operand's are added.
                        this.X += ASecondOrder.X;
                        this.Y += ASecondOrder.Y;
                        this.squared = X * X + Y * Y;
                        this.betaW = AWOrder.betaW;
                        this.tanBetaW = Math.Tan(this.betaW);
                        this.sigmaR = AWOrder.Remaining();
                }

                /// <summary>
                /// Compares order and betaW only; X, Y and sigmaR are not looked at, so two terms
                /// with different amplitudes still count as equal.
                /// </summary>
                public bool IsEqual(TWavinessOrder AWOrder)
                { 
                        if(this.order != AWOrder.order){ return false; }
                        if(!CommonMath.IsEqual(this.betaW, AWOrder.betaW)){ return false; }
                        return true; 
                }

        }
        //#endregion
}

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
        //#region class TCompositeDeviation
        public class TCompositeDeviation : TPointStatus, IFilterPointBaseInfo
        {
                /// <summary>
                /// Angular position of the point; the sorting, gap, envelope and averaging methods
                /// treat it as an angle on a revolution of length 2π.
                /// </summary>
                public double Position { get; internal set; }
                public double Deviation { get; internal set; }
                public int ScanID { get; internal set; }
                /// <summary>
                /// Set to NaN on construction. The short-term step first fills it with the filtered
                /// long-wave value and then overwrites it with Deviation minus that value.
                /// </summary>
                public double ShortWaveDeviation { get; internal set; }
                /// <summary>
                /// Integration weight, first set to an angular span by MarkGapsFillWeights, scaled
                /// by WeightCorrection and the optional window, and used by the weighted mean and
                /// the moving average.
                /// </summary>
                internal double Weight;
                internal double RemainingDeviation;

                public TCompositeDeviation(double APos, double ADev, int AID, StatusMask AStatus = StatusMask.None)
                { 
                        Position = APos; Deviation = ADev; ScanID = AID; ShortWaveDeviation = System.Double.NaN; Status = AStatus;
                }
                /// <summary>
                /// Read-only alias of Deviation.
                /// </summary>
                public double FN { get { return this.Deviation; } }

                double IFilterPointBaseInfo.Position
                {
                        get { return Position; }
                }

                /// <summary>
                /// Maps the filter interface's value onto ShortWaveDeviation, so a filter that
                /// writes F through the interface leaves its output there for ShortTermCalculation
                /// to read back.
                /// </summary>
                double IFilterPointBaseInfo.F
                {
                        get { return ShortWaveDeviation; }
                        set { ShortWaveDeviation = value;}
                }


                /// <summary>
                /// Formats scan id, position, deviation, short-wave deviation and status, with
                /// fixed-width six-decimal numbers for column alignment.
                /// </summary>
                public override string ToString()
                {
                        return String.Format("{0}:, PosDev:{1,12:F6};{2,12:F6};{3,12:F6} Sts:{4}", ScanID, Position, Deviation, ShortWaveDeviation, Status);
                }
        }
        //#endregion

        //#region tobjectpointdeviation
        public class TObjectPointDeviation
        {
                /// <summary>
                /// Plain position/deviation pair with a status; its Status is a settable property
                /// of its own rather than inherited.
                /// </summary>
                public double Position { get; internal set; }
                public double Deviation { get; internal set; }
                public StatusMask Status { get; set; }

                public TObjectPointDeviation(double APos, double ADev, StatusMask AStatus)
                {
                        this.Position = APos;
                        this.Deviation = ADev;
                        this.Status = AStatus;
                }

                public override string ToString()
                {
                        return (string.Format("OPt: {0,12:F6};{1,12:F6} Sts:{2}", Position, Deviation, Status));
                }
        }

        //#endregion

        //#region tFlankPointDeviation
        public class TFlankPointDeviation
        {
                /// <summary>
                /// Two-component position; ToString reads it by index 0 and 1.
                /// </summary>
                public TVector2D Position { get; internal set; }
                public double Deviation { get; internal set; }
                internal double Weight;
                public StatusMask Status { get; set; }
                internal double RemainingDeviation;

                /// <summary>
                /// Keeps the raw deviation passed as ADev, while Deviation holds ANormalDev.
                /// </summary>
                internal double OriginalDeviation;

                /// <summary>
                /// The public Deviation is taken from the third argument, not the second, which
                /// goes to OriginalDeviation.
                /// </summary>
                public TFlankPointDeviation(TVector2D APos, double ADev, double ANormalDev, StatusMask AStatus)
                {
                        this.Position = APos;
                        this.Deviation = ANormalDev;
                        this.OriginalDeviation = ADev;
                        this.Status = AStatus;
                }

                public override string ToString()
                {
                        return (string.Format("OPt: {0,12:F6};{1,12:F6};{2,12:F6} Sts:{3}", Position[0], Position[1], Deviation, Status));
                }
        }

        //#endregion
}

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
        //#region wavinesse liminationoptions

        public struct TWavinessEliminationOptions
        {
                /// <summary>
                /// Each correction type is set to No_Corrections by the constructor, so a
                /// default-built instance applies no slope, crowning, planar or parabolic
                /// elimination.
                /// </summary>
                public CorrectionType slopeElimination, crowningElimination, planarElimination, parabolicElimination;
                public bool pitchElimination;
                public CompositeMode wavinessCompositeMode;
                public TInterval reference;
                public TVector3D meanSlopeRegression, meanCrowningRegression;
                /// <summary>
                /// A struct constructor must assign every field before returning, so all
                /// corrections start switched off, the reference interval starts as NaN and both
                /// regressions start as zero vectors.
                /// </summary>
                public TWavinessEliminationOptions(bool APitchElimination)
                {
                        wavinessCompositeMode = CompositeMode.No_Corrections;
                        pitchElimination = APitchElimination;
                        slopeElimination = CorrectionType.No_Corrections;
                        crowningElimination = CorrectionType.No_Corrections;
                        planarElimination = CorrectionType.No_Corrections;
                        parabolicElimination = CorrectionType.No_Corrections;
                        this.reference = TInterval.NaN; ;
                        this.meanSlopeRegression = TVector3D.Zero; ;
                        this.meanCrowningRegression = TVector3D.Zero; ;
                }
        }
        //#endregion


        //#region waviness options
        public struct TWavinessOptions
        {
                public int maxOrder; //Maximale Ordnung bei diskreter Waviness
                public int minOrder; //Minimale Ordnung bei diskreter Waviness
                public double remainingSigmaThreshold; //Einzelwelligkeit wird nicht gerechnet wenn 100*SigmaR/d<dSigmaMin
                public double minAmplitudeThreshold;

                public TWavinessEliminationOptions wavinessEliminationOptions;

                public TInterval wavelengthRange; //wenn nicht Nan: 
                //z.B.: ( 0, 0.5 * RollLength) waviness max. Amplitude eliminierene
                //      ( 0.5 * rollLength, 2* Math.pi ) shortterm max. Amplitude eliminieren

                public double maxAngleStep;      //beim Runden eine wellenlänge genauer berechnen
                public double maxBeta; //Format: unambiguous Monofrequency where ‘minOrder’ = maxOrder for waviness profiles observed in profile measurements parallel to the longitudinal axis.
                public double minBeta; //Format: unambiguous Monofrequency where ‘minOrder’ = maxOrder for waviness profiles observed in profile measurements parallel to the longitudinal axis.
                public int maxResultCount; //Max Anzahl Singledatenpaare, zum Schnelleren Runden
                public bool useMMC;
                public bool scalingPitchCircle;
                /// <summary>
                /// Defaults: orders from 1 up to AMaxOrder, zero thresholds and step limits, a NaN
                /// wavelength range, elimination options with pitch elimination off, useMMC on and
                /// pitch-circle scaling off.
                /// </summary>
                public TWavinessOptions(int AMaxOrder)
                {
                        this.maxOrder = AMaxOrder;
                        this.minOrder = 1;
                        this.remainingSigmaThreshold = 0;
                        this.minAmplitudeThreshold = 0;
                        this.maxAngleStep = 0;
                        this.maxResultCount = 0;
                        this.wavelengthRange = TInterval.NaN;
                        this.wavinessEliminationOptions = new TWavinessEliminationOptions(false);
                        this.maxBeta = 0;
                        this.minBeta = 0;
                        this.useMMC = true;
                        this.scalingPitchCircle = false;
                }
        }
        //#endregion


        #region TCompositeDeviation

        public static class CompositeDeviationExtension
        {
                /// <summary>
                /// Orders the list in place by Position and returns the interval from the smallest
                /// to the largest position; an empty list gives a NaN interval.
                /// </summary>
                public static TInterval SortDeviations(this List<TCompositeDeviation> AResults, bool ANormalised = true)
                {
                        if (AResults.Count == 0)
                        {
                                return TInterval.NaN;
                        }
                        // When positions are not yet normalised, every point after the first is
                        // passed through CommonMath.NormalizeAngle against the first point's
                        // position, so later sorting compares them relative to the start of that
                        // revolution.
                        if (!ANormalised)
                        {
                                double revolutionStart = AResults[0].Position;
                                for (int i = 1; i < AResults.Count; i++)
                                {
                                        AResults[i].Position = CommonMath.NormalizeAngle(AResults[i].Position, revolutionStart);
                                }
                        }

                        // Ascending order is required by the enveloping, gap-marking and
                        // moving-average steps, which all walk neighbours by index.
                        FluentInterface.Mergesort_Ascending(AResults, item => item.Position);

                        // After the sort, First and Last carry the lowest and highest positions,
                        // which bound the returned interval.
                        return new TInterval(AResults.First<TCompositeDeviation>().Position, AResults.Last<TCompositeDeviation>().Position);
                }

                /// <summary>
                /// Splits the list into segments ended by EdgePoint flags and, where several scans
                /// overlap in a segment, divides every weight in it by that scan count. It returns
                /// the largest count found; an empty list returns 0.
                /// </summary>
                public static int WeightCorrection(this List<TCompositeDeviation> AResults)
                {
                        if (AResults.Count == 0)
                        {
                                return 0;
                        }

                        int minScans = 0;
                        int currentRev = 0;
                        int last = 0;
                        do
                        {
                                // Distinct scan ids among the valid points of the current segment;
                                // rebuilt for each segment.
                                List<int> LastScanIDs = new List<int>();

                                for (int i = currentRev; i < AResults.Count; i++)
                                {
                                        last = i;

                                        // Invalid, outlier and outside points neither end a
                                        // segment nor add a scan id, but they still belong to the
                                        // segment and have their weights scaled with it.
                                        if (!AResults[i].Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outlier | StatusMask.Outside | StatusMask.Invalid))
                                        {
                                                // A valid edge point after the segment start closes
                                                // the segment. Since last was set before the break,
                                                // that edge point is included in this segment and
                                                // the next one starts just after it.
                                                if ((i > currentRev) && AResults[i].Status.TestOneFlag(StatusMask.EdgePoint))
                                                {
                                                        break;
                                                }

                                                if (!LastScanIDs.Contains(AResults[i].ScanID)) LastScanIDs.Add(AResults[i].ScanID);
                                        }
                                }

                                // For example, three distinct scans give every point in the
                                // segment the factor 1/3, so overlapping scans together carry the
                                // weight of one.
                                double weight = 1.0 / LastScanIDs.Count;
                                minScans = Math.Max(minScans, LastScanIDs.Count);
                                // Segments with zero or one scan keep their weights unchanged,
                                // which also avoids applying the infinite factor that a count of
                                // zero would give.
                                if (LastScanIDs.Count > 1)
                                {
                                        for (int k = currentRev; k <= last; k++)
                                        {
                                                AResults[k].Weight *= weight;
                                        }
                                }
                                // Each pass advances at least one index, so the do-loop ends once
                                // a segment reaches the last element.
                                currentRev = last + 1;
                        } while (last < AResults.Count - 1);

                        return minScans;
                }

                /// <summary>
                /// Removes points lying below the chord between two points of the same scan,
                /// leaving the upper envelope of overlapping scans. It works backwards and wraps
                /// across index 0 with a 2π offset, then drops short runs squeezed between other
                /// scans and, for very large lists, thins dense runs. Returns the total number of
                /// removed points.
                /// </summary>
                public static int Enveloping(this List<TCompositeDeviation> AResults, double AMaxStep)
                {
                        if (AResults.Count < 3) return 0;

                        int deletedPoints = 0;

                        // Large lists are first reduced in six independent pieces in parallel, so
                        // the single-threaded pass below works on fewer points.
                        if (AResults.Count > 6000)
                        {
                                // Every part is nominally Count/6 long; the remainder of the
                                // integer division goes to part 5, whose start is forced to 0.
                                int[] partSize = { AResults.Count / 6, AResults.Count / 6, AResults.Count / 6, AResults.Count / 6, AResults.Count / 6, AResults.Count / 6 };
                                List<TCompositeDeviation>[] partResults = new List<TCompositeDeviation>[6];

                                for (int part = 0; part < 6; part++)
                                {
                                        // Parts are cut from the end: part 0 is the highest-index
                                        // slice. For example, 6005 points give part 0 = [5005,
                                        // 6005) and part 5 = [0, 1005).
                                        int end = AResults.Count - (part * partSize[part]);
                                        int start = AResults.Count - (part * partSize[part]) - partSize[part];
                                        if (part == 5) start = 0;

                                        partResults[part] = new List<TCompositeDeviation>(end - start);

                                        for (int i = start; i < end; i++)
                                        {
                                                partResults[part].Add(AResults[i]);
                                        }
                                }

                                // Each part is its own list, so removals in one thread never shift
                                // indices in another. Starting at Count − 20 leaves the top 20
                                // points of each part untouched for the full pass below, which
                                // sees the part boundaries.
                                Parallel.For(0, 6, i => {
                                        int fp = PartialEnveloping(partResults[i], AMaxStep, (partResults[i].Count - 20), 0);
                                        // The counter is shared by all parallel iterations, so it
                                        // is updated atomically.
                                        Interlocked.Add(ref deletedPoints, fp);
                                });

                                AResults.Clear();
                                // Appending from part 5 down to part 0 restores the original
                                // ascending index order.
                                for (int part = 5; part >= 0; part--)
                                {
                                        AResults.AddRange(partResults[part]);
                                }
                        }

                        // The main pass steps first and last downwards, so first begins at the
                        // last index after the first assignment in the loop.
                        int first = AResults.Count;
                        int last = first - 1;
                        do
                        {
                                first = last;
                                last = first - 1;

                                double length = 0;
                                // Stepping below index 0 wraps to the end of the list; length = 2π
                                // is then subtracted from the wrapped position so distances across
                                // the seam stay small and positive.
                                if (last < 0)
                                {
                                        last = AResults.Count + last;
                                        length = 2 * Math.PI;
                                }

                                // Neighbours from the same scan need no envelope test; only a scan
                                // change starts the search for the next point of first's scan.
                                if (AResults[first].ScanID != AResults[last].ScanID)
                                {
                                        // Walks further back until a point of the same scan as
                                        // first is found, wrapping through index 0 when needed.
                                        do
                                        {
                                                last--;
                                                if (last < 0)
                                                {
                                                        last = AResults.Count + last;
                                                        length = 2 * Math.PI;
                                                }

                                                // If the matching point would lie more than AMaxStep
                                                // away, the search is abandoned by resetting last to
                                                // the direct neighbour, which skips the removal
                                                // block.
                                                if (AResults[first].Position - (AResults[last].Position - length) > AMaxStep)
                                                {
                                                        last = first - 1;
                                                        break;
                                                }
                                        } while (AResults[first].ScanID != AResults[last].ScanID);

                                        // Here last holds a point of first's scan within AMaxStep,
                                        // and the points between them belong to other scans.
                                        if (last != first - 1)
                                        {
                                                // Once the pass has reached index 0 on a wrapped
                                                // pair, all pairs have been visited, so the outer
                                                // loop stops.
                                                if (((first == 0)) && (length > 0)) { break; }

                                                TCompositeDeviation lp1 = AResults[first];
                                                TCompositeDeviation lp2 = AResults[last];

                                                //LP1 <= LP2 with 2Pi
                                                double lpmin = Math.Min(lp1.Deviation, lp2.Deviation);

                                                //delete all points lower than the connecting line
                                                int find = last;

                                                // For a wrapped pair the points between are first at
                                                // indices first−1 down to 0 and then at the end of
                                                // the list above last, so the first loop runs down
                                                // to index 0.
                                                if (length > 0)
                                                {
                                                        find = -1;
                                                }

                                                // Removal stops at the first point that is not below
                                                // the chord. That point becomes last, and at the top
                                                // of the loop the next first.
                                                for (int iresult = first - 1; iresult > find; iresult--)
                                                {
                                                        // A point goes if it is below both chord ends or
                                                        // below the interpolated chord value. Outside the
                                                        // chord span the interpolation is NaN and that
                                                        // comparison is false, so only the lpmin test
                                                        // applies there.
                                                        if (lpmin > AResults[iresult].Deviation || DeviationInterpolation(lp1, lp2, AResults[iresult].Position) > AResults[iresult].Deviation)
                                                        {
                                                                AResults.Remove(AResults[iresult]);
                                                                deletedPoints++;
                                                                first--;
                                                                // In the wrapped case last sits at a higher index
                                                                // than the removed point, so each removal shifts it
                                                                // down by one.
                                                                if (find < 0) last--;
                                                        }
                                                        else
                                                        {
                                                                // The kept point lies on or above the chord and
                                                                // becomes the new end of the stretch, so the search
                                                                // resumes from it.
                                                                last = iresult;
                                                                break;
                                                        }
                                                }

                                                // When the wrapped stretch emptied all indices down
                                                // to 0, the remaining in-between points are the ones
                                                // above last at the end of the list, checked from
                                                // the end downwards.
                                                if ((first == 0) && (find < 0))
                                                {
                                                        for (int iresult = AResults.Count - 1; iresult > last; iresult--)
                                                        {
                                                                if ((lpmin > AResults[iresult].Deviation || DeviationInterpolation(lp1, lp2, AResults[iresult].Position) > AResults[iresult].Deviation))
                                                                {
                                                                        AResults.Remove(AResults[iresult]);
                                                                        deletedPoints++;
                                                                }
                                                                else
                                                                {
                                                                        break;
                                                                }
                                                        }
                                                }
                                        }
                                }
                        }
                        while (first > 0);




                        // Short runs of a scan are only dropped when their neighbours are closer
                        // than 80% of the step limit.
                        double minDistance = 0.8 * AMaxStep;
                        //Punkte ausduennen

                        int firstScan = 0;
                        // firstScan tracks the highest index of the current run of equal scan ids
                        // while the loop walks downwards; it starts at index 0 so the first scan
                        // change found sets it properly.
                        int firstScanID = AResults[firstScan].ScanID;
                        for (int i = AResults.Count - 1; i > 0; i--)
                        {
                                if (firstScanID != AResults[i].ScanID)
                                {
                                        // The run between i+1 and firstScan has firstScan − i
                                        // points, so only runs of one to four points are
                                        // considered.
                                        if ((firstScan > i) && (firstScan - i < 5))
                                        {
                                                // The modulo wraps the upper neighbour to index 0
                                                // when the run ends at the last index.
                                                if (((AResults[(firstScan + 1) % AResults.Count].Position - AResults[i].Position) < minDistance))
                                                {
                                                        TCompositeDeviation lp1 = AResults[(firstScan + 1) % AResults.Count];
                                                        TCompositeDeviation lp2 = AResults[i];
                                                        double lpmin = Math.Min(lp1.Deviation, lp2.Deviation);
                                                        // Removals here are above index i, so i and the
                                                        // indices the outer loop still has to visit are not
                                                        // shifted.
                                                        for (int iresult = firstScan; iresult > i; iresult--)
                                                        {
                                                                if (lpmin > AResults[iresult].Deviation || DeviationInterpolation(lp1, lp2, AResults[iresult].Position) > AResults[iresult].Deviation)
                                                                {
                                                                        AResults.Remove(AResults[iresult]);
                                                                        deletedPoints++;
                                                                }
                                                        }
                                                }
                                        }

                                        firstScan = i;
                                        firstScanID = AResults[i].ScanID;
                                }
                        }

                        // Thinning with a fifth of the step limit only runs when the list is still
                        // very large after enveloping.
                        if (AResults.Count > 24000)
                        {
                                double minThinningDistance = 0.2 * AMaxStep;
                                deletedPoints = PointsThinning(AResults, deletedPoints, minThinningDistance);
                        }

                        return deletedPoints;
                }

                /// <summary>
                /// Single-threaded envelope pass over the index range from AStart down to AStop,
                /// with no wrap across index 0. It also thins the list when it is large, and the
                /// returned count includes the points removed by thinning.
                /// </summary>
                public static int PartialEnveloping(this List<TCompositeDeviation> AResults, double AMaxStep, int AStart, int AStop)
                {
                        if (AResults.Count < 3) return 0;

                        int deletedPoints = 0;

                        // The range may be given in either order; after the swap AStart is the
                        // upper index.
                        if (AStart < AStop) CommonMath.Swap(ref AStart, ref AStop);

                        int first = AResults.Count;
                        // A start at or beyond Count begins at the last element; a negative stop
                        // is clamped to 0.
                        if (AStart < AResults.Count) { first = AStart; }
                        if (AStop < 0) { AStop = 0; }
                        int last = first - 1;
                        do
                        {
                                first = last;
                                last = first - 1;

                                // Points at or below AStop are never paired or removed.
                                if (last <= AStop) break;

                                if (AResults[first].ScanID != AResults[last].ScanID)
                                {
                                        // Searches downwards for a point of first's scan, stopping
                                        // at AStop, at a distance above AMaxStep, or on a scan id
                                        // match.
                                        do
                                        {
                                                last--;
                                        } while (
                                               (last > AStop)                                                                                 //Abbruch bei stop
                                                && !(AResults[first].Position - AResults[last].Position > AMaxStep)                      //Abbruch bei Positionsabstand größer max
                                                && (AResults[first].ScanID != AResults[last].ScanID));                                  //Abbruch bei Scanid gleich aktuellem Runout

                                        // Reaching the lower bound ends the whole pass.
                                        if ((first == AStop) || (last <= AStop)) break;
                                        // A search that stopped on distance resets last to the
                                        // neighbour so no points are removed for this pair.
                                        if (AResults[first].Position - AResults[last].Position > AMaxStep) last = first - 1;

                                        if (last != first - 1)
                                        {

                                                TCompositeDeviation lp1 = AResults[first];
                                                TCompositeDeviation lp2 = AResults[last];

                                                //LP1 <= LP2 with 2Pi
                                                double lpmin = Math.Min(lp1.Deviation, lp2.Deviation);

                                                //delete all points lower than the connecting line
                                                for (int iresult = first - 1; iresult > last; iresult--)
                                                {
                                                        // deleted point lower than the connecting line
                                                        if (lpmin > AResults[iresult].Deviation || DeviationInterpolation(lp1, lp2, AResults[iresult].Position) > AResults[iresult].Deviation)
                                                        {
                                                                AResults.Remove(AResults[iresult]);
                                                                deletedPoints++;
                                                                first--;
                                                        }
                                                        else
                                                        {
                                                                // The first point on or above the chord is kept and
                                                                // becomes the next first at the top of the loop.
                                                                last = iresult;
                                                                break;
                                                        }
                                                }
                                        }
                                }
                        } while (first > AStop);


                        // Thinning runs only on parts larger than 4000 points and adds its
                        // removals to the running count passed in.
                        if (AResults.Count > 4000) //Punkte ausduennen
                        {
                                double minThinningDistance = 0.2 * AMaxStep;
                                deletedPoints = PointsThinning(AResults, deletedPoints, minThinningDistance);
                        }

                        return deletedPoints;
                }

                /// <summary>
                /// Walks from the second-to-last index down to 1 and removes a point when it and
                /// its lower neighbour share the scan id of the last kept point and it lies within
                /// minDistance below it. The first and last elements are never removed, and neither
                /// is the last point of a scan run, because of the lower-neighbour check.
                /// </summary>
                private static int PointsThinning(List<TCompositeDeviation> AResults, int deletedPoints, double minDistance)
                {
                        int firstScan = AResults.Count - 1;
                        int firstScanID = AResults[firstScan].ScanID;
                        double firstPosition = AResults[firstScan].Position;
                        for (int i = AResults.Count - 2; i > 0; i--)
                        {
                                // For example, with minDistance 0.01 and the last kept point at
                                // 1.000, a same-scan point at 0.995 is removed, while one at 0.989
                                // is kept and becomes the new reference.
                                if (firstScanID == AResults[i].ScanID && firstScanID == AResults[i - 1].ScanID //all three points have same id
                                        && (firstPosition - AResults[i].Position < minDistance))
                                {
                                        AResults.Remove(AResults[i]);
                                        deletedPoints++;
                                }
                                else
                                {
                                        // A kept point becomes the reference for both scan id and
                                        // position for the points below it.
                                        firstScanID = AResults[i].ScanID;
                                        firstPosition = AResults[i].Position;
                                }
                        }

                        return deletedPoints;
                }

                /// <summary>
                /// Resets and re-marks gaps as EdgePoint flags, assigns each point a weight equal
                /// to the angular span it covers, optionally applies a raised-cosine window and
                /// zeroes high scan ids, then subtracts the weighted mean. Returns that mean, 0
                /// when noMeanComp is set, or NaN when the step cannot be found.
                /// </summary>
                public static double MarkGapsFillWeights(this List<TCompositeDeviation> AResults, double AMaxStep, TInterval APositionRange, bool ATakeAll = false, bool noMeanComp = false)
                {
                        int gaps = 0;
                        int firstPoint = 0;
                        // Fewer than two points give no spacing to work from.
                        if (AResults.Count < 2) { return System.Double.NaN; }

                        //Schrittweite ermitteln, wenn 0
                        if (AMaxStep == 0)
                        {
                                // Five times the mean spacing; for example 100 points spanning
                                // 6.28 give a step of about 0.314.
                                AMaxStep = 5 * (AResults.Last().Position - AResults.First().Position) / (double)(AResults.Count);
                                if (CommonMath.IsInfinityOrNaN(AMaxStep)) { return System.Double.NaN; }
                        }
                        //Flags vom Rundungspaket loeschen
                        for (var point = AResults.Count - 1; point >= 0; point--)
                        {
                                AResults[point].ClearFlags(StatusMask.EdgePoint);
                                //Bohrungspunkte wurden von der Fernwelligkeit ausgenommen
                                if (AResults[point].ScanID < 0) { AResults.RemoveAt(point); }
                        }

                        //erste gueltiger Datensatz
                        for (int point = 0; point < AResults.Count; point++)
                        {
                                // Leading invalid, outlier or outside points are skipped; the gap
                                // search starts at the first usable point.
                                if (!AResults[point].Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outlier | StatusMask.Outside | StatusMask.Invalid))
                                {
                                        firstPoint = point;
                                        break;
                                }
                        }

                        int currentPoint = firstPoint;
                        // Compares each usable point with the previous usable one, so invalid
                        // points between them do not count as gaps themselves but are inside any
                        // gap found.
                        for (int point = firstPoint + 1; point < AResults.Count; point++)
                        {
                                if (!AResults[point].Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outlier | StatusMask.Outside | StatusMask.Invalid))
                                {

                                        //        |-------|
                                        //------i p     p
                                        if (Math.Abs(AResults[point].Position - AResults[currentPoint].Position) > AMaxStep)
                                        {
                                                //Fehlstellenmarkierung fuer Rundung
                                                for (int ifehler = currentPoint; ifehler <= point; ifehler++)
                                                {
                                                        // Both gap ends and every point between them are
                                                        // flagged, which is what later separates segments in
                                                        // WeightCorrection and selects the one-sided weights
                                                        // below.
                                                        AResults[ifehler].SetFlags(StatusMask.EdgePoint);
                                                }
                                                gaps++;
                                        }
                                        currentPoint = point;
                                }
                        }
                        //Der Standardalgorithmus geht von gleichmaessigen Schrittweiten aus
                        double standardDelta = 2 * (AResults.Last().Position - AResults.First().Position) / (double)(AResults.Count);
                        // Every point first gets the standard weight; indices 0 and Count−1 are
                        // not revisited by the next loop and keep it until the seam step below.
                        foreach (TCompositeDeviation point in AResults)
                        {
                                point.Weight = standardDelta;
                        }
                        //Gewichte von Punkten nach Fehlstellen neu ermitteln
                        for (int point = 1; point < AResults.Count - 1; point++)
                        {
                                // An interior point gets the span to its two neighbours, about
                                // twice the spacing; for a spacing of 0.01 that is 0.02, matching
                                // standardDelta.
                                if (AResults[point].Status.HasFlag(StatusMask.EdgePoint))
                                {
                                        if (AResults[point - 1].Status.HasFlag(StatusMask.EdgePoint) && !AResults[point + 1].Status.HasFlag(StatusMask.EdgePoint))
                                        {
                                                // A flagged point whose lower neighbour is also
                                                // flagged but whose upper one is not ends a gap, so
                                                // its weight is doubled from the spacing to the next
                                                // point only.
                                                AResults[point].Weight = 2 * (AResults[point + 1].Position - AResults[point].Position);
                                        }
                                        else if (!AResults[point - 1].Status.HasFlag(StatusMask.EdgePoint) && AResults[point + 1].Status.HasFlag(StatusMask.EdgePoint))
                                        {
                                                // The mirror case starts a gap, so the weight is
                                                // doubled from the spacing to the previous point.
                                                AResults[point].Weight = 2 * (AResults[point].Position - AResults[point - 1].Position);
                                        }
                                        else
                                        {
                                                AResults[point].Weight = standardDelta;
                                        }
                                }
                                else
                                {
                                        // Weight spans from the previous to the next point,
                                        // whether or not those neighbours are usable.
                                        AResults[point].Weight = AResults[point + 1].Position - AResults[point - 1].Position;
                                }
                        }

                        // Angular distance across the seam from the last usable point to the first
                        // one, after normalisation with CommonMath.NormalizeAngle.
                        double overlap = CommonMath.NormalizeAngle(AResults[firstPoint].Position - AResults[currentPoint].Position, true);
                        if (Math.Abs(overlap) > AMaxStep)
                        {
                                AResults[firstPoint].SetFlags(StatusMask.EdgePoint);
                                AResults[currentPoint].SetFlags(StatusMask.EdgePoint);
                                if (!AResults[1].Status.HasFlag(StatusMask.EdgePoint)) { AResults[0].Weight = 2 * (AResults[1].Position - AResults[0].Position); }
                                if (!AResults[currentPoint - 1].Status.HasFlag(StatusMask.EdgePoint)) { AResults[currentPoint].Weight = 2 * (AResults[currentPoint].Position - AResults[currentPoint - 1].Position); }
                        }
                        else
                        {
                                // A closed seam adds the seam distance to both end weights. For
                                // example, ends at 0 and 6.27 with spacing 0.01 give an overlap of
                                // about 0.0132 and end weights of about 0.0232.
                                AResults[firstPoint].Weight = Math.Abs(overlap) + (AResults[firstPoint + 1].Position - AResults[firstPoint].Position);
                                AResults[currentPoint].Weight = Math.Abs(overlap) + (AResults[currentPoint].Position - AResults[currentPoint - 1].Position);
                        }

                        if (!APositionRange.IsNaN)
                        {
                                for (int m = 0; m < AResults.Count; m++)
                                {
                                        // Raised-cosine window over the position range: the factor
                                        // is 0 at its start and end and 1 at its middle, where the
                                        // cosine is −1.
                                        AResults[m].Weight *= 0.5 * (1.0 - Math.Cos(2.0 * Math.PI * (AResults[m].Position - APositionRange.Start) / APositionRange.Length));
                                }
                        }

                        if (ATakeAll == false)
                        {
                                foreach (TCompositeDeviation point in AResults)
                                {
                                        // Points with scan ids above 1000 keep their place but get
                                        // zero weight, so they drop out of the mean below and add
                                        // nothing to moving-average sums.
                                        if (point.ScanID > 1000) { point.Weight = 0; }
                                }
                        }

                        //Mittelwert ermitteln
                        if (noMeanComp) return 0.0;

                        // The weighted mean uses only points with non-zero weight.
                        double scanMean = 0;
                        double wSum = 0;

                        foreach (TCompositeDeviation point in AResults)
                        {
                                if (point.Weight != 0)
                                {
                                        scanMean += point.Deviation * point.Weight;
                                        wSum += point.Weight;
                                }
                        }
                        scanMean /= wSum;
                        //Mittelwert abziehen,
                        foreach (TCompositeDeviation point in AResults)
                        {
                                // The mean is subtracted from every point, including those with
                                // zero weight.
                                point.Deviation -= scanMean;
                        }
                        return scanMean;
                }

                /// <summary>
                /// Fills ShortWaveDeviation with the short-wave residual: Deviation minus a
                /// long-wave component found with a Gaussian filter of width AWTL over a 2π period,
                /// or with the weighted moving average. Returns null on success and an error object
                /// otherwise.
                /// </summary>
                public static TErrorInfo ShortTermCalculation(this List<TCompositeDeviation> AResults, bool AUseGauss, double AWTL)
                {
                        // A non-positive filter width is rejected before any point is touched.
                        if (AWTL <= 0)
                        {
                                return new TErrorInfo("SingleCompositeDeviation with invalid nominals",
                                        "{D2BE4F55-C1C2-4736-8D08-346B65B8F327}", WorkpieceResult.EvaluationError);
                        }

                        TErrorInfo error = null;
                        if (AUseGauss)
                        {
                                // The filter works on the interface view, whose F property stores
                                // into ShortWaveDeviation.
                                IFilterPointBaseInfo[] pData = AResults.ToArray();
                                error = pData.GaussFilter(AWTL, 2.0 * Math.PI);
                        }
                        else
                        {
                                // The moving average writes the weighted window mean into
                                // ShortWaveDeviation directly.
                                error = AResults.MovingAverage(AWTL);
                        }

                        if (error != null)
                        {
                                return new TErrorInfo("SingleCompositeDeviation with invalid data - " + error.Message,
                                        "{496AFF2E-EA77-46A6-883B-B4F22660371D}", WorkpieceResult.EvaluationError);
                        }

                        foreach (TCompositeDeviation point in AResults)
                        {
                                // Turns the filtered value into the residual; for example a
                                // deviation of 3.0 with a filtered value of 2.5 leaves 0.5.
                                point.ShortWaveDeviation = point.Deviation - point.ShortWaveDeviation;
                        }

                        return null;
                }

                /// <summary>
                /// Circular weighted moving average of Deviation over a window of total width
                /// AWindow centred on each point, stored in ShortWaveDeviation. It keeps running
                /// sums and moves both window edges forward, so each point enters and leaves the
                /// sums about once. Positions must be sorted ascending around the revolution.
                /// </summary>
                public static TErrorInfo MovingAverage(this List<TCompositeDeviation> AResults, double AWindow)
                {
                        if (AResults.Count < 3)
                        {
                                return new TErrorInfo("SingleFlankComposite: Zu wenige Punkte für Short-Term Komponente ", "{B5094558-F9C3-4AAF-A0D4-31E896285F30}", WorkpieceResult.EvaluationError);
                        }
                        // Windows of π or more are rejected, keeping the half-width below π/2 and
                        // the window under half a revolution, so the normalised angle differences
                        // used below stay unambiguous.
                        if (AWindow >= Math.PI)
                        {
                                return new TErrorInfo("SingleFlankComposite: Falsche Filterbreite für Short-Term Komponente ", "{B5094558-F9C3-4AAF-A0D4-31E896285F30}", WorkpieceResult.EvaluationError);
                        }

                        double value = 0;
                        double weight = 0;
                        // Half-width on each side of the centre point.
                        double filterWidth = 0.5 * AWindow;

                        int alfaStart = 0;
                        int alfaEnd = 0;

                        //anfang des zackens bestimmen
                        double mean = AResults[0].Position;
                        // alfaStart counts back from the end of the list as a negative offset
                        // while points lie within the half-width before point 0, then steps
                        // forward once to the last point inside. Offsets below zero address the
                        // tail of the list.
                        do
                        { alfaStart--; } while (alfaStart > -AResults.Count && CommonMath.NormalizeAngle(AResults[AResults.Count + alfaStart].Position - mean, true) > -filterWidth); alfaStart++;

                        //Ende des zackens bestimmen
                        do
                        { alfaEnd++; } while (alfaEnd < AResults.Count && CommonMath.NormalizeAngle(AResults[alfaEnd].Position - mean, true) < filterWidth);

                        //Initialiserung, Wert zur aktuellen Position
                        for (int i = alfaStart; i < alfaEnd; i++)
                        {
                                // A negative offset is mapped to its index from the end, so the
                                // first window wraps across the seam.
                                int index = (i < 0) ? AResults.Count + i : i;

                                value += AResults[index].Deviation * AResults[index].Weight;
                                weight += AResults[index].Weight;
                        }

                        // Weighted mean for the first point. With equal weights this is the plain
                        // mean of the points in the window.
                        AResults[0].ShortWaveDeviation = value / weight;

                        // Both window edges move only forward, so alfaStart can climb from
                        // negative to positive and alfaEnd can run past Count, each wrapped by one
                        // list length when used as an index.
                        for (int i = 1; i < AResults.Count; i++)
                        {
                                mean = AResults[i].Position;

                                int index = (alfaStart < 0) ? (AResults.Count + alfaStart) : alfaStart;
                                // Points that have fallen more than the half-width behind the new
                                // centre leave the sums.
                                while (CommonMath.NormalizeAngle(AResults[index].Position - mean, true) < -filterWidth)
                                {
                                        //Remove Points below the filterWidth from value
                                        value -= AResults[index].Deviation * AResults[index].Weight;
                                        weight -= AResults[index].Weight;
                                        alfaStart++; //abspeichern
                                        index = (alfaStart < 0) ? (AResults.Count + alfaStart) : alfaStart;
                                }

                                index = (alfaEnd >= AResults.Count) ? alfaEnd - AResults.Count : alfaEnd;
                                // Points within the half-width ahead of the new centre enter the
                                // sums; alfaEnd stays exclusive, pointing at the first point
                                // outside.
                                while (CommonMath.NormalizeAngle(AResults[index].Position - mean, true) <= filterWidth)
                                {
                                        //Add Points below the filterWidth to value
                                        value += AResults[index].Deviation * AResults[index].Weight;
                                        weight += AResults[index].Weight;
                                        alfaEnd++; //abspeichern
                                        index = (alfaEnd >= AResults.Count) ? alfaEnd - AResults.Count : alfaEnd;
                                }

                                // Points with zero weight add nothing to either sum, so they do
                                // not pull the average.
                                AResults[i].ShortWaveDeviation = value / weight;
                        }
                        return null;
                }

                /// <summary>
                /// Linear interpolation of deviation between two points at an angular position,
                /// using positions normalised relative to A1 so the span may cross the seam.
                /// Returns NaN when the position lies outside the span between the two points.
                /// </summary>
                public static double DeviationInterpolation(this TCompositeDeviation A1, TCompositeDeviation A2, double APosition)
                {
                        TInterval distance = new TInterval(A1.Position, CommonMath.NormalizeAngle(A2.Position, A1.Position));
                        distance.Normalize();
                        // The NaN return makes the chord tests in the enveloping methods false for
                        // points outside the chord span, so those points are only removed if they
                        // lie below both ends.
                        if (!IntervalExtension.IsInInterval(CommonMath.NormalizeAngle(APosition, A1.Position), distance))
                        {
                                return System.Double.NaN;
                        }
                        // For example, A1 at position 1.0 with deviation 2 and A2 at 1.2 with
                        // deviation 4 give 3 at position 1.1.
                        return A1.Deviation + (A2.Deviation - A1.Deviation) / (CommonMath.NormalizeAngle(A2.Position, A1.Position) - A1.Position) * (CommonMath.NormalizeAngle(APosition, A1.Position) - A1.Position);
                }
        }
        #endregion
}
