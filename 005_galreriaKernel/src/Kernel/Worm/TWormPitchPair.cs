/*
 * Evaluates a worm's right and left pitch objects as a pair: it stores their mean z00, computes
 * one ball (sphere) position per tooth gap and computes base tangent lengths between chosen
 * flanks. ZI worms are handled through gear-style fit results and KernelMath2; every other model
 * goes through rotor pitch offsets and RotorMath. Ball positions come either from the fitted
 * flanks (DoCalculateBallPosition, which fills in z00 and then calls DoCalculateBallPositionZ) or
 * straight from probe points (DoCalculateBallPositionByProbe). In all cases the left-flank index
 * and the result slot depend on whether gaps or teeth are counted, the counting direction and
 * whether the gear is internal or external.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Worm
{
    public class TWormPitchPair : TCommonPitchPair<TWormPitch, TWormNominals, TWormPointResult>, ITransversePitchPair_BallPosition,
        ICommonPitchPair, IRootObject, IPitchPair_SingleBaseTangentLength
    {
        public TWormPitchPair(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager,
            TWormNominals AWormNominals, int AGeneratedbyTaskID, TWormPitch APitchObjectRight,
            TWormPitch APitchObjectLeft)
            : base(AWorkpiece, AObjectManager, AWormNominals, AGeneratedbyTaskID, APitchObjectRight, APitchObjectLeft, "pitch_pair")
        {
        }


        /// <summary>
        /// Runs the base evaluation first and stops on any non-OK result before the pair's own z00
        /// is written.
        /// </summary>
        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            WorkpieceResult result;
            if ((result = base.DoBasicEvaluation(AEvaluationStage)).IsNotOK())
                return result;

            // A missing side enters as NaN and is passed to MeanIgnoreNaN together with the other
            // side's Z00.
            var z00 = new[] { Pitch.Left?.Z00 ?? double.NaN, Pitch.Right?.Z00 ?? double.NaN }.MeanIgnoreNaN();
            ResultsNode.SetValue("z00", z00);

            return 0;
        }



        /// <summary>
        /// Fills one slot per tooth. A tooth whose fits or offsets are NaN keeps its NaN slot and
        /// does not count as an error, but any geometric failure ends the whole call.
        /// </summary>
        private TErrorInfo DoCalculateBallPositionZ(out IList<TVector3D> APositions, double ABallDiameter, double AZ00)
        {
            var Zz = CommonMath.RoundUp(Nominals.Zz);
            // The NaN entries are created before the null check, so the caller gets a sized list
            // even on the error path.
            APositions = new List<TVector3D>(FluentInterface.GenerateElements(Zz, i => TVector3D.NaN));

            if (Pitch.Left == null || Pitch.Right == null)
            {
                return new TErrorInfo("incomplete pitch_pair", "{A6D4EB7D-A86B-4557-BD0B-1CAF3F269505}", WorkpieceResult.EvaluationError);
            }

            // Holds the axial Z of the first rotor-model position computed; every later tooth is
            // rotated relative to it.
            var prevPhiBall = double.NaN;

            for (var i = 0; i < Zz; i++)
            {
                // j is the left flank paired with right flank i; it equals i unless gaps are
                // counted.
                var j = i;
                // When gaps are counted, the left index shifts by the internal/external integer
                // and wraps modulo Zz. For example, with Zz = 5, i = 0 and AsInteger 1: clockwise
                // gives (0+1+5)%5 = 1 and counterclockwise gives (0-1+5)%5 = 4. Adding Zz keeps
                // the value non-negative before the modulo.
                if (Nominals.TeethCountingGaps != TCountingType.Teeth)
                {
                    if (Nominals.TeethCountingDirection == RotationDirection.Clockwise)
                        j = (i + Nominals.InternalExternal.AsInteger() + Zz) % Zz;
                    else
                        j = (i - Nominals.InternalExternal.AsInteger() + Zz) % Zz;
                }

                TVector3D vectorPosition;

                // ZI worms use the fitted gear parameters of both flanks; other models use the
                // rotor pitch offsets.
                if (Nominals.Model == TWormModel.ZI)
                {
                    var gpancKey = Pitch.Right.PitchFitResults?[i];
                    var gpancMultiple = Pitch.Left.PitchFitResults?[j];

                    // Teeth without usable fits on either flank are skipped, and their slot stays
                    // NaN.
                    if (gpancKey == null || gpancMultiple == null || gpancKey.IsNaN() || gpancMultiple.IsNaN())
                    {
                        continue;
                    }

                    // The ball radius, half the diameter, is passed on. An error here aborts the
                    // loop, and slots already filled stay in APositions.
                    var errorInfo = KernelMath2.Kugelposition(
                        gpancKey,
                        gpancMultiple,
                        AZ00,
                        Nominals.InternalExternal,
                        Nominals.NominalOrientation,
                        Nominals.GearBaseNominals.Alpha0t,
                        ABallDiameter / 2,
                        out vectorPosition);

                    if (errorInfo != null)
                    {
                        return errorInfo;
                    }

                    // The contact radius of the sphere must fall inside the flank's tip-root
                    // range, otherwise the whole calculation fails.
                    if (!Nominals.TestSphereContactOnFlank(vectorPosition.Radius, ABallDiameter / 2))
                    {
                        return new TErrorInfo("Sphere contact outside tip-root range", "{2106A3CC-2D11-49D4-A8EF-449346C9262E}",
                            WorkpieceResult.GeneralError);
                    }
                }
                else
                {
                    var pitchRight = Pitch.Right.RotorPitchResults[i];
                    var pitchLeft = Pitch.Left.RotorPitchResults[j];

                    // A NaN offset on either flank skips this tooth, the same way as the ZI
                    // branch.
                    if (CommonMath.IsNaN(pitchRight.Offset) || CommonMath.IsNaN(pitchLeft.Offset))
                    {
                        continue;
                    }

                    Double profilOffset;
                    StatusMask statusMask;

                    // SphereDistance signals a sphere that cannot sit in the gap by returning NaN.
                    // It also yields the profile offset of the contact and the sphere centre.
                    if (CommonMath.IsNaN(RotorMath.SphereDistance(Nominals, Nominals.Flanks[TFlankDirection.Left],
                            Nominals.Flanks[TFlankDirection.Right], ABallDiameter/2d, pitchRight.Offset, pitchLeft.Offset, AZ00,
                            out profilOffset, out statusMask, out vectorPosition)))
                    {
                        return new TErrorInfo("Sphere does not fit into gap",
                            "{2D42639B-AB45-426A-829A-5BD2879FC8CE}",
                            WorkpieceResult.GeneralError);
                    }


                    // The contact point's profile offset must lie within the flank's usable range.
                    if (!Nominals.IsInFlankRange(profilOffset))
                    {
                        return new TErrorInfo("Sphere contact outside tip-root range", "{701AA96B-03E0-4314-8951-79B41DE49B1A}",
                            WorkpieceResult.GeneralError);
                    }

                    if (CommonMath.IsNaN(prevPhiBall))
                    {
                        //When the Rotor has even Teethcount and the Sphere diameter has been changed the Rotor will rotate around.
                        //Even Sphere positions that are near to each other will show the phi difference of PI2/Zz in Workcoord system.
                        //Force the first position as only reference for counting teeth correctly. This keeps all position plausible with respect to the curves.
                        prevPhiBall = vectorPosition.Z;
                    }

                    //Position um Zahnanzahl schwenken die jenige verlinkung dazu verwenden, die den wenigsten Rundungsfehler liefert (alle anderen Möglichkeiten zu rechnen
                    //wie Vectorrekation Aufsummieren + pi2-phi verwenden sind identisch zu diesem Ergebniss, jedoch nicht auf 4-5 Stellen nach dem Kommma fehlerhaft!)
                    vectorPosition = TMatrix3x3.RotationMatrix(0, 0, -i * Nominals.AngularDirection * Nominals.Pitch + 2d * Math.PI * (vectorPosition.Z - prevPhiBall) / Nominals.Lead * Nominals.HelixDirection.AsDouble()) *
                        vectorPosition;
                    // The rotation above turns tooth i back by i pitches and converts the axial
                    // distance from the reference Z into an angle through the lead. For example,
                    // with Lead 10 and Z 2.5 above the reference, 2π·2.5/10 = π/2, signed by
                    // HelixDirection. Z is then zeroed so all positions lie in one transverse
                    // plane.
                    vectorPosition.Z = 0d;
                }

                
                // In the remaining case (gaps counted with the counting direction and
                // external/internal disagreeing), the result is stored under the shifted index j
                // instead of i.
                if (Nominals.TeethCountingGaps == TCountingType.Teeth || ((Nominals.TeethCountingDirection == RotationDirection.Clockwise) == (Nominals.InternalExternal == TInternalExternal.External)))
                {
                    // In Abstandsrichtung die Position nicht umkehren, andersrum haben wir im pitch_pair (TCommonPitchPair.DoPitchEvaluation)
                    // die Punkte (und die Ergebnisreihenfolge) schon für j den counting_type angepasst!
                    j = i;
                }
                // Because j is reduced modulo Zz, the slot index always lies in 0..Zz-1.
                APositions[j] = vectorPosition;
            }

            return null;
        }

        /// <summary>
        /// A NaN AZ00 is replaced by the plain average of the left and right Z00 and written back
        /// through ref, so the caller sees the value used. For example, 1.0 and 3.0 give 2.0, and a
        /// NaN on either side gives NaN.
        /// </summary>
        public TErrorInfo DoCalculateBallPosition(out IList<TVector3D> APositions, double ABallDiameter, ref double AZ00)
        {
            APositions = null;

            if (Pitch.Left == null || Pitch.Right == null)
            {
                return new TErrorInfo("incomplete pitch_pair", "{DA9A8096-E9B3-47D7-BFF7-65DB769FE03C}", WorkpieceResult.EvaluationError);
            }

            if (double.IsNaN(AZ00))
            {
                AZ00 = (Pitch.Left.Z00 + Pitch.Right.Z00) / 2;
            }

            return DoCalculateBallPositionZ(out APositions, ABallDiameter, AZ00);
        }

        /// <summary>
        /// Derives ball positions from probe points instead of fitted flanks. This is valid only
        /// when the same probe point was recorded for both flanks with one tip radius, which means
        /// the probe sat in the gap touching both flanks.
        /// </summary>
        public TErrorInfo DoCalculateBallPositionByProbe(out IList<TVector3D> APositions, out double ABallDiameter, out double AZ00, out double ADeltaZ)
        {
            var Zz = CommonMath.RoundUp(Nominals.Zz);
            // Cleared as soon as any point pair differs in position or in tip radius.
            var allBallDiameter = true;

            // Erstelle ein Ergebnis-Array für die BallPositions mit der Anzahl der Zähne und füllt sie mit initialen Werten (NaN) auf.
            APositions = new List<TVector3D>(FluentInterface.GenerateElements(Zz, i => TVector3D.NaN));

            // All scalar outputs stay NaN on the error returns below.
            ABallDiameter = double.NaN;
            ADeltaZ = double.NaN;
            AZ00 = double.NaN;

            // überprüft, ob sowohl Pitch.Left als auch Pitch.Right im Datenmodell verfügbar sind
            if (Pitch.Left == null || Pitch.Right == null)
            {
                return new TErrorInfo("incomplete pitch_pair", "{D2CEEB74-4F47-4A4D-9278-1A36F94F0818}", WorkpieceResult.EvaluationError);
            }

            //Prüft, ob die Zahnflanken-Punkte und Asteil Diameter gleich genug für alle verwendeten Zähnen ist
            for (var i = 0; i < Pitch.Right.Points.Count() - 1; i++)
            {
                // Right and left points with the same index must coincide within 1E-7, meaning one
                // probe contact served both flanks.
                if ((Pitch.Right.Points[i].OriginalXYZ - Pitch.Left.Points[i].OriginalXYZ).Norm > 1E-7)
                {
                    allBallDiameter = false;
                }
                if (double.IsNaN(ABallDiameter))
                {
                    // The first right point's TasterRadius becomes the reference that all later
                    // points are compared with by exact equality.
                    ABallDiameter = Pitch.Right.Points[i].TasterRadius;
                }
                if (ABallDiameter != Pitch.Left.Points[i].TasterRadius || ABallDiameter != Pitch.Right.Points[i].TasterRadius)
                {
                    allBallDiameter = false;
                }
                // The first mismatch ends the scan, since one is enough to reject the option.
                if (!allBallDiameter)
                {
                    break;
                }
            }

            if (!allBallDiameter)
            {
                // Mixed positions or radii make this evaluation option unusable for the pair.
                return new TErrorInfo("invalid evaluation_option", "{72D8D546-E980-4F5A-8C1B-F5F79EFD4A39}", WorkpieceResult.EvaluationError);
            }

            var activePitch = Pitch.Right;
            // The left pitch is read only in the gaps-counting case where clockwise counting and
            // external disagree, the same case in which DoCalculateBallPositionZ stores under the
            // shifted index.
            if (Nominals.TeethCountingGaps == TCountingType.Gaps && (Nominals.TeethCountingDirection == RotationDirection.Clockwise) != (Nominals.InternalExternal == TInternalExternal.External))
            {
                activePitch = Pitch.Left;
            }

            var minZ = double.NaN;
            var maxZ = double.NaN;
            AZ00 = 0;
            // Counts the teeth that contributed, so AZ00 becomes their mean axial position.
            var sumZ0 = 0;

            for (var i = 0; i < Zz; i++)
            {
                // If RotorPitchResults is null, no tooth contributes and every slot stays NaN.
                if (activePitch.RotorPitchResults != null)
                {
                    TVector3D vA;

                    // ZI worms take the first original point of tooth i; other models take the
                    // first point of the rotor pitch result.
                    if (Nominals.Model == TWormModel.ZI)
                    {
                        vA = activePitch.ToothedPoints[i][0].OriginalXYZ;
                    }
                    else
                    {
                        vA = activePitch.RotorPitchResults[i].FirstPoint.XYZ;
                    }
                    var vPosition = new TVector3D(vA[0], vA[1], 0);
                    // Drops the axial component and turns the point about Z by z·2π/Lead, signed
                    // by the helix direction. This maps every probe position onto the z = 0 plane,
                    // matching the fitted path. For example, Lead 20 and z 5 give a rotation of
                    // π/2.
                    vPosition = TMatrix3x3.RotMatZ(vA[2] * Nominals.HelixDirection.AsDouble() * 2d * Math.PI / Nominals.Lead) * vPosition;
                    APositions[i] = vPosition;

                    // The min and max track the axial spread of the probe points, which is
                    // reported as ADeltaZ.
                    minZ = double.IsNaN(minZ) ? vA[2] : Math.Min(minZ, vA[2]);
                    maxZ = double.IsNaN(maxZ) ? vA[2] : Math.Max(maxZ, vA[2]);
                    AZ00 += vA[2];
                    sumZ0++;
                }
            }

            AZ00 /= sumZ0;
            // TasterRadius is a radius, so doubling it gives the ball diameter returned to the
            // caller.
            ABallDiameter *= 2;
            ADeltaZ = maxZ - minZ;
            return null;
        }


        /// <summary>
        /// Micrometer-based base tangent length is not provided for worms; the output stays NaN and
        /// an evaluation error is returned.
        /// </summary>
        public TErrorInfo CalculateSingleBaseTangentLengthByMicrometer(int i, int j, IObjectListNX ASourceObjects, out double ASingleBaseTangentLength)
        {
            ASingleBaseTangentLength = double.NaN;
            return new TErrorInfo("CalculateSingleBaseTangentLengthByMicrometer not implemented", "{B812BF17-A4C9-42AF-A8A0-299798B06A1D}",
                WorkpieceResult.EvaluationError);
        }

        /// <summary>
        /// Returns null with the length set on success, and also returns null with a NaN length
        /// when either selected flank has no usable fit or offset.
        /// </summary>
        public TErrorInfo CalculateSingleBaseTangentLength(int i, int j, int ATeeth, double AAngleOffset, double AZ00, bool AAllowVirtualContactPoints, out double ASingleBaseTangentLength)
        {
            ASingleBaseTangentLength = double.NaN;

            if (Pitch.Right.PitchFitResults == null
                || Pitch.Left.PitchFitResults == null)
            {
                return new TErrorInfo("no pitch results found, no calculation of base tangent length possible",
                    "{4E57381C-DB21-4DFB-A80A-004B6ABA5C33}",
                    WorkpieceResult.GeneralError);
            }

            // i selects a right flank fit and j a left flank fit, each range-checked against its
            // own array.
            if (i < 0 || i >= Pitch.Right.PitchFitResults.Count() || j < 0 || j >= Pitch.Left.PitchFitResults.Count())
            {
                return new TErrorInfo("index out of range for base tangent length", "{D3ADA436-058E-41AE-BDAF-C7078D47748D}",
                                    WorkpieceResult.GeneralError);
            }
            if (Nominals.Model == TWormModel.ZI)
            {
                TGearPitchFitResult pafR = new TGearPitchFitResult(Pitch.Right.PitchFitResults[i]);
                TGearPitchFitResult pafL = new TGearPitchFitResult(Pitch.Left.PitchFitResults[j]);

                // Without a given AZ00, the evaluation plane is the mean of both flanks' pitch
                // plane parameters.
                if (CommonMath.IsNaN(AZ00))
                {
                    AZ00 = 0.5 * (Pitch.Right.GetPitchPlaneParameter() +
                                  Pitch.Left.GetPitchPlaneParameter());
                }

                // Unusable fits are not treated as an error: the call returns null and the length
                // stays NaN.
                if (pafR == null || pafR.IsNaN() || pafL == null || pafL.IsNaN())
                {
                    return null;
                }

                //Wenn der Winkel zulässig gedreht wird, muss zum phi der Links-/Innenflanke der winkel nominell zugeschlagen werden
                //ohne Drehung muss die rechts ein wenig zurückdrehen und dann erst bewerten
                if (!CommonMath.IsNaN(AAngleOffset) && AAngleOffset < 0)
                    pafL.PhiBase -= Nominals.NominalOrientation.AsInteger() * AAngleOffset; // beim Wälzwinkel
                //maximal den Links-/Innenwinkel (rechts) verkleinern  
                if (pafL.PhiBase - pafR.PhiBase > 2 * Math.PI) pafL.PhiBase -= 2 * Math.PI;
                // After these two steps the left angle normally lies from 0 to 2π ahead of the
                // right one. For example, R = 6.0 and L = 0.5 give −5.5, so L becomes 6.783 and
                // the difference 0.783. A negative AAngleOffset is applied before this wrap and a
                // positive one after it.
                if (pafL.PhiBase - pafR.PhiBase < 0) pafL.PhiBase += 2 * Math.PI;
                if (!CommonMath.IsNaN(AAngleOffset) && AAngleOffset > 0)
                    pafL.PhiBase += Nominals.NominalOrientation.AsInteger() * AAngleOffset; // beim Wälzwinkel   

                // Zahnweite computes the length from the two adjusted fits in the AZ00 plane, and
                // any error it reports is passed on.
                TErrorInfo errorInfo = KernelMath2.Zahnweite(pafR, pafL, AZ00, out ASingleBaseTangentLength);
                if (errorInfo.IsNotOK())
                {
                    return errorInfo;
                }

                // With virtual contacts disallowed, each flank's tangent endpoint radius,
                // hypot(RadiusBase, ½·length·cos BetaBase), must lie between root and tip radius
                // in either order. For example, RadiusBase 30, length 20 and BetaBase 0 give
                // hypot(30, 10) ≈ 31.62.
                if (!AAllowVirtualContactPoints)
                {
                    foreach (var paf in new TGearPitchFitResult[] { pafL, pafR })
                    {
                        var vCompareScale = 0.5 * ASingleBaseTangentLength * Math.Cos(paf.BetaBase);
                        var diameter = CommonMath.Hypot(paf.RadiusBase, vCompareScale);
                        // Tangentenendpunkte müssen im Intervall
                        //[RootRadius, TipRadius] liegen
                        if (diameter > Math.Max(Nominals.RootRadius, Nominals.TipRadius) ||
                            diameter < Math.Min(Nominals.RootRadius, Nominals.TipRadius))
                        {
                            // ATeeth is used here only to build the message.
                            return new TErrorInfo("base tangent contact point over " + ATeeth + " teeth outside diameter range",
                                "{99518A1E-9782-43E6-B0D1-5BC314E5D53E}", WorkpieceResult.GeneralError);
                        }
                    }
                }

                return null;
            }
            else
            {
                var PitchRight = Pitch.Right.RotorPitchResults[i].Offset;
                var PitchLeft = Pitch.Left.RotorPitchResults[j].Offset;

                // A NaN offset on either flank gives a null result with a NaN length, matching the
                // ZI branch.
                if (CommonMath.IsNaN(PitchRight) || CommonMath.IsNaN(PitchLeft))
                {
                    return null;
                }

                // The rotor calculation receives both flank nominal sets together with the right
                // and left offsets.
                return RotorMath.BaseTangentLength(Nominals, Nominals.Flanks[TFlankDirection.Left], Nominals.Flanks[TFlankDirection.Right], ATeeth, PitchRight, PitchLeft, out ASingleBaseTangentLength);
            }
        }
    }
}
