/*
 * Computes nominal points on linear-spline gear flanks and fits measured probe points to them.
 * Surfacepoint builds a nominal point, normal and direction vectors from a spline parameter T, a
 * height Z, a flank side and a tooth index, applying offset, thickness, centre and rotation fit
 * values. Footpoint repeatedly calls Surfacepoint and adjusts T and Z until the measured point
 * lies on the nominal normal. LinearSplineflaeche2021 runs Footpoint on every point, builds
 * least-squares normal equations and solves them with LUSolver to update the shared
 * TRotorFitResult. StirnTeilungsBerechnung runs that fit for the whole flank set and then per
 * tooth, and SphereDistance uses Surfacepoint and Footpoint to place a ball between two flanks.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Common.Numerics;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline

{

	public static class LinearSplineMath
	{

		#region Methods

		/// <summary>
		/// Berechnung eines Punktes auf der Flanke.
		/// Linearparameter, Höhe, Flankenrichtung und Zahnindex werden aus APoint übernommen.
		/// Output: Nominalkoordinaten (u, v, w) und Nominalnormalenvektor werden berechnet und in APoint gespeichert.
		/// </summary>
		public static TLinearSplinePointResult Surfacepoint(TLinearSplineNominals ANominals, TLinearSplinePointResult APoint, TRotorFitResult AFitParams)
		{

			TLinearSplinePointResult result;
			// Only when VariationXRotation is set is FitRotation passed on; otherwise ARotMat
			// stays null and no rotation is applied.
			if ((AFitParams.Status & RotorEvaluationMask.VariationXRotation) > 0)
				result = Surfacepoint(ANominals, APoint.T, APoint.Z, APoint.FlankDirection, APoint.ToothIndex, AFitParams.Offset, AFitParams.DTooth, AFitParams.FitCenter, AFitParams.FitRotation);
			else
				result = Surfacepoint(ANominals, APoint.T, APoint.Z, APoint.FlankDirection, APoint.ToothIndex, AFitParams.Offset, AFitParams.DTooth, AFitParams.FitCenter);

			// Only the computed fields are copied back, so the measured XYZ and TasterRadius held
			// in APoint stay intact for Footpoint to compare against.
			APoint.T = result.T;
			APoint.Z = result.Z;
			APoint.ToothIndex = result.ToothIndex;
			APoint.NominalXYZ = result.NominalXYZ;
			APoint.NominalUVW = result.NominalUVW;
			APoint.LinearSplineDirection = result.LinearSplineDirection;
			APoint.HelixDirection = result.HelixDirection;
			APoint.FlankDirection = result.FlankDirection;
			APoint.SetFlags(result.Status);

			return APoint;
		}

		/// <summary>
		/// Berechnung eines Punktes auf der Evolventenflanke.
		/// Input: ANominals.ReferenceRadius und Referenzprofil werden als bekannt vorausgesetzt.
		/// Input: Nominalkoordinaten (u, v, w) und Nominalnormalenvektor werden berechnet und in APoint gespeichert.
		/// ALinearParam: Linearparameter des Referenzprofils.
		/// Az: Höhe des Punktes.
		/// ADirection: Flankenrichtung
		/// ATooth: Index des gewünschten Zahns
		/// AFitOffset: Verdrehungswinkel der Nominalverzahnung 
		/// AToothDiff: Zahndickendifferenz
		/// AFitCenter: Versatz der Nominalverzahnung
		/// ARotMat: Verdrehung der Nominalverzahnung
		/// </summary>
		public static TLinearSplinePointResult Surfacepoint(TLinearSplineNominals ANominals, double ALinearParam, double Az,
			TFlankDirection ADirection, int ATooth, double AFitOffset, double AToothDiff = 0.0,
			TVector3D AFitCenter = default(TVector3D), TMatrix3x3 ARotMat = null)
		{
			// The flank lookup happens before the NaN and tooth-range checks, so ADirection must
			// have an entry in Flanks even for rejected input.
			TLinearFlankNominals FlankNominals = ANominals.Flanks[ADirection];
			TLinearSplinePointResult APoint = new TLinearSplinePointResult();

			// For a NaN parameter or height, or a tooth outside 0..Zz-1, a fresh default result is
			// returned with none of T, Z, tooth or vectors set.
			if (CommonMath.IsNaN(ALinearParam) || CommonMath.IsNaN(Az))
				return APoint;

			if (ATooth < 0 || ATooth >= ANominals.Zz)
				return APoint;

			int Zz = (int)ANominals.Zz;
			double Mn = ANominals.Mx;

			APoint.T = ALinearParam;
			APoint.Z = Az;
			APoint.ToothIndex = ATooth;
			APoint.ResetStatus(StatusMask.None);

			TVector3D P0 = FlankNominals.ReferencePoint;
			// The thickness difference becomes a rotation of the reference point by half of it
			// converted to an arc angle at the reference radius. The sign follows the flank
			// direction, so left and right flanks rotate opposite ways. Example: AToothDiff 0.02
			// and ReferenceRadius 10 give an angle of magnitude 0.001.
			P0 = TMatrix3x3.RotationMatrix(0, 0, ANominals.NominalOrientation.AsDouble() * ADirection.AsDouble() * 0.5 * AToothDiff / ANominals.ReferenceRadius) * P0;
			TVector3D P1 = P0 + ALinearParam * FlankNominals.ReferenceLine;
			TVector3D TangentialVector = FlankNominals.ReferenceLine;

			// Tooth angle plus fit offset; e.g. Zz = 20 and tooth 5 add AngularDirection times
			// pi/2 to AFitOffset.
			double phi = AFitOffset + ANominals.AngularDirection * 2 * Math.PI * APoint.ToothIndex / Zz;

			// Helical flanks twist linearly with height; e.g. Mn = 2, Zz = 20 and Az = 10 add 0.5
			// rad times the helix sign.
			if (ANominals.HelixDirection != THelixDirection.Straight)
				phi += 2.0 * ANominals.HelixDirection.AsDouble() * Az / Mn / Zz;

			// The tangent is rotated with the same matrix, so position and direction stay
			// consistent.
			TMatrix3x3 RotMatZ = TMatrix3x3.RotMatZ(-phi);
			P1 = RotMatZ * P1;
			TangentialVector = RotMatZ * TangentialVector;

			// The z component is replaced by the height, discarding any z part of the reference
			// point or line.
			P1[2] = Az;
			APoint.NominalXYZ = P1;
			// FitCenter shifts only the returned position; P1 itself stays uncentred, so the helix
			// vector below is built from uncentred coordinates.
			if (!AFitCenter.IsZero && !AFitCenter.IsNaN)
			{
				APoint.NominalXYZ += AFitCenter;
			}

			TVector3D HelixVector = new TVector3D(0, 0, 0);

			if (ANominals.HelixDirection != THelixDirection.Straight)
			{
				// The helix tangent has a unit z component and a horizontal part perpendicular to
				// the radius, scaled by the same twist rate 2/(Mn*Zz) used for phi.
				HelixVector[0] = -2.0 * ANominals.HelixDirection.AsDouble() * P1[1] / Mn / Zz; // => z=0
				HelixVector[1] = 2.0 * ANominals.HelixDirection.AsDouble() * P1[0] / Mn / Zz;  // => z=0
				HelixVector[2] = 1.0;

				// The normal is the cross product of the helix and spline directions, with its
				// sign set by internal/external and flank side, then scaled to unit length.
				APoint.NominalUVW = ANominals.InternalExternal.AsDouble() * ADirection.AsDouble() * CommonMath.Cross(HelixVector, TangentialVector);
				APoint.NominalUVW *= 1.0 / APoint.NominalUVW.Norm;  //normalize

				APoint.HelixDirection = HelixVector;
			}
			else {
				// For straight gearing the stored reference normal only needs the tooth rotation.
				APoint.NominalUVW = RotMatZ * FlankNominals.ReferenceNormal;

				APoint.HelixDirection = new TVector3D(0, 0, 1);
			}
			APoint.LinearSplineDirection = TangentialVector;
			APoint.FlankDirection = ADirection;
			APoint.ResetStatus(StatusMask.None);

			// The transpose of the fit rotation is applied to the position, which already includes
			// FitCenter, and to all three direction vectors.
			if (ARotMat != null)
			{
				TMatrix3x3 RotMat2 = TMatrix3x3.Transpose(ARotMat);
				APoint.NominalXYZ = RotMat2 * APoint.NominalXYZ;
				APoint.LinearSplineDirection = RotMat2 * APoint.LinearSplineDirection;
				APoint.HelixDirection = RotMat2 * APoint.HelixDirection;
				APoint.NominalUVW = RotMat2 * APoint.NominalUVW;
			}

			return APoint;
		}

		/// <summary>
		/// Berechnet den Fußpunkt AFootpoint.XYZ des Messpunktes TLinearSplinePointResult.
		/// Input: TLinearSplinePointResult.XYZ
		/// Output:
		/// TLinearSplinePointResult.T: Linearparameter des Referenzprofils
		/// TLinearSplinePointResult.Z
		/// TLinearSplinePointResult.State: Gelungen? (Folge der Iteration-Abbruchbedingung, nicht unbedingt korrekter Fußpunkt)
		/// </summary>
		public static TLinearSplinePointResult Footpoint(TLinearSplineNominals ANominals,
			TLinearSplinePointResult AFootpoint, TRotorFitResult AFitParams)
		{
			// Caller flags are kept, except CalculationProblems and Outside, and restored after
			// the loop, because each Surfacepoint call resets the status.
			StatusMask OldStatus = AFootpoint.Status;
			OldStatus &= ~(StatusMask.CalculationProblems | StatusMask.Outside);    //delete corresponding status bits

			// Start values: the radial distance from the reference radius serves as T, and the
			// measured z as Z.
			if (CommonMath.IsNaN(AFootpoint.T))
				AFootpoint.T = AFootpoint.XYZ.Radius - ANominals.ReferenceRadius;

			if (CommonMath.IsNaN(AFootpoint.Z))
				AFootpoint.Z = AFootpoint.XYZ.Z;

			// For an unknown tooth, the angle between the fitted measured point and the
			// probe-centre point of tooth 0 is divided by the pitch and rounded. Example: pitch
			// 0.314 and d = 0.95 give 3.02, so tooth 3.
			if (AFootpoint.ToothIndex < 0 || AFootpoint.ToothIndex >= ANominals.Zz)
			{
				TLinearSplinePointResult P = Surfacepoint(ANominals, AFootpoint.T, AFootpoint.Z, AFootpoint.FlankDirection, 0, AFitParams.Offset, AFitParams.DTooth, AFitParams.FitCenter, AFitParams.FitRotation);
				double Basis = (P.NominalXYZ + AFootpoint.TasterRadius * P.NominalUVW).PolarAngle;

				TVector3D n = AFitParams.FitRotation * AFootpoint.XYZ - AFitParams.FitCenter;

				double d = (double)ANominals.AngularDirection * (n.PolarAngle - Basis);
				d = CommonMath.NormalizeAngle(d);
				AFootpoint.ToothIndex = Convert.ToInt32(Math.Round(d / ANominals.Pitch)) % (int)ANominals.Zz;
			}

			TVector3D Distance;

			int numIter = 0;
			// OldF starts large, so the first pass is not treated as a sign change; Alpha scales
			// the step applied to T.
			double F, FN, OldF = 1000, Alpha = 1.0;
			do
			{
				AFootpoint = Surfacepoint(ANominals, AFootpoint, AFitParams);

				// The residual is split into three parts: the normal part is dropped, the
				// remaining z part FN is removed along the helix direction, and the rest projected
				// on the spline direction gives F.
				Distance = AFootpoint.XYZ - AFootpoint.NominalXYZ;
				Distance -= CommonMath.Dot(Distance, AFootpoint.NominalUVW) * AFootpoint.NominalUVW;
				FN = Distance[2];
				Distance -= FN * AFootpoint.HelixDirection;
				F = CommonMath.Dot(Distance, AFootpoint.LinearSplineDirection);

				// Step control: a sign flip that is not much smaller shrinks Alpha by about
				// 1/sqrt(2), down to 0.005. An error that does not fall grows it by about sqrt(2),
				// up to 2, and a large Alpha otherwise falls back.
				if (Alpha > 0.005 && Math.Sign(F) != Math.Sign(OldF) && Math.Abs(F) > 0.1 * Math.Abs(OldF))  //Vorzeichenwechsel: kleiner Teilschritt
				{
					Alpha *= 0.717;
				}
				else if (F > 0.5 * Alpha * OldF && OldF > 0 && Alpha < 2.0)  //Fehler nimmt nicht ab: größerer Teilschritt
					Alpha *= 1.414;
				else if (F < 0.5 * Alpha * OldF && OldF < 0 && Alpha < 2.0)
					Alpha *= 1.414;
				else if (Alpha > 1.414) //Schrittweite groß: Fehlerabnahme ist geometrisch
					Alpha *= 0.717;

				// T moves along the spline by the damped residual; Z takes the full height
				// residual.
				AFootpoint.T += F * Alpha;
				AFootpoint.Z += FN;

				OldF = F;

				// numIter advances by two per pass, so this check ends the loop on pass 51, and
				// the small-step exit below can apply from pass 26 on.
				if (++numIter > MaxIteration)
					break;

				if (++numIter > MaxIteration / 2 && CommonMath.Hypot(F * Alpha, FN) < 1.0E-7)  //Alpha wird zu klein
					break;
			} while (CommonMath.Hypot(F, FN) > 1.0E-7);

			//Status beibehalten
			AFootpoint.ResetStatus(OldStatus);

			// Only the iteration-limit exit lands here; the small-step exit keeps numIter at or
			// below MaxIteration and is treated as converged.
			if (numIter > MaxIteration)
			{
				AFootpoint.SetFlags(StatusMask.CalculationProblems);
				AFootpoint.F = double.NaN;
				AFootpoint.FN = double.NaN;
				AFootpoint.T = double.NaN;
				AFootpoint.Z = double.NaN;

				return AFootpoint;
			}

			//Berechne FootPoint mit fertigen Parametern
			AFootpoint = Surfacepoint(ANominals, AFootpoint, AFitParams);

			Distance = AFootpoint.XYZ - AFootpoint.NominalXYZ;

			// FN is the signed normal distance minus the probe radius, i.e. the gap between probe
			// surface and flank; F mirrors it.
			AFootpoint.FN = CommonMath.Dot(Distance, AFootpoint.NominalUVW) - AFootpoint.TasterRadius;
			AFootpoint.F = AFootpoint.FN;

			return AFootpoint;
		}

		/// <summary>
		/// Calculate the contact point of taster on ball
		/// </summary>
		/// <param name="ASphereDiameter"> The diameter of the ball</param>
		/// <param name="AOffsetRight">Correction offset of right flank</param>
		/// <param name="AOffsetLeft">Correction offset of left flank</param>
		/// <param name="AThicknessDeviation">Difference of tooth thickness</param>
		/// <param name="AZ00">Axis position. ATTENTION: not for external gears</param>
		/// <param name="ACenter">Returns the calculated contact point of the taster on ball surface</param>
		/// <param name="AMin_contact_radius">Returns the calculated minimal radius of the contact area of the two flanks </param>
		/// <param name="ASphereStatus">Returns the calculation state</param>
		internal static double SphereDistance(TLinearSplineNominals ANominals, double ASphereDiameter,
													 double AOffsetRight, double AOffsetLeft, double AThicknessDeviation,
													 double AZ00,
													 out double AMin_contact_radius,
													 out StatusMask ASphereStatus,
													 out TVector3D ACenter)
		{
			// The out values start as NaN with error flags. For a TrueInvolute model with negative
			// my, NaN is returned before anything else is computed.
			ACenter = TVector3D.NaN;
			AMin_contact_radius = double.NaN;
			ASphereStatus = StatusMask.CalculationProblems | StatusMask.VectorIsNaN; // initialize with errors

			//calculation seems to be not working for external gear
			double my = ANominals.InternalExternal.AsDouble();
			if (ANominals.Model == TSplineModel.TrueInvolute && my < 0)
				return double.NaN;

			// From here the status only drops CalculationProblems once a valid centre is found; a
			// non-positive diameter returns NaN.
			ASphereStatus = StatusMask.CalculationProblems;

			double Ball_radius = ASphereDiameter / 2.0;
			if (ASphereDiameter <= 0)
				return double.NaN;

			int countingoffset = 0;
			int countingoffset2 = 0;
			// For internal gearing, one flank is evaluated on tooth 1; the counting direction
			// decides whether that is the right or the left flank.
			if (ANominals.InternalExternal == TInternalExternal.Internal)
			{
				if (ANominals.TeethCountingDirection == RotationDirection.Clockwise)
					countingoffset = 1;
				else
					countingoffset2 = 1;
			}


			//taster results left/right
			TRotorFitResult fitparams_r = new TRotorFitResult(AOffsetRight, AThicknessDeviation);
			TRotorFitResult fitparams_l = new TRotorFitResult(AOffsetLeft, AThicknessDeviation);

			//1. first approximated results
			TLinearSplinePointResult point_r = Surfacepoint(ANominals, ALinearParam: 0, Az: AZ00, ADirection: TFlankDirection.Right, ATooth: countingoffset, AFitOffset: AOffsetRight, AToothDiff: AThicknessDeviation);
			TLinearSplinePointResult point_l = Surfacepoint(ANominals, ALinearParam: 0, Az: AZ00, ADirection: TFlankDirection.Left, ATooth: countingoffset2, AFitOffset: AOffsetLeft, AToothDiff: AThicknessDeviation);

			//2. calculate center of the two flanks
			TVector3D XYZ_r = point_r.NominalXYZ + Ball_radius * point_r.NominalUVW; //contact point with taster
			TVector3D XYZ_l = point_l.NominalXYZ + Ball_radius * point_l.NominalUVW; //contact point with taster
			ACenter = 0.5 * (XYZ_r + XYZ_l);

			// The centre is held at the requested axial position in every step.
			ACenter.Z = AZ00;

			//3. edit new footpoints
			TLinearSplinePointResult F_foot_r = new TLinearSplinePointResult(new TMeasuringPoint(ACenter, Ball_radius, StatusMask.None)) { FlankDirection = TFlankDirection.Right };
			F_foot_r = Footpoint(ANominals, F_foot_r, fitparams_r);

			TLinearSplinePointResult F_foot_l = new TLinearSplinePointResult(new TMeasuringPoint(ACenter, Ball_radius, StatusMask.None)) { FlankDirection = TFlankDirection.Left };
			F_foot_l = Footpoint(ANominals, F_foot_l, fitparams_l);

			TVector3D XYZ_2 = new TVector3D(ACenter);
			XYZ_2.Z = 0;

			double db, db_2;

			//iteration
			int loop = 0;
			do
			{
				//recalculate XYZ
				XYZ_2.X = ACenter.X; XYZ_2.Y = ACenter.Y; //reset

				// db is the length of the cross product of the spline direction with the
				// horizontal radial vector, divided by the radius. It is used to turn a normal gap
				// into a step along the spline.
				TVector3D vdb = CommonMath.Cross(XYZ_2, F_foot_r.LinearSplineDirection); db = vdb.Norm / XYZ_2.Norm;
				var vdb_2 = CommonMath.Cross(XYZ_2, F_foot_l.LinearSplineDirection); db_2 = vdb_2.Norm / XYZ_2.Norm;

				// If either db is near zero, that division is impossible, so the centre becomes
				// NaN and the loop stops.
				if (!CommonMath.IsEqual(db, 0, 1.0E-7) && !CommonMath.IsEqual(db_2, 0, 1.0E-7))
				{
					//recalculate tasterpoint
					point_r = Surfacepoint(ANominals, ALinearParam: F_foot_r.T - my * F_foot_r.FN / db, Az: F_foot_r.Z, ADirection: TFlankDirection.Right, ATooth: countingoffset, AFitOffset: AOffsetRight, AToothDiff: AThicknessDeviation);
					point_l = Surfacepoint(ANominals, ALinearParam: F_foot_l.T - my * F_foot_l.FN / db_2, Az: F_foot_l.Z, ADirection: TFlankDirection.Left, ATooth: countingoffset2, AFitOffset: AOffsetLeft, AToothDiff: AThicknessDeviation);
				}
				else
				{
					ACenter = TVector3D.NaN;
					break;
				}
				//recalculate XYZ
				XYZ_r = point_r.NominalXYZ + Ball_radius * point_r.NominalUVW; //contact point with taster
				XYZ_l = point_l.NominalXYZ + Ball_radius * point_l.NominalUVW; //contact point with taster
				ACenter = 0.5 * (XYZ_r + XYZ_l);


				ACenter.Z = AZ00;
				// Both footpoints are recomputed for the new centre; their FN values drive the
				// loop condition.
				F_foot_r.XYZ = ACenter;
				F_foot_r = Footpoint(ANominals, F_foot_r, fitparams_r);

				F_foot_l.XYZ = ACenter;
				F_foot_l = Footpoint(ANominals, F_foot_l, fitparams_l);

				// After 200 passes the centre is set to NaN and the status keeps
				// CalculationProblems.
				if (++loop > 200)
				{
					ACenter = TVector3D.NaN;
					break;
				}
			} while (!CommonMath.IsEqual(F_foot_l.FN, 0, 1.0E-8) || !CommonMath.IsEqual(F_foot_r.FN, 0, 1.0E-8)); //until root tangent

			//evaluate result
			if (!ACenter.IsNaN)
				ASphereStatus = StatusMask.None;

			//calculate minimal radius
			AMin_contact_radius = my * Math.Min(my * F_foot_l.NominalXYZ.Radius, my * F_foot_r.NominalXYZ.Radius);

			// Outside is flagged when the contact radius lies beyond the root radius in the
			// direction set by my.
			if (my * AMin_contact_radius < my * ANominals.RootRadius)
				ASphereStatus |= StatusMask.Outside;

			// The ball-centre radius is returned, NaN on failure.
			return ACenter.Radius;
		}


		/// <summary>
		/// Zylinderräder Sollprofil
		/// </summary>
		/// <param name="ANominals">Nominals</param>
		/// <param name="AResults">Measuringpoints</param>		
		public static TErrorInfo LinearSplineflaeche2021(TLinearSplineNominals ANominals, RotorEvaluationMask EvaluationMode,
			TLinearSplinePointResult[] AResults, TRotorFitResult AFitparams,
			TInterval ARadiusInterval, TInterval AHeightInterval)
		{
			// AResults must hold at least one point, and every point must be Left or Right; any
			// other direction aborts the fit.
			if (AResults.Count() == 0)
				return new TErrorInfo("No measurement points", "{09023447-DAFC-4593-B0C6-0878D48A5EB4}", WorkpieceResult.EvaluationError);

			int countflank_plus = 0, countflank_minus = 0;
			foreach (var item in AResults)
			{
				switch (item.FlankDirection)
				{
					case TFlankDirection.Left: countflank_minus++; break;
					case TFlankDirection.Right: countflank_plus++; break;
					default: return new TErrorInfo("Einpassung ohne Flankenrichtungsinformation nicht möglich", "{64208837-5E66-457B-B585-5CB76D5FAF41}", WorkpieceResult.EvaluationError); //should never happen
				}
			}

			{
				// Polar angles are normalised around the first point, so the mean does not jump at
				// the angle wrap. It seeds Offset only when there is no prior fit or the Offset is
				// NaN.
				double refangle = Math.Atan2(AResults[0].XYZ[1], AResults[0].XYZ[0]); ;
				var AngularInterval = AResults.Select(item => CommonMath.NormalizeAngle(item.XYZ.PolarAngle, refangle)).GetMinMaxInterval();

				if ((AFitparams.Status == RotorEvaluationMask.False) || double.IsNaN(AFitparams.Offset))
					AFitparams.Offset = AngularInterval.Mean;
			}
			AFitparams.Status = RotorEvaluationMask.False;
			// Unknowns are counted in the order later used for bdiff and esvar: lead 1, thickness
			// 1 (needs both flanks), centre 2 (needs more than 20 degrees of polar spread), tilt 2
			// (needs heights over half the face width).
			long VariableCount = 0;
			{
				if ((EvaluationMode & RotorEvaluationMask.FitLead) > 0) VariableCount++; //Argument argument LinearSpline-position
				EvaluationMode = EvaluationMode & ~RotorEvaluationMask.False; //do not use 2D evaluation in this function
				EvaluationMode = EvaluationMode & ~RotorEvaluationMask.VariationYRotation; //do not use 2D evaluation in this function
				if ((EvaluationMode & RotorEvaluationMask.Tooththickness) > 0)  //Thickness deviation
				{
					if (countflank_plus <= 0 || countflank_minus <= 0)
						return new TErrorInfo("Optimierung Zahndicke/Keywidth ohne Daten auf Rechts- und Linksflanken nicht möglich", "{07993BAF-F040-40DE-ADD3-23D16BE70EBC}", WorkpieceResult.EvaluationError);
					else
						VariableCount++;
				}
				if ((EvaluationMode & RotorEvaluationMask.Center) > 0) //Eccentricity
				{
					var PolarInterval = AResults.Select(item => CommonMath.NormalizeAngle(item.XYZ.PolarAngle, AResults[0].XYZ.PolarAngle)).GetMinMaxInterval();
					if (PolarInterval.Length <= 20.0 * Math.PI / 180.0)
						return new TErrorInfo("Optimierung Exzenter ohne polar verteilte Daten nicht möglich", "{94FFE05F-7C93-4F10-A8D5-D3EE16DDA778}", WorkpieceResult.EvaluationError);
					VariableCount += 2;
				}
				if ((EvaluationMode & RotorEvaluationMask.VariationYRotation) > 0) //Gearing tilting
				{
					var HeightInterval = AResults.Select(item => item.XYZ.Z).GetMinMaxInterval();
					if (HeightInterval.Length <= 0.5 * ANominals.FaceWidth)
						return new TErrorInfo("Optimierung Achsverkippung ohne höhenverteilte Daten nicht möglich", "{E868A404-2DA7-4E04-96C7-51486A8E0535}", WorkpieceResult.EvaluationError);
					VariableCount += 2;
				}
			}
			// DeltaPhi starts large so the loop runs at least once; kq scales the angle and
			// thickness updates.
			int OuterIteration = 0, numValidPoints = 0;
			double DeltaPhi = 10E0, sigma;
			double kq = 1;
			// status_alt counts, per point, how often its Outside or NaN state toggles across
			// passes; after more than 10 toggles the point is marked Manipulated and excluded from
			// later sums.
			int[] status_alt = new int[AResults.Count()];
			do
			{
				int index = 0;
				sigma = 0;
				numValidPoints = 0;
				double[] adiff = new double[VariableCount];
				double[,] alpha = new double[VariableCount, VariableCount];
				int numPoints = AResults.Count();
				int numRelevantFlanks = AResults.Count(item => item.FlankDirection == TFlankDirection.Right);
				int numOppositeFlanks = AResults.Count(item => item.FlankDirection == TFlankDirection.Left);

				// Setting Status before the footpoints makes Surfacepoint apply FitRotation when
				// VariationXRotation is part of the mode.
				AFitparams.Status = EvaluationMode;
				for (int i = 0; i < numPoints; i++)
				{
					StatusMask stat = AResults[i].Status;
					AResults[i].ClearFlags(StatusMask.VectorIsNaN | StatusMask.Outside |
						StatusMask.CalculationProblems | StatusMask.CalculationProblems | StatusMask.Manipulated);
					// Each pass re-projects every point with the current fit; Outside is then
					// judged on the nominal radius and height.
					AResults[i] = Footpoint(ANominals, AResults[i], AFitparams);
					AResults[i].F = AResults[i].FN;

					//In Grenzen?
					if (ARadiusInterval.IsNaN == false)
					{
						if (!AResults[i].NominalXYZ.Radius.IsInInterval(ARadiusInterval))
							AResults[i].SetFlags(StatusMask.Outside);
					}
					if (AHeightInterval.IsNaN == false)
					{
						if (!AResults[i].NominalXYZ[2].IsInInterval(AHeightInterval))
							AResults[i].SetFlags(StatusMask.Outside);
					}

					if ((stat & StatusMask.Outside) != (AResults[i].Status & StatusMask.Outside))
						status_alt[i]++;
					if ((stat & StatusMask.VectorIsNaN) != (AResults[i].Status & StatusMask.VectorIsNaN))
						status_alt[i]++;
					if (status_alt[i] > 10)
						AResults[i].SetFlags(StatusMask.Manipulated);
				}
				for (int i = 0; i < numPoints; i++)
				{

					if (!AResults[i].Status.TestOneFlag(StatusMask.Outside | StatusMask.VectorIsNaN | StatusMask.CalculationProblems | StatusMask.CalculationProblems | StatusMask.Manipulated))
					{
						// sigma sums squared normal gaps of valid points only; each valid point
						// adds bdiff*bdiff^T to alpha and bdiff*F to adiff.
						sigma += CommonMath.Sqr(AResults[i].FN);
						numValidPoints++;
						if (VariableCount > 0)
						{
							double[] bdiff = new double[VariableCount];
							index = 0;

							// This vector is the z-axis crossed with the nominal position, i.e.
							// the motion per unit rotation about the axis; its dot with the normal
							// is the gap sensitivity to the offset.
							TVector3D TXYZ_lead = new TVector3D(-AResults[i].NominalXYZ[1], AResults[i].NominalXYZ[0], 0);

							if ((EvaluationMode & RotorEvaluationMask.FitLead) > 0)  //Lead direction error: first derivative of profil in lead direction	
								bdiff[index++] = CommonMath.Dot(AResults[i].NominalUVW, TXYZ_lead);
							if ((EvaluationMode & RotorEvaluationMask.Tooththickness) > 0)  //Thickness deviation
								bdiff[index++] = -0.5 * ANominals.InternalExternal.AsDouble() * Math.Abs(CommonMath.Dot(AResults[i].NominalUVW, TXYZ_lead) / AResults[i].NominalXYZ.Radius);
							if ((EvaluationMode & RotorEvaluationMask.Center) > 0)  //Eccentricity of about 2d-plane
							{
								// Centre shifts act through the horizontal perpendicular of the
								// spline direction, signed by internal/external and flank side.
								bdiff[index++] = -ANominals.InternalExternal.AsDouble() * AResults[i].FlankDirection.AsDouble() * AResults[i].LinearSplineDirection[1];
								bdiff[index++] = +ANominals.InternalExternal.AsDouble() * AResults[i].FlankDirection.AsDouble() * AResults[i].LinearSplineDirection[0];
							}
							if ((EvaluationMode & RotorEvaluationMask.VariationYRotation) > 0)  //Gearing tilting
							{
								//using the cross product of nominal normal vector with torsional error vector
								bdiff[index++] = -AResults[i].NominalUVW[2] * (AResults[i].XYZ[1] - AFitparams.FitCenter[1]) + AResults[i].NominalUVW[1] * (AResults[i].XYZ[2] - AFitparams.FitCenter[2]);
								bdiff[index++] = +AResults[i].NominalUVW[2] * (AResults[i].XYZ[0] - AFitparams.FitCenter[0]) - AResults[i].NominalUVW[0] * (AResults[i].XYZ[2] - AFitparams.FitCenter[2]);
							}
							double CorrectionMultiplyer = 1;
							// Each flank group gets the same total weight. Example: 30 right and
							// 10 left points are weighted 1/30 and 1/10.
							if ((EvaluationMode & RotorEvaluationMask.Pitch) > 0)
							{
								switch (AResults[i].FlankDirection) //Wichtung der Flanken gleich groß
								{
									case TFlankDirection.Left: CorrectionMultiplyer = 1.0 / numOppositeFlanks; break;
									case TFlankDirection.Right: CorrectionMultiplyer = 1.0 / numRelevantFlanks; break;
								}
							}

							for (int j = 0; j < VariableCount; j++)
							{
								for (int k = 0; k < VariableCount; k++)
									alpha[j, k] += bdiff[j] * bdiff[k] * CorrectionMultiplyer;
								adiff[j] += bdiff[j] * (AResults[i].F) * CorrectionMultiplyer;
							}
						}
					}
				}

				AFitparams.ValidPoints = numValidPoints;
				// With fewer valid points than unknowns the system is underdetermined. Example for
				// sigma: sum 0.0004, 12 points and 2 unknowns give sqrt(0.00004), about 0.0063.
				if (numValidPoints < VariableCount)
					return new TErrorInfo("Number of valid measuring points not sufficient", "{8AA3E1FF-204E-4101-ACE8-80BE9858DBCD}", WorkpieceResult.EvaluationError);
				sigma = Math.Sqrt(sigma / ((numValidPoints > VariableCount) ? numValidPoints - VariableCount : numValidPoints));

				// With no unknowns, two passes run only to compute footpoints and sigma.
				if (VariableCount == 0)
				{
					if (OuterIteration != 0) break;
					OuterIteration++;
				}
				else
				{
					if (LUSolver.Solve(alpha, adiff, out double[] esvar) > 0) //Linear equation system has no solution
						return new TErrorInfo("No solution of optimisation", "{8AA3E1FF-204E-4101-ACE8-80BE9858DBCD}", WorkpieceResult.EvaluationError);
					if ((EvaluationMode & RotorEvaluationMask.FitLead) > 0)
					{
						// A lead correction larger than one tooth angle, 2*pi/Zz, is rejected.
						if (Math.Abs(esvar[0]) > CommonMath.TWO_PI / ANominals.Zz) return new TErrorInfo("lead direction mismatch", "{72C8D9F9-658C-40F6-88BD-D465A35F3BDD}", WorkpieceResult.EvaluationError);
					}

					// The convergence measure turns the corrections into lengths: the first by
					// half the reference radius, the tilt terms by the face width, the rest
					// unscaled.
					DeltaPhi = kq * Math.Abs(esvar[0]) * 0.5 * ANominals.ReferenceRadius;
					for (int i = 1; i < VariableCount; i++)
					{
						if ((EvaluationMode & RotorEvaluationMask.VariationYRotation) > 0 && i > VariableCount - 3)
							DeltaPhi += kq * Math.Abs(esvar[i]) * ANominals.FaceWidth;
						else
							DeltaPhi += kq * Math.Abs(esvar[i]);
					}
					index = 0;
					if ((EvaluationMode & RotorEvaluationMask.FitLead) > 0)
						AFitparams.Offset += kq * esvar[index++];  //1. Helix angle !!!LinearParam = AngularParam
					// On the first pass only the Offset is applied; thickness, centre and tilt
					// follow from the second pass on.
					if (OuterIteration > 0)
					{
						if ((EvaluationMode & RotorEvaluationMask.Tooththickness) > 0)
							AFitparams.DTooth += kq * esvar[index++];  //2. Thickness difference
						if ((EvaluationMode & RotorEvaluationMask.Center) > 0)
						{
							AFitparams.FitCenter[0] += esvar[index++];  //3. Excentricity absolut
							AFitparams.FitCenter[1] += esvar[index++];  //4. Excentricity absolut
						}
						if ((EvaluationMode & RotorEvaluationMask.VariationYRotation) > 0)
						{
							double x = esvar[index++];  //6. Gearing Tilting: Direction X
							double y = esvar[index++];  //7. Gearing Tilting: Direction Y
							// The tilt correction is composed onto the existing rotation as a
							// transposed small rotation.
							AFitparams.FitRotation = TMatrix3x3.Transpose(TMatrix3x3.RotationMatrix(x, y)) * AFitparams.FitRotation; //2.Torsion-axis Direction: global Koordinaten
						}
					}
					// The post-increment allows 151 solved passes before giving up.
					if (OuterIteration++ > 150)
						return new TErrorInfo("solution does not converge", "{A8FBAAE9-19ED-4790-9AD0-6EC2C3974C08}", WorkpieceResult.EvaluationError);
				}
			} while (DeltaPhi > 1.0E-07);
			if (AFitparams.Status == RotorEvaluationMask.False) AFitparams.Status = EvaluationMode & ~RotorEvaluationMask.VariationXRotation; //if no status has been calculated -> set Absolute
			// sigma from the last pass is kept; a null return signals success.
			AFitparams.Sigma = sigma;
			return null;
		}

		/// <summary>
		/// Stirnteilungsberechnung
		/// </summary>
		public static TRotorPitchResult[] StirnTeilungsBerechnung(TLinearSplineNominals ANominals, TLinearSplinePointResult[] AResults,
			TLinearSplinePointResult[] AOppositeResults, TInterval ARadiusInterval, TInterval AHeightInterval,
			TFlankDirection ANominalDirection, ref TRotorFitResult ABaseFit, out double AZ00)
		{
			AZ00 = double.NaN;
			TRotorPitchResult[] fTeilung = Array.Empty<TRotorPitchResult>();
			// Without points on the nominal flank, AZ00 stays NaN and an empty array is returned.
			if (AResults.Count(item => item.FlankDirection == ANominalDirection) == 0)
				return fTeilung;
			// A non-False Status together with a real Offset makes the fit start from the base
			// offset instead of the mean polar angle.
			TRotorFitResult fitparams = new TRotorFitResult(ABaseFit.Offset, 0.0) { Status = RotorEvaluationMask.FitLead };

			//for evaluation of profile, half lead and lead, it is assumed, that
			//  the flanks in the measurement plane are the used flanks
			// For all other pitch measures it should not matter, which flank is used.
			RotorEvaluationMask EvaluationMode = RotorEvaluationMask.FitLead;
			// Thickness is fitted only if the opposite set has points on the opposite flank.
			if (AOppositeResults.Count(item => item.FlankDirection.AsInteger() == -ANominalDirection.AsInteger()) > 0)
				EvaluationMode |= RotorEvaluationMask.Tooththickness;

			//2.In originaler Drehlage
			//2.1. Abrollung
			IEnumerable<TLinearSplinePointResult> UnionResults = AResults.Union(AOppositeResults);
			// Union drops duplicate entries. The first global fit limits by radius only; its
			// fitted values are read back from fitparams.
			TErrorInfo err = LinearSplineflaeche2021(ANominals, EvaluationMode, UnionResults.ToArray(), fitparams, ARadiusInterval, TInterval.NaN);
			if (err != null)   //should work!
			{
				// A NaN Offset makes the retry start from the mean polar angle of the nominal-side
				// points. Its difference from the base is then reduced by the pitch before the
				// full fit is repeated.
				fitparams.Offset = double.NaN;		//restart with inital estimation of angle
				err = LinearSplineflaeche2021(ANominals, RotorEvaluationMask.FitLead, AResults, fitparams, ARadiusInterval, TInterval.NaN);
				if (err != null)
					return fTeilung;
				//Correct to global shift
				fitparams.Offset = ABaseFit.Offset + (fitparams.Offset - ABaseFit.Offset).Normalize2FirstValue(ANominals.Pitch);
				err = LinearSplineflaeche2021(ANominals, EvaluationMode, UnionResults.ToArray(), fitparams, ARadiusInterval, TInterval.NaN);
				if (err != null)
					return fTeilung;
			}
			//2.2. Check Höhenlage
			ABaseFit = new TRotorFitResult(fitparams);
			IEnumerable<TLinearSplinePointResult> TotalResult = AResults.Where(item => item.FlankDirection == ANominalDirection && (AHeightInterval.IsNaN || item.NominalXYZ[2].IsInInterval(AHeightInterval)));
			if (TotalResult.Count() == 0)
				return fTeilung;
			// AZ00 is the mean nominal height of the nominal-flank points inside the height
			// interval.
			AZ00 = (double)(from item in TotalResult select item.NominalXYZ[2]).ToArray().Average();
			int nPitch = (int)Math.Ceiling(ANominals.Zz);
			fTeilung = new TRotorPitchResult[nPitch];
			double BaseTooth = double.NaN;

			//Use inner/outer gearing counting mode
			int countingoffset = 0;
			// The left-flank shift applies when exactly one of "counting teeth" and "external
			// gearing" holds.
			if (ANominals.TeethCountingGaps == TCountingType.Teeth ^ ANominals.InternalExternal == TInternalExternal.External)
			{
				countingoffset = (ANominalDirection == TFlankDirection.Left) ? ANominals.AngularDirection : 0;
			}

			for (int i = 0; i < nPitch; i++)
			{
				// Adding nPitch keeps negative sums non-negative; e.g. nPitch 20, index 19, offset
				// 1 give group 0.
				TLinearSplinePointResult[] Teilungsresultat = TotalResult.Where(item => ((item.ToothIndex + countingoffset + nPitch) % nPitch) == i).ToArray();

				// Each tooth fit reuses fitparams, so it starts from the previous tooth's result.
				if (Teilungsresultat.Count() > 0)
					err = LinearSplineflaeche2021(ANominals, RotorEvaluationMask.Offset | RotorEvaluationMask.FitLead,
						Teilungsresultat, fitparams, ARadiusInterval, AHeightInterval);
				// Teeth with no points or a failed fit get NaN offset and height.
				if (Teilungsresultat.Count() == 0 || err != null)
				{
					fTeilung[i].Offset = double.NaN;
					fTeilung[i].Height = double.NaN;
				}
				else
				{
					fTeilung[i].Offset = fitparams.Offset;
					fTeilung[i].Height = Teilungsresultat.First().NominalXYZ[2];

					fTeilung[i].FirstPoint = Teilungsresultat.First();
					fTeilung[i].Pointscount = Teilungsresultat.Count();

					fTeilung[i].Thread = i;
					fTeilung[i].SplineParameter = Teilungsresultat.First().T;
					fTeilung[i].ThicknessDeviation = fitparams.DTooth;

					fTeilung[i].PolarAngle = Teilungsresultat.First().NominalXYZ.PolarAngle;
					// The deviation is taken from the global offset reduced by the pitch, then the
					// first valid tooth's value is subtracted, so that tooth reads zero.
					fTeilung[i].TotalPitchDeviation = (fitparams.Offset - ABaseFit.Offset).Normalize2FirstValue(ANominals.Pitch);

					if (CommonMath.IsNaN(BaseTooth))
						BaseTooth = fTeilung[i].TotalPitchDeviation;
					fTeilung[i].TotalPitchDeviation -= BaseTooth;
				}
			}
			return fTeilung;
		}
		#endregion

		/// <summary>
		/// Shared iteration limit for Footpoint's loop; as a mutable static it affects every
		/// caller.
		/// </summary>
		static private int MaxIteration = 100;

	}

}
