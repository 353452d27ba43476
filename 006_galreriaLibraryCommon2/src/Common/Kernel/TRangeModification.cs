/*
 * Base range modification: holds an interval, a value and a regression vector derived from them.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
    {
    public class TRangeModification
        {
        public TInterval Interval { get ; protected set; }

        public double Value { get ; set; }

        public TVector3D Regression { get ; set; }

        public TRangeModification (TInterval AInterval, TInterval ADefaultInterval, double AValue)
            {
            // A NaN interval is replaced by ADefaultInterval before Regression is derived from it.
            this.Interval = AInterval;

            if (this.Interval.IsNaN)
                this.Interval = ADefaultInterval;

            // regression needs to be zero if not touched 
            this.Regression = TVector3D.Zero;

            this.Value = AValue;

            // Builds a parabola through (Start, 0) and (End, 0) shaped by Value; with a NaN Value
            // the zero regression set above stays.
            if (!Double.IsNaN (this.Value))
                this.Regression = CommonMath.CalculateParabel (new TVector2D (this.Interval.Start, 0), new TVector2D (this.Interval.End, 0), this.Value);
            }
        }
    }
