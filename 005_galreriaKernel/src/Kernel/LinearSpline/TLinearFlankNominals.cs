/*
 * Computes the nominal reference geometry of one flank of a straight-sided spline in the
 * transverse plane: a point on the flank, the direction along it and its normal. For a
 * non-straight helix direction, the normal is tilted out of that plane.
 */
using MSXML2;
using System;
using Zenlelio.DortaRa;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline
{
	public class TLinearFlankNominals : TFlankNominals<TLinearSplineNominals>
	{
		public TLinearFlankNominals(TLinearSplineNominals ABaseNominals)
			: base(ABaseNominals)
		{ BaseNominals = ABaseNominals; }

		public TVector3D ReferencePoint { get; protected set; }
		public TVector3D ReferenceNormal { get; protected set; }
		public TVector3D ReferenceLine { get; protected set; }

		public TErrorInfo Load(TLinearSplineNominals ABaseNominals, TFlankDirection ADirection)
		{
			HelixDirection = ABaseNominals.HelixDirection;
			Direction = ADirection;
		
			// xiSide folds the nominal orientation and the flank direction into one factor that
			// mirrors the y components, so one formula serves both flanks.
			Int32 xiSide = BaseNominals.NominalOrientation.AsInteger() * ADirection.AsInteger();

			// Half-angle at the reference radius. For a serrated spline, thickness 2 on radius 10
			// gives 0.1 rad. For a parallel key, width 4 on radius 10 gives asin(0.2), about
			// 0.2014 rad.
			double xTauB = BaseNominals.Model == TSplineModel.Serrated_spline
				? BaseNominals.ToothThicknessR0 / BaseNominals.ReferenceRadius / 2.0
				: Math.Asin((BaseNominals.KeyWidth / BaseNominals.ReferenceRadius) / 2.0);
			// External serrated splines use the gap instead: a pitch of 0.6 minus a thickness
			// angle of 0.2 gives 0.4, halved to 0.2 rad.
			if (ABaseNominals.InternalExternal == TInternalExternal.External && BaseNominals.Model == TSplineModel.Serrated_spline)
				xTauB = (BaseNominals.Pitch - BaseNominals.ToothThicknessR0 / BaseNominals.ReferenceRadius) / 2.0;

			ReferencePoint = new TVector3D(
				BaseNominals.ReferenceRadius * Math.Cos(xTauB),
				BaseNominals.Model == TSplineModel.Serrated_spline 
					? BaseNominals.ReferenceRadius * Math.Sin(xiSide * xTauB)
					: ((xiSide * 0.5) * BaseNominals.KeyWidth), 
				0);



			double xPsi = ABaseNominals.InternalExternal == TInternalExternal.Internal ? 0.5 * BaseNominals.ToothAngle : 0.5 * BaseNominals.GapAngle;
			double xCentralTheta = BaseNominals.Model == TSplineModel.Serrated_spline ? xPsi : 0.0;
			// With xiSide equal to ±1, the line and the normal are perpendicular. For a parallel
			// key theta is 0, so the line runs along x and the normal along ±y.
			ReferenceLine = new TVector3D(
				Math.Cos(xCentralTheta), 
				Math.Sin(-xiSide * xCentralTheta), 
				0);
			ReferenceNormal = new TVector3D(
				Math.Sin(xCentralTheta),
				xiSide * Math.Cos(xCentralTheta),
				0);
			ReferenceNormal *= BaseNominals.InternalExternal.AsDouble();

			if (BaseNominals.HelixDirection != THelixDirection.Straight)
			{
				TVector3D xL = new TVector3D();
				// xL is the reference point's transverse position turned by 90 degrees and scaled
				// by 2 times the helix hand over Mx times Zz, with a z component of 1.
				xL[0] = -2 * BaseNominals.HelixDirection.AsDouble() * ReferencePoint[1] / BaseNominals.Mx / BaseNominals.Zz;
				xL[1] = 2 * BaseNominals.HelixDirection.AsDouble() * ReferencePoint[0] / BaseNominals.Mx / BaseNominals.Zz;
				xL[2] = 1;

				ReferenceNormal = BaseNominals.InternalExternal.AsDouble() * xiSide * CommonMath.Cross(xL, ReferenceLine);
				// Normalizing removes the magnitude of the sign factors but keeps their sign.
				ReferenceNormal = ReferenceNormal * (1.0 / ReferenceNormal.Norm);
			}

			return null; // OK
		}
	}
}
