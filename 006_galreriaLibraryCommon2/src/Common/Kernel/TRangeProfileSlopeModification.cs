/*
 * Gear profile slope modification: a straight-line regression over an interval plus a slope sign
 * convention.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
    {
    public class TRangeProfileSlopeModification : TRangeModification
        {
        public GearProfileSlopeSign SlopeSign { get; protected set; }

        public TRangeProfileSlopeModification (TInterval AInterval, TInterval ADefaultInterval, double AValue, string ASign) : base (AInterval, ADefaultInterval, AValue)
            {
            // Repeats the base's interval fallback and replaces its parabola with a line through
            // (Start, 0) and (End, Value); a NaN Value keeps Regression zero.
            this.Interval = AInterval;

            if (this.Interval.IsNaN)
                this.Interval = ADefaultInterval;

            this.Value = AValue;

            this.Regression = TVector3D.Zero;

            if (!Double.IsNaN (this.Value))
                this.Regression = CommonMath.CalculateLine (new TVector2D (this.Interval.Start, 0), new TVector2D (this.Interval.End, this.Value));

            // ASign is converted with ISO_1328_2013_09 given as the default argument.
            this.SlopeSign = GearProfileSlopeSignExtension.TryConvertToGearProfileSlopeSign (ASign, GearProfileSlopeSign.ISO_1328_2013_09);
            }
        }
    }
