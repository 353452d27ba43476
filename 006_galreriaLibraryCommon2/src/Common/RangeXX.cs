using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Defines a closed interval on the real number line.
    /// </summary>
    [DebuggerDisplay("Start: {Start}, Stop: {Stop}")]
    public class RangeXX : NotificationBase
    {

        /// <summary>
        /// Start may exceed Stop. Such a reversed range keeps its direction in Transform, Clip,
        /// Resize and the step builders, while Lower and Upper give the ordered bounds.
        /// </summary>
        private double _Start;
        private double _Stop;

        /// <summary>
        /// Gets or sets the value that defines the start of the interval.
        /// </summary>
        public double Start
        {
            get { return _Start; }
            set
            {
                // Size depends on both ends, so it is notified along with Start.
                if (_Start != value)
                {
                    _Start = value;
                    NotifyPropertyChanged("Start");
                    NotifyPropertyChanged("Size");
                }
            }
        }

        /// <summary>
        /// Gets or sets the value that defines the end of the interval.
        /// </summary>
        public double Stop
        {
            get { return _Stop; }
            set
            {
                if (_Stop != value)
                {
                    _Stop = value;
                    NotifyPropertyChanged("Stop");
                    NotifyPropertyChanged("Size");
                }
            }
        }

        /// <summary>
        /// Gets or set lower value that defines the interval.
        /// </summary>
        public double Lower { get { return Math.Min(Start, Stop); } set { if (double.IsNaN(Start) || Start < Stop) Start = value; else Stop = value; } }

        /// <summary>
        /// Gets or set upper value that defines the interval.
        /// </summary>
        public double Upper { get { return Math.Max(Start, Stop); } set { if (double.IsNaN(Stop) || Stop > Start) Stop = value; else Start = value; } }

        /// <summary>
        /// Gets a value indicating whether the interval is NaN.
        /// </summary>
        public bool IsNaNRange
        {
            get
            {
                if (double.IsNaN(Start) || double.IsNaN(Stop))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Gets the mean value of the interval.
        /// </summary>
        public double Mean { get { return (Start + Stop) / 2; } }

        /// <summary>
        /// Gets the size of the interval.
        /// </summary>
        public double Size { get { return Math.Abs(Stop - Start); } }

        /// <summary>
        /// Initializes a new instance of the <see cref="RangeXX"/> class.
        /// </summary>
        /// <param name="AStart">The value that defines the start of the interval.</param>
        /// <param name="AStop">The value that defines the end of the interval.</param>
        public RangeXX(double AStart, double AStop)
        {
            // Fields are set directly, so construction raises no change notifications.
            _Start = AStart;
            _Stop = AStop;
        }

        public RangeXX(RangeXX AOther)
        {
            _Start = AOther.Start;
            _Stop = AOther.Stop;
        }

        /// <summary>
        /// Gets an invert RangeXX.
        /// </summary>
        /// <returns>An invert RangeXX.</returns>
        public RangeXX GetInvert()
        {
            return new RangeXX(Stop, Start);
        }

        /// <summary>
        /// Resizes the RangeXX to the wanted size while keeping its mean value.
        /// </summary>
        /// <param name="ARange">The RangeXX.</param>
        /// <param name="ASize">The wanted RangeXX size.</param>
        /// <returns>A resized RangeXX.</returns>
        public static RangeXX Resize(RangeXX ARange, double ASize)
        {
            // Half the size change is applied outward at both ends in the range's own direction.
            // For example, 0..10 resized to 14 gives -2..12, and 10..0 gives 12..-2; a smaller
            // size shrinks the range.
            double offset = (ASize - ARange.Size) / 2;
            if (ARange.Start > ARange.Stop)
                return new RangeXX(ARange.Start + offset, ARange.Stop - offset);
            else
                return new RangeXX(ARange.Start - offset, ARange.Stop + offset);
        }

        /// <summary>
        /// These cycle the tick spacing through 1-2-5 steps. Dividing gives 0.1, 0.05, 0.025, 0.01,
        /// and multiplying gives 0.1, 0.2, 0.5, 1.
        /// </summary>
        private static readonly double[] stepDivisor = new double[] { 2, 2, 2.5 };
        private static readonly double[] stepMultiplicator = new double[] { 2, 2.5, 2 };       

        private double StartToEnd()
        {
            return Stop - Start;
        }

        /// <summary>
        /// Checks if a value is in the range of the current RangeXX.
        /// </summary>
        /// <param name="AValue">The value to check.</param>
        /// <returns><c>true</c> if the value is inside the range of the RangeXX.</returns>
        public bool Contains(double AValue)
        {
            // Accepts values up to 1e-07 outside either end, so rounded arithmetic at the bounds
            // still counts as inside.
            if (Start < Stop)
                return AValue >= Start - 1e-07 && AValue <= Stop + 1e-07;
            else
                return AValue >= Stop - 1e-07 && AValue <= Start + 1e-07;
        }

        /// <summary>
        /// Normalizes a value to the range of the RangeXX.
        /// </summary>
        /// <param name="AValue">The original value.</param>
        /// <returns>The normalized value.</returns>
        public double Normalize(double AValue)
        {
            // Wraps by whole sizes into [Lower, Upper]; in 0..360, 370 becomes 10 and -30 becomes
            // 330. A zero size returns Lower and never enters the loops.
            double ret = AValue;
            if (Size == 0)
                return Lower;
            while (ret < Lower)
                ret += Size;
            while (ret > Upper)
                ret -= Size;
            return ret;
        }

        /// <summary>
        /// Clips a value to a range.
        /// </summary>
        /// <param name="ARange">The range.</param>
        /// <param name="AValue">The value to clip.</param>
        /// <returns>The clipped value.</returns>
        public static double Clip(RangeXX ARange, double AValue)
        {
            // Values within the Contains tolerance are returned unchanged, not snapped. Outside
            // values of a zero-size range give Start.
            if (!ARange.Contains(AValue))
            {
                if (ARange.Start < ARange.Stop)
                {
                    if (AValue < ARange.Start)
                        return ARange.Start;
                    else if (AValue > ARange.Stop)
                        return ARange.Stop;
                }
                else if (ARange.Start > ARange.Stop)
                {
                    if (AValue > ARange.Start)
                        return ARange.Start;
                    else if (AValue < ARange.Stop)
                        return ARange.Stop;
                }
                else
                {
                    return ARange.Start;
                }
            }
            return AValue;
        }

        /// <summary>
        /// divider is the value spacing between ticks. It is scaled until AOutputSize / Size *
        /// divider falls between about 5 and 10. For example, output 500 over size 100 goes 0.5, 1,
        /// 2.5, 5, ending with divider 1 and step 5.
        /// </summary>
        public void CreateBaseSteps(double AOutputSize, out double AOffset, out double AStep)
        {
            double divider = 0.1; // central parameter
            int divisorIndex = 0; //teil- und faktor-index zum variieren der strichabstaende
            int mulitplicatorIndex = 0;
            double dotsPerUnit = AOutputSize / Size * divider;

            while (dotsPerUnit < 4.99 || dotsPerUnit > 10.01)
            {
                if (dotsPerUnit < 4.99)
                {
                    double tmp = RangeXX.stepMultiplicator[mulitplicatorIndex];
                    mulitplicatorIndex = (mulitplicatorIndex + 1) % RangeXX.stepMultiplicator.Length;
                    divider *= tmp;
                }
                else if (dotsPerUnit > 10.01)
                {
                    double tmp = RangeXX.stepDivisor[divisorIndex];
                    divisorIndex = (divisorIndex + 1) % RangeXX.stepDivisor.Length;
                    divider /= tmp;
                }
                dotsPerUnit = AOutputSize / Size * divider;
            }
            double DrawDirection = (Start > Stop) ? -1 : 1;
            // Start rounded down to a multiple of divider; tick i lies at firstStep + direction *
            // (i + 1) * divider.
            double firstStep = Math.Floor(Start / divider) * divider;

            AOffset = 0;
            // AOffset becomes the output position of the first tick on a multiple of 10 * divider,
            // or stays 0 if none is found.
            AStep = dotsPerUnit;

            RangeXX tmpRange = new RangeXX(0, AOutputSize);

            for (int i = 0; i < (int)(Size / divider ); i++)
            {
                // Rounding to 10 decimals keeps accumulated float error out of the multiple test
                // below.
                double nv = Math.Round(firstStep + DrawDirection * (divider + i * divider), 10);
                double tv = Math.Round((double)RangeXX.Transform(nv, this, tmpRange), 10);
                // A remainder near 0 or near ±10 * divider both mark a multiple, because % on
                // doubles can land just below the modulus.
                double step = nv % (10 * divider);
                if (Math.Abs(step) < 0.01 * divider || Math.Abs(Math.Abs(step) - divider * 10) < 0.01 * divider)
                {
                    AOffset = tv;
                    return;
                }
            }
        
        }

        /// <summary>
        /// Same spacing search as CreateBaseSteps. It returns each tick as (output position, 2 for
        /// every main_interval-th multiple, otherwise 1).
        /// </summary>
        public List<Tuple<double, int>> CreateSteps(RangeXX ADrawingRange, int main_interval = 10)
        {
            double divider = 0.1; // central parameter
            int divisorIndex = 0; //teil- und faktor-index zum variieren der strichabstaende
            int mulitplicatorIndex = 0;
            double dotsPerUnit = ADrawingRange.Size / Size * divider;

            while (dotsPerUnit < 4.99 || dotsPerUnit > 10.01)
            {
                if (dotsPerUnit < 4.99)
                {
                    double tmp = stepMultiplicator[mulitplicatorIndex];
                    mulitplicatorIndex = (mulitplicatorIndex + 1) % stepMultiplicator.Length;
                    divider *= tmp;
                }
                else if (dotsPerUnit > 10.01)
                {
                    double tmp = stepDivisor[divisorIndex];
                    divisorIndex = (divisorIndex + 1) % stepDivisor.Length;
                    divider /= tmp;
                }
                dotsPerUnit = ADrawingRange.Size / Size * divider;
            }

            List<Tuple<double, int>> lSteps = new List<Tuple<double, int>>();

            double DrawDirection = (Start > Stop) ? -1 : 1;

            // Starts one divider behind, so i = 0 yields floor(Start / divider) * divider, and the
            // loop runs one step past the end.
            double firstStep = (Math.Floor(Start / divider) - DrawDirection) * divider;

            for (int i = 0; i <= (int)(Size / divider) + 1; i++)
            {
                double nv = Math.Round(firstStep + DrawDirection * (divider + i * divider), 10);
                double tv = Math.Round((double)RangeXX.Transform(nv, this, ADrawingRange), 10);
                // Transform gives NaN for values outside the source range, so ticks beyond either
                // bound are dropped.
                if (!CommonMath.IsNaN(tv))
                {
                    double step = nv % (main_interval * divider);
                    if (Math.Abs(step) < 0.01 * divider || Math.Abs(Math.Abs(step) - divider * main_interval) < 0.01 * divider)
                    {
                        lSteps.Add(new Tuple<double, int>(tv, 2));
                    }
                    else
                    {
                        lSteps.Add(new Tuple<double, int>(tv, 1));
                    }
                }
            }
            return lSteps;
        }

        /// <summary>
        /// Creates a new <see cref="RangeXX"/> whose bounds are the signed lower and upper bounds of two given ranges.
        /// </summary>
        /// <param name="AFirst">The first range.</param>
        /// <param name="ASecond">The second range.</param>
        /// <returns>A new <see cref="RangeXX"/>.</returns>
        /// <remarks> If either range is null, returns the other; if both are null, returns a NaN range.</remarks>
        public static RangeXX Union(RangeXX AFirst, RangeXX ASecond)
        {
            // Starting from NaN makes the Lower and Upper setters write Start and Stop, so the
            // result is always ascending. Null inputs return the other argument itself, not a
            // copy.
            RangeXX tmp = new RangeXX(double.NaN, double.NaN);

            if (ASecond == null && AFirst == null)
                return tmp;
            else if (ASecond == null)
                return AFirst;
            else if (AFirst == null)
                return ASecond;

            // A NaN bound on either side is ignored, because Min and Max propagate NaN and NaN
            // comparisons are false.
            if (double.IsNaN(AFirst.Lower) || ASecond.Lower < AFirst.Lower)
                tmp.Lower = ASecond.Lower;
            else
                tmp.Lower = AFirst.Lower;

            if (double.IsNaN(AFirst.Upper) || ASecond.Upper > AFirst.Upper)
                tmp.Upper = ASecond.Upper;
            else
                tmp.Upper = AFirst.Upper;

            return tmp;
        }

        /// <summary>
        /// Scales the size around the mean while keeping direction; 0..10 with factor 1.2 gives
        /// -1..11, and a factor below 1 shrinks.
        /// </summary>
        public void Expand(double AExpansionFactor)
        {

            double offset = 0.5 * (Size * AExpansionFactor - Size);

            Lower -= offset;
            Upper += offset;
        }

        /// <summary>
        /// Compares ordered bounds, so a range and its inverse are equal; NaN bounds never compare
        /// equal.
        /// </summary>
        public static Boolean AreEqual(RangeXX A, RangeXX B)
        {
            if (A.Lower == B.Lower && A.Upper == B.Upper)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Transfroms a value from one coordinate system into another
        /// </summary>
        /// <param name="AValue">The value which should be transformed.</param>
        /// <param name="ASourceRange">The original range of the value.</param>
        /// <param name="ADestinationRange">The range which the value should be transformed into.</param>
        /// <returns>The value in ADestinationRange</returns>
        public static double Transform(double AValue, RangeXX ASourceRange, RangeXX ADestinationRange)
        {

            // Linear map of source Start and Stop onto destination Start and Stop, so reversed
            // ranges flip direction; 2 in 0..10 maps to 80 in 100..0. Values outside the source
            // give NaN.
            if (ASourceRange == null || ADestinationRange == null)
                return double.NaN;

            if (!ASourceRange.Contains(AValue))
            {
                return double.NaN;
            }

            return (AValue - ASourceRange.Start)
               / ASourceRange.StartToEnd()
               * ADestinationRange.StartToEnd()
               + ADestinationRange.Start;
        }
    }
}
