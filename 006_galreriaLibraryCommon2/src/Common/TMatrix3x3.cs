/*
 * Represents 3x3 matrices stored row by row, with builders for passive rotations about each axis,
 * their composition and the reverse extraction of angles; products, transpose and matrix-vector
 * multiplication combine them, and instances are mutable through the indexer.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// 3x3 matrix, mostly used as rotation.
    /// </summary>
    public class TMatrix3x3
    {
        /// <summary>
        /// Indexed [row, column]; the parameterless constructor leaves all zeros.
        /// </summary>
        private readonly double[,] _Data = new double[3, 3];

        public TMatrix3x3()
        {
        }

        public TMatrix3x3(double A00, double A01, double A02, double A10, double A11, double A12, double A20, double A21, double A22)
        {
            _Data[0, 0] = A00; _Data[0, 1] = A01; _Data[0, 2] = A02;
            _Data[1, 0] = A10; _Data[1, 1] = A11; _Data[1, 2] = A12;
            _Data[2, 0] = A20; _Data[2, 1] = A21; _Data[2, 2] = A22;
        }

        public double this[int i, int j]
        {
            get => _Data[i, j];
            set => _Data[i, j] = value;
        }

        /// <summary>
        /// A new instance on each access, so changing one through the indexer cannot alter another
        /// caller's copy.
        /// </summary>
        public static TMatrix3x3 Identity => new TMatrix3x3(1, 0, 0, 0, 1, 0, 0, 0, 1);

        public static TMatrix3x3 NaN => new TMatrix3x3(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);

        public bool IsNaN
        {
            get
            {
                foreach (double value in _Data)
                    if (double.IsNaN(value))
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Rotation of the coordinate system about x by AAngle: the coordinates of a fixed point in the rotated system
        /// (so RotMatZ(-a) turns a point by +a, counterclockwise).
        /// </summary>
        public static TMatrix3x3 RotMatX(double AAngle)
        {
            double c = Math.Cos(AAngle), s = Math.Sin(AAngle);
            return new TMatrix3x3(1, 0, 0, 0, c, s, 0, -s, c);
        }

        public static TMatrix3x3 RotMatY(double AAngle)
        {
            double c = Math.Cos(AAngle), s = Math.Sin(AAngle);
            return new TMatrix3x3(c, 0, -s, 0, 1, 0, s, 0, c);
        }

        public static TMatrix3x3 RotMatZ(double AAngle)
        {
            double c = Math.Cos(AAngle), s = Math.Sin(AAngle);
            // With AAngle = π/2, (1, 0, 0) maps to (0, −1, 0).
            return new TMatrix3x3(c, s, 0, -s, c, 0, 0, 0, 1);
        }

        /// <summary>
        /// Rotation about x by AAngleX, then about y by AAngleY, then about z by AAngleZ.
        /// </summary>
        public static TMatrix3x3 RotationMatrix(double AAngleX, double AAngleY, double AAngleZ = 0.0)
        {
            // Applied to a vector the rightmost factor acts first, hence X, then Y, then Z.
            return RotMatZ(AAngleZ) * RotMatY(AAngleY) * RotMatX(AAngleX);
        }

        /// <summary>
        /// The angles (about x, y, z) of <see cref="RotationMatrix"/> that give this rotation.
        /// </summary>
        public TVector3D RotationAngles()
        {
            // With c = cos of the y angle, row 2 is (sin y, −sin x·c, cos x·c) and column 0 starts
            // (cos z·c, −sin z·c), so the atan2 pairs cancel c when it is positive; the clamp
            // keeps rounding just beyond ±1 from turning Asin into NaN.
            return new TVector3D(Math.Atan2(-_Data[2, 1], _Data[2, 2]), Math.Asin(Math.Max(-1.0, Math.Min(1.0, _Data[2, 0]))), Math.Atan2(-_Data[1, 0], _Data[0, 0]));
        }

        public static TMatrix3x3 operator *(TMatrix3x3 A, TMatrix3x3 B)
        {
            var result = new TMatrix3x3();
            // Entry (i, j) is row i of A times column j of B; the result is a fresh matrix, so A
            // or B may be the same object.
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    result[i, j] = A[i, 0] * B[0, j] + A[i, 1] * B[1, j] + A[i, 2] * B[2, j];
            return result;
        }

        public static TMatrix3x3 Transpose(TMatrix3x3 A)
        {
            var result = new TMatrix3x3();
            // For a rotation matrix the transpose is its inverse, turning coordinates back.
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    result[i, j] = A[j, i];
            return result;
        }

        public TVector3D Dot(TVector3D AVector)
        {
            return new TVector3D(
                _Data[0, 0] * AVector.X + _Data[0, 1] * AVector.Y + _Data[0, 2] * AVector.Z,
                _Data[1, 0] * AVector.X + _Data[1, 1] * AVector.Y + _Data[1, 2] * AVector.Z,
                _Data[2, 0] * AVector.X + _Data[2, 1] * AVector.Y + _Data[2, 2] * AVector.Z);
        }

        public static TVector3D operator *(TMatrix3x3 A, TVector3D AVector) => A.Dot(AVector);
    }
}
