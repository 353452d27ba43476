/*
 * Pairs a right and a left linear-spline pitch measurement and derives a combined reference height
 * and per-gap measuring-ball positions from them. Evaluation runs the base pitch-pair step first
 * and then averages the two pitches' Z00. Ball positions come from one of two paths. One uses
 * nominal geometry: each right result is matched with a left result across the same gap and passed
 * to the spline sphere-distance routine. The other reads the probe points directly, and it applies
 * only when both flanks were measured at identical points with one probe radius. Each path fills a
 * list sized to the rounded-up tooth count, with NaN where no position was found.
 */
using System;
using System.Linq;
using MSXML2;
using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline
{
    public class TLinearSplinePitchPair : TCommonPitchPair<TLinearSplinePitch, TLinearSplineNominals, TLinearSplinePointResult>,
        ITransversePitchPair_BallPosition
    {
        /// <summary>
        /// Mean of the two pitches' Z00. It stays NaN until a successful DoBasicEvaluation.
        /// </summary>
        public double Z00 { get; private set; } = Double.NaN;

        public TLinearSplinePitchPair(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TLinearSplineNominals ANominals, int AGeneratedbyTaskID, TLinearSplinePitch APitchObjectRight, TLinearSplinePitch APitchObjectLeft)
            : base(AWorkpiece, AObjectManager, ANominals, AGeneratedbyTaskID, APitchObjectRight, APitchObjectLeft)
        {
        }

        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            // The base evaluation must succeed first. A non-OK result is passed back unchanged,
            // and Z00 keeps its previous value.
            var result = base.DoBasicEvaluation(AEvaluationStage);
            if (result.IsNotOK()) return result;

            // A missing pitch contributes NaN instead of throwing, and MeanIgnoreNaN combines the
            // two values.
            Z00 = CommonMath.MeanIgnoreNaN(new[] { Pitch.Left?.Z00 ?? Double.NaN, Pitch.Right?.Z00 ?? Double.NaN });
            ResultsNode.SetValue("z00", Z00);
            return WorkpieceResult.NoError;
        }

        public TErrorInfo DoCalculateBallPosition(out IList<TVector3D> APositions, double ABallDiameter,
            ref double AZ00)
        {
            APositions = default(IList<TVector3D>);
            // Without both pitches nothing is computed. APositions stays null, and the error
            // carries NoError as its result category.
            if ((Pitch.Left == null) || (Pitch.Right == null))
            {
                return new TErrorInfo("incomplete pitch_pair", "{090E31D3-AB0B-442F-BF3E-CE97E7821A19}",
                    WorkpieceResult.NoError);
            }

            // A NaN AZ00 is replaced by the plain average of both pitch Z00 values and handed back
            // through ref. Unlike the evaluation mean, a NaN on either side makes this NaN.
            if (Double.IsNaN(AZ00))
                AZ00 = (Pitch.Left.Z00 + Pitch.Right.Z00) / 2;
            return DoCalculateBallPositionZ(out APositions, ABallDiameter, AZ00);
        }

        /// <summary>
        /// All outputs start as NaN, and the positions as a list of NaN vectors, so every early
        /// return leaves them defined.
        /// </summary>
        public TErrorInfo DoCalculateBallPositionByProbe(out IList<TVector3D> APositions, out double ABallDiameter,
            out double AZ00, out double ADeltaZ)
        {
            var NumTeeth = CommonMath.RoundUp(Nominals.Zz);
            var NeedsPointPair = true;
            APositions = new List<TVector3D>(FluentInterface.GenerateElements<TVector3D>(NumTeeth, i => TVector3D.NaN));
            ABallDiameter = Double.NaN;
            ADeltaZ = Double.NaN;
            AZ00 = Double.NaN;
            if ((Pitch.Left == null) || (Pitch.Right == null))
            {
                return new TErrorInfo("incomplete pitch_pair", "{B4C67CA6-9216-4E8C-892C-BF55C13CDA59}",
                    WorkpieceResult.NoError);
            }

            // Point by point, this checks that both pitches hold the same coordinates within 1e-7
            // and the same probe radius. The first mismatch ends the scan.
            for (int I = 0; I < Pitch.Right.Points.Count() - 1; I++)
            {
                if ((Pitch.Right.Points[I].XYZ - Pitch.Left.Points[I].XYZ).Norm > 0.0000001)
                {
                    NeedsPointPair = false;
                }

                // ugly!!! take the first value
                if (double.IsNaN(ABallDiameter))
                {
                    ABallDiameter = 2.0 * Pitch.Right.Points[I].TasterRadius;
                }

                if ((ABallDiameter != 2.0 * Pitch.Left.Points[I].TasterRadius) ||
                    (ABallDiameter != 2.0 * Pitch.Right.Points[I].TasterRadius))
                {
                    NeedsPointPair = false;
                }

                if (!NeedsPointPair)
                    break;
            }

            // A mismatch means the gap was not probed by a single ball touching both flanks, so
            // this option is rejected.
            if (!NeedsPointPair)
                return new TErrorInfo("invalid evaluation_option", "{B360E67D-B30B-45C7-B4D8-DEA97E34895D}",
                    WorkpieceResult.NoError);

            // The right pitch supplies the points unless teeth are counted by gaps and exactly one
            // of two conditions holds: counting direction is -1, or the gear is external.
            var CallingPitch = Pitch.Right;
            if ((Nominals.TeethCountingGaps == TCountingType.Gaps) &&
                ((int)Nominals.TeethCountingDirection == -1) ^ (Nominals.InternalExternal == TInternalExternal.External))
            {
                CallingPitch = Pitch.Left;
            }

            double MinZ = Double.NaN;
            double MaxZ = Double.NaN;
            AZ00 = 0.0;
            int N = 0;
            for (int I = 0; I < NumTeeth; I++)
            {
                // Results without points leave their slot NaN and are kept out of the Z statistics
                // and the count N.
                if (CallingPitch.LinearPitchResults[I].Pointscount != 0)
                {
                    var RawPosition = CallingPitch.LinearPitchResults[I].FirstPoint.XYZ;
                    var BallPosition = new TVector3D(RawPosition[0], RawPosition[1], 0.0);
                    // The centre is projected to z = 0 and then turned about Z by an angle
                    // proportional to its height, divided by Lead and signed by the helix
                    // direction, which carries it along the helix into the transverse plane.
                    BallPosition = TMatrix3x3.RotMatZ(
                                       RawPosition[2] / Nominals.Lead * Nominals.HelixDirection.AsDouble()) *
                                   BallPosition;
                    APositions[I] = BallPosition;
                    // MinZ and MaxZ start as NaN so that the first counted point seeds both.
                    MinZ = Double.IsNaN(MinZ) ? RawPosition[2] : Math.Min(MinZ, RawPosition[2]);
                    MaxZ = Double.IsNaN(MaxZ) ? RawPosition[2] : Math.Max(MaxZ, RawPosition[2]);
                    AZ00 = AZ00 + RawPosition[2];
                    N++;
                }
            }

            // With no counted results this is 0.0 / 0, which yields NaN.
            AZ00 = AZ00 / N;
            // ugly!!!
            ABallDiameter *= 2;
            // ADeltaZ is the axial spread of the used ball centres. It is NaN if none was found.
            ADeltaZ = MaxZ - MinZ;
            return null;
        }



        TErrorInfo DoCalculateBallPositionZ(out IList<TVector3D> APositions, double ABallDiameter, double AZ00)
        {
            var NumTeeth = CommonMath.RoundUp(Nominals.Zz);
            APositions = new List<TVector3D>(FluentInterface.GenerateElements<TVector3D>(NumTeeth, i => TVector3D.NaN));

            // The null-conditional also covers a missing pitch object, not just a missing result
            // list.
            if ((Pitch.Left?.LinearPitchResults == null) || (Pitch.Right?.LinearPitchResults == null))
            {
                return new TErrorInfo("incomplete pitch_pair", "{82307026-4450-42F6-AA5F-480E3266F94B}",
                    WorkpieceResult.NoError);
            }

            for (int I = 0; I < NumTeeth; I++)
            {
                int NPitch2 = I;
                // When counting by gaps, the left partner index shifts by
                // InternalExternal.AsInteger(). NumTeeth is added so the modulo stays
                // non-negative. For example, with a shift of 1 and 20 teeth, I = 0 in the
                // subtracting branch gives 19, and I = 19 in the adding branch gives 0.
                if (Nominals.TeethCountingGaps != TCountingType.Teeth)
                {
                    if ((int)Nominals.TeethCountingDirection == -1)
                    {
                        NPitch2 = (I + Nominals.InternalExternal.AsInteger() + NumTeeth) % NumTeeth;
                    }
                    else
                    {
                        NPitch2 = (I - Nominals.InternalExternal.AsInteger() + NumTeeth) % NumTeeth;
                    }
                }

                var RPResult1 = Pitch.Right.LinearPitchResults[I];
                var RPResult2 = Pitch.Left.LinearPitchResults[NPitch2];
                var ThicknessDeviation = 0.0;
                // A thickness deviation is used only when both pitches are in tooth-pairing mode
                // and report the same value within 1e-7. Otherwise 0 is passed.
                if (Pitch.Right.ToothPairingMode && Pitch.Left.ToothPairingMode &&
                    CommonMath.IsEqual(RPResult1.ThicknessDeviation, RPResult2.ThicknessDeviation, 0.0000001))
                {
                    ThicknessDeviation = RPResult2.ThicknessDeviation;
                }

                // Pairs with a NaN offset on either side are skipped, and their slot stays NaN.
                if (!CommonMath.IsNaN(RPResult1.Offset) && !CommonMath.IsNaN(RPResult2.Offset))
                {
                    double NormalEngagementFactor;
                    StatusMask Status;
                    TVector3D P1;


                    // A NaN distance aborts the whole loop with an EvaluationError. Positions
                    // stored for earlier gaps remain in APositions.
                    if (CommonMath.IsNaN(LinearSplineMath.SphereDistance(Nominals, ABallDiameter,
                        RPResult1.Offset, RPResult2.Offset, ThicknessDeviation, AZ00, out NormalEngagementFactor, out Status, out P1)))
                    {
                        return new TErrorInfo("Sphere does not fit into gap", "{2D42639B-AB45-426A-829A-5BD2879FC8CE}",
                            WorkpieceResult.EvaluationError);
                    }

                    // This is the same condition that selects the left pitch in the probe path.
                    // Only then is the result filed under the left index NPitch2; otherwise it
                    // goes under I.
                    if (Nominals.TeethCountingGaps == TCountingType.Teeth ||
                        !((int)Nominals.TeethCountingDirection == -1 ^ Nominals.InternalExternal == TInternalExternal.External))
                    {
                        NPitch2 = I;
                    }

                    // P1 is turned about Z by minus NPitch2 pitch angles, signed by
                    // AngularDirection. For example, slot 3 rotates by -3 · AngularDirection ·
                    // Pitch.
                    P1 = TMatrix3x3.RotationMatrix(0.0, 0.0, -NPitch2 * Nominals.AngularDirection * Nominals.Pitch) * P1;
                    APositions[NPitch2] = P1;
                }
            }

            return null;
        }
        
        
    }
}
