using System.Diagnostics;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Point in the plane with decimal coordinates, for regressions computed in decimal.
    /// </summary>
    [DebuggerDisplay("TDecimal2D( {X}, {Y} )")]
    public struct TDecimal2D
    {
        /// <summary>
        /// Mutable struct: a change made through a copy does not reach the original.
        /// </summary>
        public decimal X { get; set; }
        public decimal Y { get; set; }

        public TDecimal2D(decimal AX, decimal AY)
        {
            X = AX;
            Y = AY;
        }
    }
}
