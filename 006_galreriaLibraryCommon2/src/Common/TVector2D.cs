/*
 * Represents a plane vector or point as a mutable value type, with NaN and zero presets, index
 * access to its two components and the usual arithmetic, each operator returning a new value.
 */
using System;
using System.Diagnostics;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Vector (or point) in the plane.
    /// </summary>
    [DebuggerDisplay("TVector2D( {X}, {Y} )")]
    public struct TVector2D
    {
        public double X { get; set; }
        public double Y { get; set; }

        public TVector2D(double AX, double AY)
        {
            X = AX;
            Y = AY;
        }

        public TVector2D(double AValue) : this(AValue, AValue)
        {
        }

        public TVector2D(TVector2D AVector) : this(AVector.X, AVector.Y)
        {
        }

        /// <summary>
        /// NaN in both coordinates marks a missing point; IsNaN already reports it if either
        /// coordinate is NaN.
        /// </summary>
        public static TVector2D NaN => new TVector2D(double.NaN);

        public static TVector2D Zero => new TVector2D(0.0);

        public double this[int AIndex]
        {
            get
            {
                // Index 0 is X, 1 is Y; any other index throws, as does the setter.
                switch (AIndex)
                {
                    case 0: return X;
                    case 1: return Y;
                    default: throw new IndexOutOfRangeException("TVector2D index " + AIndex);
                }
            }
            set
            {
                switch (AIndex)
                {
                    case 0: X = value; break;
                    case 1: Y = value; break;
                    default: throw new IndexOutOfRangeException("TVector2D index " + AIndex);
                }
            }
        }

        public bool IsNaN => double.IsNaN(X) || double.IsNaN(Y);

        /// <summary>
        /// Euclidean length, e.g. (3, 4) gives 5.
        /// </summary>
        public double Length => Math.Sqrt(X * X + Y * Y);

        public static TVector2D operator +(TVector2D A, TVector2D B) => new TVector2D(A.X + B.X, A.Y + B.Y);

        public static TVector2D operator -(TVector2D A, TVector2D B) => new TVector2D(A.X - B.X, A.Y - B.Y);

        public static TVector2D operator -(TVector2D A) => new TVector2D(-A.X, -A.Y);

        public static TVector2D operator *(double AFactor, TVector2D A) => new TVector2D(AFactor * A.X, AFactor * A.Y);

        /// <summary>
        /// Scaling is defined from both sides, so 2 * v and v * 2 give the same result.
        /// </summary>
        public static TVector2D operator *(TVector2D A, double AFactor) => AFactor * A;

        public static TVector2D operator /(TVector2D A, double ADivisor) => new TVector2D(A.X / ADivisor, A.Y / ADivisor);

        /// <summary>
        /// Invariant formatting writes (1.5, -2) with a point decimal separator under any culture.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"({X}, {Y})");
    }
}
