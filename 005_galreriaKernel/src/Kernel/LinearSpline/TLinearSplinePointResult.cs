/*
 * Holds one evaluated point of a linear-spline flank, adding a parameter T, an axial Z, direction
 * vectors and a tooth index to the base point result. The class also provides two array helpers:
 * one assigns each point a curve-length position, the other orders the points by it. The
 * constructors set unset values to NaN and the tooth index to -1. Merge fills only the coordinates
 * that are still NaN, while Copy overwrites the listed fields. SortPoints relies on SetBogen
 * having filled CurveLengthPos first.
 */
using System;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline
{
	public
	class TLinearSplinePointResult : TPointResult
	{
		public TVector3D  LinearSplineDirection;
		public TVector3D  HelixDirection;
		public TFlankDirection FlankDirection;
		public double     T;
		public double     Z;

		public override string ToString()
		{
			// Each field is padded to width 12: T and Z with six decimals, CurveLengthPos with
			// seven, FN and F with nine.
			return string.Format("TVCF:{0,12:F6};{1,12:F6};{2,12:F7};{3,12:F9};{4,12:F9} Sts:{5}"
					, this.T
					, this.Z
					, this.CurveLengthPos
					, this.FN
					, this.F
					, this.Status);
		}
		public int ToothIndex { get; set;}

		public
		TLinearSplinePointResult(TLinearSplinePointResult ASource) :base(ASource)
		{
			this.T  =ASource.T;
			this.Z  =ASource.Z;
			this.F  =ASource.F;
			this.ToothIndex=ASource.ToothIndex;
			this.CurveLengthPos=ASource.CurveLengthPos;
			this.FlankDirection=ASource.FlankDirection;
			this.LinearSplineDirection=ASource.LinearSplineDirection;
			this.HelixDirection=ASource.HelixDirection;
		}

		public
		TLinearSplinePointResult(TMeasuringPoint ASource) : base(ASource)
		{
			// NaN and -1 mark values that no evaluation has filled in yet.
			T = Double.NaN;
			Z = Double.NaN;
			F = Double.NaN;
			CurveLengthPos = Double.NaN;
			ToothIndex = -1;
			Status     = StatusMask.None;
		}

		public TLinearSplinePointResult()
		{
			T = Double.NaN;
			Z = Double.NaN;
			F = Double.NaN;
			CurveLengthPos=Double.NaN;
			ToothIndex = -1;
			Status     = StatusMask.None;
		}

		public
		void
		Merge(TLinearSplinePointResult AOriginal)
		{
			// Coordinates already set on this point win, and only NaN ones are taken from
			// AOriginal.
			if (this.OriginalXYZ.IsNaN)
				this.OriginalXYZ=AOriginal.OriginalXYZ;
			if (this.OriginalUVW.IsNaN)
				this.OriginalUVW=AOriginal.OriginalUVW;
			if (this.XYZ.IsNaN)
				this.XYZ=AOriginal.XYZ;
			if (CommonMath.IsNaN(this.TasterRadius))
				this.TasterRadius=AOriginal.TasterRadius;
			// Status flags are combined with OR, so a flag set on either point is kept.
			this.Status |= AOriginal.Status;
		}

		public StatusMask
		Copy(TLinearSplinePointResult sourcePt)
			{
				// OriginalUVW and FlankDirection are not in this list and keep their current
				// values.
				this.CurveLengthPos=sourcePt.CurveLengthPos;
				this.F=sourcePt.F;
				this.FN=sourcePt.FN;
				this.HelixDirection=sourcePt.HelixDirection;
				this.NominalUVW=sourcePt.NominalUVW;
				this.NominalXYZ=sourcePt.NominalXYZ;
				this.OriginalXYZ=sourcePt.OriginalXYZ;
				this.LinearSplineDirection=sourcePt.LinearSplineDirection;
				this.Status=sourcePt.Status;
				this.T=sourcePt.T;
				this.TasterRadius=sourcePt.TasterRadius;
				this.ToothIndex=sourcePt.ToothIndex;
				this.UVW=sourcePt.UVW;
				this.Z=sourcePt.Z;
				this.XYZ=sourcePt.XYZ;
				return this.Status;
			}

	}

	public static class TLinearSplinePointResultExtension
	{
		 public static bool SetBogen(this TLinearSplinePointResult[] AResults, FilterMode AMode, TLinearSplineNominals ANominals)
		 {
			 // An empty array returns false, the same as an unknown mode.
			 if (AResults.Length==0)
				 return false;

			 switch (AMode){
			  case FilterMode.fmFilterContactPath:
				 // Positions are the cumulative polyline length of the nominal points in array
				 // order, e.g. (0,0,0), (3,0,0), (3,4,0) give 0, 3, 8.
				 AResults[0].CurveLengthPos =0;
				 for (int i=1; i < AResults.Length; i++){
					 double dist=(AResults[i].NominalXYZ - AResults[i - 1].NominalXYZ).Norm;
					 AResults[i].CurveLengthPos =AResults[i - 1].CurveLengthPos + dist;
				 }
				 break;

				case FilterMode.fmFilterProjectedLead:

					// The mean radius d is averaged only over points not flagged Inaccessible or
					// Outlier. If every point is flagged, 0/0 yields NaN, and every position
					// becomes NaN.
					TLinearSplinePointResult[] newarray=AResults.Where(item => !(item.Status.TestOneFlag(StatusMask.Inaccessible
																		| StatusMask.Outlier)))
															.ToArray();
				double d=0;

					foreach (var item in newarray)
						d+=CommonMath.Hypot(item.NominalXYZ[0], item.NominalXYZ[1]);

					d/=newarray.Count();

					// Lead/(2πd) is the tangent of the lead angle at radius d, and x converts
					// axial height to length along the helix. For example, Lead = 20π and d = 10
					// give tan 1, so x ≈ 1.414 and z = 5 maps to about 7.07.
					double x=1/Math.Sin(Math.Atan(ANominals.Lead/2/Math.PI/d));

					// The scale is applied to every point, including the points excluded from the
					// mean.
					for (int i=0; i < AResults.Length; i++)
						AResults[i].CurveLengthPos=AResults[i].NominalXYZ.Z*x;

				break;
			  case FilterMode.fmFilterProjectedProfile:
				 // The projected profile takes the spline parameter T as its position unchanged.
				 for (int i=0; i < AResults.Length; i++)
					AResults[i].CurveLengthPos =AResults[i].T;
				 break;
			  default:
				 return false;
			 }
			 return true;
		 }

		public static void SortPoints(this TLinearSplinePointResult[] AResults)
		{
			if (AResults.Length==0)
				return;

			AResults.SortAscending(item => item.CurveLengthPos, false);
		}
	}
}
