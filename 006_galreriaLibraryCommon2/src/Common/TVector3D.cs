using System;
using System.Diagnostics;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Vector (or point) in 3D space.
    /// </summary>
    [DebuggerDisplay("TVector3D( {X}, {Y}, {Z} )")]
    public struct TVector3D
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public TVector3D(double AX, double AY, double AZ)
        {
            X = AX;
            Y = AY;
            Z = AZ;
        }

        /// <summary>
        /// Missing components are set to zero, so (3) gives (3, 0, 0). TVector2D's single-value
        /// constructor repeats the value instead.
        /// </summary>
        public TVector3D(double AX, double AY) : this(AX, AY, 0.0)
        {
        }

        public TVector3D(double AX) : this(AX, 0.0, 0.0)
        {
        }

        public TVector3D(TVector3D AVector) : this(AVector.X, AVector.Y, AVector.Z)
        {
        }

        public static TVector3D NaN => new TVector3D(double.NaN, double.NaN, double.NaN);

        public static TVector3D Zero => new TVector3D(0.0, 0.0, 0.0);

        public double this[int AIndex]
        {
            get
            {
                switch (AIndex)
                {
                    case 0: return X;
                    case 1: return Y;
                    case 2: return Z;
                    default: throw new IndexOutOfRangeException("TVector3D index " + AIndex);
                }
            }
            set
            {
                switch (AIndex)
                {
                    case 0: X = value; break;
                    case 1: Y = value; break;
                    case 2: Z = value; break;
                    default: throw new IndexOutOfRangeException("TVector3D index " + AIndex);
                }
            }
        }

        public bool IsNaN => double.IsNaN(X) || double.IsNaN(Y) || double.IsNaN(Z);

        /// <summary>
        /// Norm includes Z, while Radius ignores it: for (3, 4, 12), Norm is 13 and Radius is 5.
        /// </summary>
        public double Norm => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>
        /// Distance from the z axis.
        /// </summary>
        public double Radius => Math.Sqrt(X * X + Y * Y);

        /// <summary>
        /// Angle of the point around the z axis, counterclockwise from the x axis.
        /// </summary>
        public double PolarAngle => Math.Atan2(Y, X);

        /// <summary>
        /// Angle between the vector and the negative z axis (the flanks of a bevel wheel lie below its apex at the origin):
        /// the half angle of the cone about the axis through the point.
        /// </summary>
        public double ConicalAngle => Math.Atan2(Radius, -Z);

        public double Distance(TVector3D AOther) => (this - AOther).Norm;

        /// <summary>
        /// The tolerance is a Euclidean distance, so it bounds all components together. If either
        /// vector has a NaN component, the distance is NaN and the result is false.
        /// </summary>
        public bool IsEqualTo(TVector3D AOther, double AEpsilon = 1e-12) => Distance(AOther) <= AEpsilon;

        /// <summary>
        /// As polynomial coefficients (C0, C1, C2): a parabola, all three coefficients used.
        /// </summary>
        public bool IsTridimensional => !IsNaN && Z != 0.0;

        /// <summary>
        /// The comparison is exact, with no tolerance. Because -0.0 == 0.0, negative zeros also
        /// count as zero.
        /// </summary>
        public bool IsZero => X == 0.0 && Y == 0.0 && Z == 0.0;

        public static TVector3D operator +(TVector3D A, TVector3D B) => new TVector3D(A.X + B.X, A.Y + B.Y, A.Z + B.Z);

        public static TVector3D operator -(TVector3D A, TVector3D B) => new TVector3D(A.X - B.X, A.Y - B.Y, A.Z - B.Z);

        public static TVector3D operator -(TVector3D A) => new TVector3D(-A.X, -A.Y, -A.Z);

        public static TVector3D operator *(double AFactor, TVector3D A) => new TVector3D(AFactor * A.X, AFactor * A.Y, AFactor * A.Z);

        public static TVector3D operator *(TVector3D A, double AFactor) => AFactor * A;

        public static TVector3D operator /(TVector3D A, double ADivisor) => new TVector3D(A.X / ADivisor, A.Y / ADivisor, A.Z / ADivisor);

        public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
    }

    public static class TVector3DExtensions
    {
        /// <summary>
        /// Stores the vector as the coefficients x0, x1, x2 of a polynomial.
        /// </summary>
        public static bool Store(this TVector3D AVector, MSXML2.IXMLDOMNode ARootNode)
        {
            // A vector with any NaN component writes nothing and returns false, so the node never
            // gets a partial set of coefficients.
            if (AVector.IsNaN)
                return false;
            // The elements are named x0, x1 and x2 and take X, Y and Z in index order.
            for (int i = 0; i < 3; i++)
                ARootNode.AddElement("x" + i).SetValue(AVector[i]);
            return true;
        }
    }
}
