/*
 * Measuring point holding coordinates, an optional normal vector UVW and a probe radius, with its
 * status inherited from TPointStatus.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public class TMeasuringPoint : TPointStatus, IMeasuringPoint, IPointStatus
    {
        /// <summary>
        /// X, Y, Z Koordinate
        /// </summary>
        public TVector3D XYZ { get; set; }
        /// <summary>
        /// der Normalenvektor (u; v; w) des Kugelmittelpunkts
        /// </summary>
        public TVector3D UVW { get; set; }
        /// <summary>
        /// Tasterradius
        /// </summary>
        public double TasterRadius { get; protected set; }

        /// <summary>
        /// Every other constructor funnels into this one.
        /// </summary>
        public TMeasuringPoint(TVector3D APoint, TVector3D ANormal, Double ATasterRadius, StatusMask AStatus)
        {
            this.XYZ = APoint;
            this.UVW = ANormal;
            this.TasterRadius = ATasterRadius;
            this.Status = AStatus;
        }

        /// <summary>
        /// Without a normal, UVW is a vector built from NaN.
        /// </summary>
        public TMeasuringPoint(TVector3D APoint, Double ATasterRadius, StatusMask AStatus)
            : this(APoint, new TVector3D(Double.NaN), ATasterRadius, AStatus)
        {
        }

        public TMeasuringPoint(double AX, double AY, double AZ, Double ATasterRadius, StatusMask AStatus)
            : this(new TVector3D(AX, AY, AZ), new TVector3D(Double.NaN), ATasterRadius, AStatus)
        {
        }

        /// <summary>
        /// Takes XYZ, UVW, radius and status from the source point.
        /// </summary>
        public TMeasuringPoint(TMeasuringPoint ASource)
            : this(ASource.XYZ, ASource.UVW, ASource.TasterRadius, ASource.Status)
        {
        }

        /// <summary>
        /// The default point is NaN throughout with status Invalid; AddPoint in
        /// TCommonRootPointsObject rejects it because of the NaN values.
        /// </summary>
        public TMeasuringPoint()
            : this(new TVector3D(Double.NaN), new TVector3D(Double.NaN), Double.NaN, StatusMask.Invalid)
        {
        }

        /// <summary>
        /// rX, rY and rZ become the normal vector UVW.
        /// </summary>
        public TMeasuringPoint(double AX, double AY, double AZ, double rX, double rY, double rZ, Double ATasterRadius, StatusMask AStatus)
            : this(new TVector3D(AX, AY, AZ), new TVector3D(rX, rY, rZ), ATasterRadius, AStatus)
        {
        }
    }
}
