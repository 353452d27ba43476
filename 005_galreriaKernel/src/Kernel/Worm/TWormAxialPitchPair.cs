/*
 * Pairs a right and a left worm axial pitch and derives from them a ball position and a single
 * base tangent length. Each calculation branches on Nominals.Model: the ZI model works on the
 * flanks' pitch fit results through KernelMath2, and every other model works on rotor pitch
 * results through RotorMath. Index arguments point into the right and left result lists
 * respectively. Failures come back as a NaN vector or as a TErrorInfo, while some unusable inputs
 * give a null error with a NaN length.
 */
using System;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Worm
{
    /// <summary>
    /// The constructor passes the right pitch before the left one to the base class, so callers
    /// must keep that argument order.
    /// </summary>
    internal class TWormAxialPitchPair : TCommonAxialPitchPair<TWormAxialPitch, TWormNominals, TWormPointResult>
                                       , IPitchPair_SingleBaseTangentLength
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TWormAxialPitchPair"/> class.
        /// </summary>
        public TWormAxialPitchPair(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TWormNominals AWormNominals, int AGeneratedbyTaskID, TWormAxialPitch APitchObjectRight, TWormAxialPitch APitchObjectLeft) 
                                        : base(AWorkpiece, AObjectManager, AWormNominals, AGeneratedbyTaskID, APitchObjectRight, APitchObjectLeft)
        {
        }

        /// <summary>
        /// Calculates the ball position by probe.
        /// </summary>
        protected override TVector3D DoCalculateBallPositionByProbe(int ARightIndex, int ALeftIndex, out double ABallDiameter)
        {
            // The out value is set first so that every early return leaves it defined.
            ABallDiameter = double.NaN;
            bool IsValid = true;
            if (Pitch.Left == null || Pitch.Right == null)
            {
                return TVector3D.NaN;
            }
            // Both flanks must report the same probe position, within 1e-7, or the pair is
            // rejected.
            if ((Pitch.Right.Points[ARightIndex].OriginalXYZ - Pitch.Left.Points[ALeftIndex].OriginalXYZ).Norm > 1e-7)
            {
                IsValid = false;
            }
            // The ball diameter is twice the right point's probe radius; the left radius must
            // match it exactly, e.g. 1.5 on both flanks gives 3.0.
            ABallDiameter = 2.0 * Pitch.Right.Points[ARightIndex].TasterRadius;
            if (ABallDiameter != 2.0 * Pitch.Left.Points[ALeftIndex].TasterRadius)
            {
                IsValid = false;
            }

            // Both checks run before this single exit, so either mismatch alone yields NaN.
            if (!IsValid)
            {
                return TVector3D.NaN;
            }
            TVector3D lBallPosition;
            // The position is read only from the right pitch; the left pitch served only for the
            // consistency checks above.
            if (Nominals.Model == TWormModel.ZI)
            {
                lBallPosition = Pitch.Right.PitchFitResults[ARightIndex].Originalpoint;
            }
            else
            {
                lBallPosition = Pitch.Right.RotorPitchResults[ARightIndex].FirstPoint.XYZ;
            }
            return lBallPosition;
        }

        /// <summary>
        /// Calculates the ball position.
        /// </summary>
        protected override TVector3D DoCalculateBallPosition(int ARightIndex, int ALeftIndex, double ABallDiameter, double AZ00)
        {
            // Stays NaN on every ZI exit that does not reach a successful position calculation.
            TVector3D lBallPosition = TVector3D.NaN;
            if (Nominals.Model == TWormModel.ZI)
            {
                // With the null-conditional access, a missing result list yields null here instead
                // of indexing, which leads to the NaN return below.
                TGearPitchFitResult lFitRight = Pitch.Right.PitchFitResults?[ARightIndex];
                TGearPitchFitResult lFitleft = Pitch.Left.PitchFitResults?[ALeftIndex];
                if (lFitRight == null || lFitleft == null)
                {
                    return lBallPosition;
                }

                if (lFitRight.IsNaN() || lFitleft.IsNaN())
                {
                    return lBallPosition;
                }

                // Kugelposition solves the sphere centre at height AZ00 from both fits with radius
                // ABallDiameter / 2; any returned error means no usable position.
                TErrorInfo lErrorInfo = KernelMath2.Kugelposition(lFitRight, lFitleft, AZ00, Nominals.InternalExternal, Nominals.NominalOrientation, Nominals.GearBaseNominals.Alpha0t, ABallDiameter / 2.0, out lBallPosition);
                if (lErrorInfo != null)
                {//NaN wird zurückgegeben wenn Kugelpos nicht im Mat lag oder die punkte bzw. pitches NaN waren.
                    return TVector3D.NaN;
                }

                // A solved position is still rejected if a sphere of that radius, at the
                // position's radius, does not touch the flank according to the nominals.
                if (!Nominals.TestSphereContactOnFlank(lBallPosition.Radius, ABallDiameter / 2.0))
                {
                    return TVector3D.NaN;
                }
            }
            else //Rotor
            {
                // Unlike the ZI branch, the rotor result lists are indexed without a null check.
                Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor.TRotorPitchResult lFitRight = Pitch.Right.RotorPitchResults[ARightIndex];
                Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor.TRotorPitchResult lFitleft = Pitch.Left.RotorPitchResults[ALeftIndex];
                if (CommonMath.IsNaN(lFitRight.Offset) || CommonMath.IsNaN(lFitleft.Offset))
                {
                    return TVector3D.NaN;
                }
                // SphereDistance signals failure by returning NaN; it also yields the contact
                // angle Phi and the ball position, and its status output is not used here.
                if (
                    CommonMath.IsNaN(
                        RotorMath.SphereDistance(
                            Nominals,
                            Nominals.Flanks[TFlankDirection.Left],
                            Nominals.Flanks[TFlankDirection.Right],
                            0.5 * ABallDiameter,
                            lFitRight.Offset,
                            lFitleft.Offset,
                            AZ00,
                            out double Phi,
                            out StatusMask status,
                            out lBallPosition)))
                {
                    return TVector3D.NaN;
                }
                // A contact angle outside the nominal flank range means the sphere does not rest
                // on the flanks.
                if (!Nominals.IsInFlankRange(Phi))
                {
                    return TVector3D.NaN;
                }

                // The position is turned by the helix angle for height AZ00, HelixDirection * AZ00
                // / Lead * 2π; AZ00 equal to a quarter lead gives π/2, signed by the helix
                // direction. Z is then forced to AZ00.
                lBallPosition = TMatrix3x3.RotationMatrix(0, 0, Nominals.HelixDirection.AsDouble() * AZ00 / Nominals.Lead * 2 * Math.PI) * lBallPosition;
                lBallPosition.Z = AZ00;
            }

            return lBallPosition;
        }

        /// <summary>
        /// Calculate tangent length by Micrometer.
        /// Not implemented yet!
        /// </summary>
        public TErrorInfo CalculateSingleBaseTangentLengthByMicrometer(int i, int j, IObjectListNX ASourceObjects, out double ASingleBaseTangentLength)
        {
            ASingleBaseTangentLength = double.NaN;
            return new TErrorInfo("CalculateSingleBaseTangentLengthByMicrometer not implemented", "{F7E47611-78D4-4BB7-95F3-2C6EFADED461}", WorkpieceResult.EvaluationError);
        }

        /// <summary>
        /// Calculates the tangent contact length.
        /// </summary>
        /// <param name="i">The index of the right pitch result.</param>
        /// <param name="j">The index of the left pitch result.</param>
        /// <param name="ATeeth">The teeth.</param>
        /// <param name="AAngleOffset">The nominal angle offset.</param>
        /// <param name="AZ00">The subject level.</param>
        /// <param name="AAllowVirtualContactPoints">Indicates whether virtual contact points are allowed.</param>
        /// <param name="ASingleBaseTangentLength">The resulting base tangent length.</param>
        /// <returns>Error information if the calculation failed, otherwise null.</returns>
        public TErrorInfo CalculateSingleBaseTangentLength(int i, int j, int ATeeth, double AAngleOffset, double AZ00, bool AAllowVirtualContactPoints, out double ASingleBaseTangentLength)
        {
            // NaN is the out value for every path that does not reach a length calculation.
            ASingleBaseTangentLength = double.NaN;
            bool lIsZI = Nominals.Model == TWormModel.ZI;
            // The model decides which result lists are required, and a missing list on either
            // flank is an evaluation error.
            if (lIsZI ? (Pitch.Right.PitchFitResults == null || Pitch.Left.PitchFitResults == null)
                      : (Pitch.Right.RotorPitchResults == null || Pitch.Left.RotorPitchResults == null))
            {
                return new TErrorInfo("no pitch results found, no calculation of base tangent length possible", "{9D4B7BE2-A614-4E1D-9DAD-5B681336B373}", WorkpieceResult.EvaluationError);
            }
            int lCountRight = lIsZI ? Pitch.Right.PitchFitResults.Count() : Pitch.Right.RotorPitchResults.Count();
            int lCountLeft = lIsZI ? Pitch.Left.PitchFitResults.Count() : Pitch.Left.RotorPitchResults.Count();
            // Each index is bounded by its own flank's list count, so i and j may be valid at
            // different ranges.
            if (i < 0 || i >= lCountRight || j < 0 || j >= lCountLeft)
            {
                return new TErrorInfo("index out of range for base tangent length", "{58A52988-591E-4173-8635-9312E1590590}", WorkpieceResult.EvaluationError);
            }

            if (Nominals.Model == TWormModel.ZI)
            {
                // The PhiBase adjustments below are made on these new instances rather than on the
                // stored pitch results.
                TGearPitchFitResult lFit0 = new TGearPitchFitResult(Pitch.Right.PitchFitResults[i]);
                TGearPitchFitResult lFit1 = new TGearPitchFitResult(Pitch.Left.PitchFitResults[j]);

                // A NaN height defaults to the mean of both pitch heights; heights 10 and 12 give
                // 11.
                if (CommonMath.IsNaN(AZ00))
                {
                    AZ00 = 0.5 * (Pitch.Right.GetPitchHeight(i) + Pitch.Left.GetPitchHeight(j));
                }

                // Unusable fits return no error, so the caller sees only a NaN length.
                if (lFit0 == null || lFit0.IsNaN() || lFit1 == null || lFit1.IsNaN())
                {
                    return null;
                }

                // A negative offset is applied before the angle wrap, so the wrap can still bring
                // the difference back into range.
                if (!CommonMath.IsNaN(AAngleOffset) && AAngleOffset < 0)
                {
                    lFit1.PhiBase -= Nominals.NominalOrientation.AsInteger() * AAngleOffset;
                }
                // Single 2π steps bring the angle difference into [0, 2π]; left 0.5 against right
                // 6.0 gives −5.5, and after adding 2π the difference becomes about 0.78.
                if (lFit1.PhiBase - lFit0.PhiBase > 2.0 * Math.PI)
                {
                    lFit1.PhiBase -= 2.0 * Math.PI;
                }
                if (lFit1.PhiBase - lFit0.PhiBase < 0.0)
                {
                    lFit1.PhiBase += 2.0 * Math.PI;
                }
                // A positive offset is added after the wrap, so the difference may exceed 2π on
                // purpose.
                if (!CommonMath.IsNaN(AAngleOffset) && AAngleOffset > 0)
                {
                    lFit1.PhiBase += Nominals.NominalOrientation.AsInteger() * AAngleOffset;
                }

                // Zahnweite computes the length between both fits at height AZ00, and its error is
                // passed straight to the caller.
                TErrorInfo lErrorInfo = KernelMath2.Zahnweite(lFit0, lFit1, AZ00, out ASingleBaseTangentLength);
                if (lErrorInfo != null)
                {
                    return lErrorInfo;
                }
                //test for contact point outside diameter ranges if not virtual is allowed
                if (!AAllowVirtualContactPoints)
                {
                    // For each flank, the contact radius is hypot(RadiusBase, half length * cos
                    // BetaBase), and it must lie between the root and tip radius in either order.
                    // RadiusBase 20 with length 30 and BetaBase 0 gives 25.
                    TGearPitchFitResult[] lFit = new TGearPitchFitResult[] { lFit1, lFit0 };
                    foreach (TGearPitchFitResult f in lFit)
                    {
                        double lEta = 0.5 * ASingleBaseTangentLength * Math.Cos(f.BetaBase);
                        double lRadius = CommonMath.Hypot(f.RadiusBase , lEta);
                        if (lRadius > Math.Max(Nominals.RootRadius, Nominals.TipRadius) || lRadius < Math.Min(Nominals.RootRadius, Nominals.TipRadius))
                        {
                            return new TErrorInfo("base tangent contact point over " + ATeeth.ToString() + " teeth outside diameter range", "{F1CA2ABD-5B57-4A27-B029-AF5129DC0C32}", WorkpieceResult.EvaluationError);
                        }
                    }
                }
                return lErrorInfo;
            }
            else
            {
                // The rotor branch needs only the two offsets; a NaN offset returns no error and
                // leaves the length NaN.
                double lOffset0 = Pitch.Right.RotorPitchResults[i].Offset;
                double lOffset1 = Pitch.Left.RotorPitchResults[j].Offset;
                if (CommonMath.IsNaN(lOffset0) || CommonMath.IsNaN(lOffset1))
                {
                    return null;
                }
                // Note that the left flank nominals are passed before the right ones, while the
                // right offset comes first.
                return RotorMath.BaseTangentLength(Nominals, Nominals.Flanks[TFlankDirection.Left], Nominals.Flanks[TFlankDirection.Right], ATeeth, lOffset0, lOffset1, out ASingleBaseTangentLength);
            }
        }
    }
}
