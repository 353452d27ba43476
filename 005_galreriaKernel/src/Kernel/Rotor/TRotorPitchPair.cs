/*
 * Pairs a right and a left rotor pitch measurement and derives a combined Z00, per-gap
 * measuring-ball positions and single base tangent lengths. Evaluation runs the base pitch-pair
 * step and then averages both pitches' Z00. Ball positions come either from nominal geometry, by
 * pairing right and left results across each gap and calling RotorMath.SphereDistance, or from
 * probe points when both flanks share identical points and probe radius. Base tangent lengths
 * combine the offsets of one right result and one left result through RotorMath.BaseTangentLength.
 * Every computation reports problems as a TErrorInfo and returns null on success.
 */
using System;
using System.Linq;
using MSXML2;
using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    public class TRotorPitchPair : TCommonPitchPair<TRotorPitch, TRotorNominals, TRotorPointResult>,
        ITransversePitchPair_BallPosition, IPitchPair_SingleBaseTangentLength
    {
        /// <summary>
        /// Mean of both pitches' Z00. It is NaN until a successful DoBasicEvaluation.
        /// </summary>
        public double Z00 { get; private set; } = Double.NaN;

        public TRotorPitchPair(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TRotorNominals ANominals, int AGeneratedbyTaskID, TRotorPitch APitchObjectRight, TRotorPitch APitchObjectLeft)
            : base(AWorkpiece, AObjectManager, ANominals, AGeneratedbyTaskID, APitchObjectRight, APitchObjectLeft)
        {
        }

        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            // A failing base evaluation is returned unchanged before Z00 is touched.
            var result = base.DoBasicEvaluation(AEvaluationStage);
            if (result.IsNotOK()) return result;

            // A missing pitch contributes NaN, and MeanIgnoreNaN combines the two values.
            Z00 = CommonMath.MeanIgnoreNaN(new[] { Pitch.Left?.Z00 ?? Double.NaN, Pitch.Right?.Z00 ?? Double.NaN });
            ResultsNode.SetValue("z00", Z00);
            return WorkpieceResult.NoError;
        }

        public TErrorInfo DoCalculateBallPosition(out IList<TVector3D> APositions, double ABallDiameter,
            ref double AZ00)
        {
            APositions = default(IList<TVector3D>);
            // With a pitch missing, APositions stays null and the error uses the NoError category.
            if ((Pitch.Left == null) || (Pitch.Right == null))
            {
                return new TErrorInfo("incomplete pitch_pair", "{16907AC8-BFD4-455A-B17D-1CBDF0A7841B}",
                    WorkpieceResult.NoError);
            }

            // A NaN AZ00 becomes the plain average of both pitch Z00 values and is handed back
            // through ref. A NaN on either side makes it NaN.
            if (Double.IsNaN(AZ00))
                AZ00 = (Pitch.Left.Z00 + Pitch.Right.Z00) / 2;
            return DoCalculateBallPositionZ(out APositions, ABallDiameter, AZ00);
        }

        /// <summary>
        /// Outputs start as NaN, and positions as a NaN list, so early returns leave them defined.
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
                return new TErrorInfo("incomplete pitch_pair", "{8ADABD69-382B-44D2-B251-A5A391530B71}",
                    WorkpieceResult.NoError);
            }

            // Both pitches must hold the same points within 1e-7 and the same probe radius. The
            // scan stops at the first mismatch.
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

            // A mismatch means the gap wasn't probed by one ball touching both flanks, so this
            // option is refused.
            if (!NeedsPointPair)
                return new TErrorInfo("invalid evaluation_option", "{733DBE09-CDE8-43EF-9932-BCFEC12FD1D8}",
                    WorkpieceResult.NoError);

            // The left pitch is used only when counting by gaps and exactly one of two conditions
            // is true: direction is -1, or the rotor is external.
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
                // Results without points stay NaN and are excluded from MinZ, MaxZ and N.
                if (CallingPitch.RotorPitchResults[I].Pointscount != 0)
                {
                    var RawPosition = CallingPitch.RotorPitchResults[I].FirstPoint.XYZ;
                    var BallPosition = new TVector3D(RawPosition[0], RawPosition[1], 0.0);
                    // The centre is flattened to z = 0 and turned about Z by its height divided by
                    // Lead, signed by the helix direction, which carries it along the helix to the
                    // transverse plane.
                    BallPosition = TMatrix3x3.RotMatZ(
                                       RawPosition[2] / Nominals.Lead * Nominals.HelixDirection.AsDouble()) *
                                   BallPosition;
                    APositions[I] = BallPosition;
                    MinZ = Double.IsNaN(MinZ) ? RawPosition[2] : Math.Min(MinZ, RawPosition[2]);
                    MaxZ = Double.IsNaN(MaxZ) ? RawPosition[2] : Math.Max(MaxZ, RawPosition[2]);
                    AZ00 = AZ00 + RawPosition[2];
                    N++;
                }
            }

            // If no result had points this is 0.0 / 0, which yields NaN.
            AZ00 = AZ00 / N;
            // ugly!!!
            ABallDiameter = ABallDiameter * 2;
            // ADeltaZ is the axial spread of the used centres.
            ADeltaZ = MaxZ - MinZ;
            return null;
        }

        public TErrorInfo CalculateSingleBaseTangentLengthByMicrometer(int i, int j, IObjectListNX ASourceObjects,
            out double ASingleBaseTangentLength)
        {
            ASingleBaseTangentLength = Double.NaN;
            return new TErrorInfo("CalculateSingleBaseTangentLengthByMicrometer not implemented",
                "{511DB9EB-E5AA-43CD-BB23-D58E384B44EA}", WorkpieceResult.NoError);
        }

        /// <summary>
        /// i indexes the right pitch results and j the left ones. ATeeth is the tooth span handed
        /// to RotorMath.BaseTangentLength.
        /// </summary>
        public TErrorInfo CalculateSingleBaseTangentLength(int i, int j, int ATeeth, double AAngleOffset, double AZ00,
            bool AAllowVirtualContactPoints, out double ASingleBaseTangentLength)
        {
            ASingleBaseTangentLength = Double.NaN;
            // Spans above half the tooth count are rejected. For example, Zz = 5 allows at most 2,
            // because 3 > 2.5.
            if (ATeeth > Nominals.Zz / 2.0)
            {
                return new TErrorInfo("invalid no_of_teeth", "{8C933698-564C-4F21-B1D8-1D655258B3FA}",
                    WorkpieceResult.NoError);
            }

            if ((Pitch.Right?.RotorPitchResults == null) || (Pitch.Left?.RotorPitchResults == null))
            {
                return new TErrorInfo("no pitch results found, no calculation of base tangent length possible",
                    "{3DBAA4F7-B478-4295-88EC-411D59818319}", WorkpieceResult.EvaluationError);
            }

            // Each index is checked against its own pitch's result count before any access.
            if ((i < 0) || (i >= Pitch.Right.RotorPitchResults.Count()) ||
                (j < 0) || (j >= Pitch.Left.RotorPitchResults.Count()))
            {
                return new TErrorInfo("index out of range for base tangent length",
                    "{1E19E757-AEB3-4E08-8F87-12BE2C3AD6E1}", WorkpieceResult.EvaluationError);
            }

            var Offset1 = Pitch.Right.RotorPitchResults[i].Offset;
            var Offset2 = Pitch.Left.RotorPitchResults[j].Offset;
            // A NaN offset is not treated as an error. Null is returned and the length stays NaN.
            if (CommonMath.IsNaN(Offset1) || CommonMath.IsNaN(Offset2))
                return null;

            return RotorMath.BaseTangentLength(Nominals, Nominals, Nominals, ATeeth, Offset1, Offset2,
                out ASingleBaseTangentLength);
        }

        /// <summary>
        /// Computes one ball centre per gap from nominal geometry at height AZ00. It rejects a zero
        /// diameter and hands RotorMath.SphereDistance the radius, half of ABallDiameter.
        /// </summary>
        TErrorInfo DoCalculateBallPositionZ(out IList<TVector3D> APositions, double ABallDiameter, double AZ00)
        {
            var NumTeeth = CommonMath.RoundUp(Nominals.Zz);
            APositions = new List<TVector3D>(FluentInterface.GenerateElements<TVector3D>(NumTeeth, i => TVector3D.NaN));
            // Zero is tested with a tolerance of 1e-7, so diameters below that count as undefined.
            if (CommonMath.IsEqual(ABallDiameter, 0.0, 0.0000001))
            {
                return new TErrorInfo("Sphere diameter for runout not defined, zero is not possible",
                    "{3CF893ED-A50F-4EF2-AEB4-2A9625DAED9E}", WorkpieceResult.EvaluationError);
            }

            if ((Pitch.Left?.RotorPitchResults == null) || (Pitch.Right?.RotorPitchResults == null))
            {
                return new TErrorInfo("incomplete pitch_pair", "{3D8683DF-CEFF-4714-B17D-174B5B56FF39}",
                    WorkpieceResult.NoError);
            }

            for (int I = 0; I < NumTeeth; I++)
            {
                int NPitch2 = I;
                // When counting by gaps, the left partner index is shifted by
                // InternalExternal.AsInteger() and wrapped. NumTeeth is added to keep it
                // non-negative. For example, with a shift of 1 and 12 teeth, I = 0 in the
                // subtracting branch gives 11.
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

                var RPResult1 = Pitch.Right.RotorPitchResults[I];
                var RPResult2 = Pitch.Left.RotorPitchResults[NPitch2];
                // Pairs with a NaN offset on either side are skipped, and their slot keeps NaN.
                if (!CommonMath.IsNaN(RPResult1.Offset) && !CommonMath.IsNaN(RPResult2.Offset))
                {
                    double NormalEngagementFactor;
                    StatusMask Status;
                    TVector3D P1;

                    // A NaN distance means no fit for this gap and ends the whole loop with an
                    // EvaluationError. Positions already written remain in APositions.
                    if (CommonMath.IsNaN(RotorMath.SphereDistance(Nominals, Nominals, Nominals, 0.5 * ABallDiameter,
                        RPResult1.Offset, RPResult2.Offset, AZ00, out NormalEngagementFactor, out Status, out P1)))
                    {
                        return new TErrorInfo("Sphere does not fit into gap", "{4EFF7E42-B851-473E-A229-A9D0C2A9C956}",
                            WorkpieceResult.EvaluationError);
                    }

                    // This mirrors the left-pitch choice in the probe path. Only in that case is
                    // the result filed under the left index; otherwise it goes under I.
                    if (Nominals.TeethCountingGaps == TCountingType.Teeth ||
                        !((int)Nominals.TeethCountingDirection == -1 ^ Nominals.InternalExternal == TInternalExternal.External))
                    {
                        NPitch2 = I;
                    }

                    // P1 is turned about Z by minus NPitch2 pitch angles, signed by
                    // AngularDirection, before it is stored in that slot.
                    P1 = TMatrix3x3.RotationMatrix(0.0, 0.0, -NPitch2 * Nominals.AngularDirection * Nominals.Pitch) * P1;
                    APositions[NPitch2] = P1;
                }
            }

            return null;
        }
    }
}
