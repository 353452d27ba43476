/*
 * Holds five double values in settable properties, with no logic or validation; each starts at
 * zero.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public class TCuttervalley
    {
        public double Z { get; set; }
        public double Y { get; set; }
        public double X { get; set; }
        public double Iz { get; set; }
        public double Index { get; set; }
    }
}
