/*
 * Pairs a right-flank and a left-flank TGearAxialPitch of one gear and derives ball positions and
 * single base tangent lengths from their per-index pitch fit results. A ball position comes either
 * straight from the probe, when both flanks were touched at the same spot with the same tip, or
 * from KernelMath2.Kugelposition applied to both fit results and the gear nominals. The base
 * tangent path checks the indices, fills in a default reference height, brings the left base angle
 * into range against the right one, calls KernelMath2.Zahnweite and can then reject contact points
 * outside the root–tip radius band. Failures travel as TErrorInfo, and null is returned on
 * success.
 */
using System;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
    public class TGearAxialPitchPair :
        TCommonAxialPitchPair<TGearAxialPitch , TGearNominals , TInvolutePointResult>,
        IPitchPair_SingleBaseTangentLength,
        ICommonPitchPair,
        IRootObject

    {
        #region Constructor:
        /// <summary>
        /// All arguments go unchanged to the base constructor, which holds the two flank pitches
        /// reached here through Pitch.Right and Pitch.Left.
        /// </summary>
        public TGearAxialPitchPair(TCommonRootWorkpiece AWorkpiece,
                                   TObjectManager<TCommonRootObject> AObjectManager,
                                   TGearNominals AGearNominals,
                                   Int32 AGeneratedbyTaskID,
                                   TGearAxialPitch APitchObjectRight,
                                   TGearAxialPitch APitchObjectLeft) 
                  : base(AWorkpiece,
                         AObjectManager,
                         AGearNominals,
                         AGeneratedbyTaskID,
                         APitchObjectRight, 
                         APitchObjectLeft)
        {
        }

        #endregion Constructor:

        #region Methods of TCommonAxialPitchPair

        protected override TVector3D DoCalculateBallPositionByProbe(Int32 ARightIndex, 
                                                                    Int32 ALeftIndex, 
                                                                    out Double ABallDiameter)
        {
            // Stays NaN only when a flank is missing; from the next assignment on it carries the
            // right flank's tip diameter, even when the position comes back NaN.
            ABallDiameter = Double.NaN;
            Boolean SameProbePosition = true;

            if (this.Pitch.Left == null || this.Pitch.Right == null)
            {
                return TVector3D.NaN;
            }
            // Both flanks count as one probe touch only if their original points lie within 1e-07
            // of each other and their tip radii match exactly.
            if ((this.Pitch.Right.Points[ARightIndex].OriginalXYZ 
                 - 
                this.Pitch.Left.Points[ALeftIndex].OriginalXYZ
               ).Norm > 1e-07)
            {
                SameProbePosition = false;
            }

            ABallDiameter = 2.0 * this.Pitch.Right.Points[ARightIndex].TasterRadius;
            if (ABallDiameter != 2.0 * this.Pitch.Left.Points[ALeftIndex].TasterRadius)
            {
                SameProbePosition = false;
            }
            if (!SameProbePosition)
            {
                return TVector3D.NaN;
            }
            // The result is the right flank's fit point; the left one is taken to coincide because
            // of the two checks above.
            return this.Pitch.Right.PitchFitResults[ARightIndex].Originalpoint; 
        }

        protected override TVector3D DoCalculateBallPosition(Int32 ARightIndex, 
                                                             Int32 ALeftIndex, 
                                                             Double ABallDiameter, 
                                                             Double AZ00)

        {
            TVector3D ResultVector = TVector3D.NaN;

            // The null-conditional index gives null when a flank has no fit results, so the method
            // ends with NaN below instead of indexing a null list.
            var RightPitchFitResult = this.Pitch.Right.PitchFitResults?[ARightIndex];
            var LeftPitchFitResult  = this.Pitch.Left.PitchFitResults?[ALeftIndex];

            if (RightPitchFitResult == null || LeftPitchFitResult == null)
                {
                return ResultVector;
         }
            if (RightPitchFitResult.IsNaN() || LeftPitchFitResult.IsNaN())
            {
                return ResultVector;
            }

            // Kugelposition takes a radius, so the diameter is halved; any non-null error it
            // returns turns the result into NaN.
            if (KernelMath2.Kugelposition(RightPitchFitResult,
                                          LeftPitchFitResult,
                                          AZ00,
                                          Nominals.InternalExternal,
                                          Nominals.NominalOrientation,
                                          Nominals.Alpha0n,
                                          0.5*ABallDiameter,
                                          out ResultVector) != null)
            {
                return TVector3D.NaN;
            }
            return ResultVector;
        }
         #endregion  Methods of TCommonAxialPitchPair

        #region Methods of Kernelmath
        public TErrorInfo CalculateSingleBaseTangentLengthByMicrometer(int i, int j, IObjectListNX ASourceObjects, out double ASingleBaseTangentLength)
        {
            ASingleBaseTangentLength = double.NaN;
            return new TErrorInfo("CalculateSingleBaseTangentLengthByMicrometer not implemented", "{2A60B3F5-50CB-487D-A733-98471A0DC885}", WorkpieceResult.EvaluationError);
        }

        public TErrorInfo CalculateSingleBaseTangentLength(Int32 i, 
                                                          Int32 j, 
                                                          Int32 ATeeth, 
                                                          Double AAngleOffset, 
                                                          Double AZ00, 
                                                          Boolean AAllowVirtualContactPoints, 
                                                          out Double ASingleBaseTangentLength)
        {
            ASingleBaseTangentLength = Double.NaN;
            if (this.Pitch.Right.PitchFitResults == null || this.Pitch.Left.PitchFitResults == null)
            {
                return new TErrorInfo("no pitch results found, no calculation of base tangent length possible", "{429328E6-67F8-4619-B661-BC89DBDFD9CD}", WorkpieceResult.EvaluationError);
            }

            // Each index must fall inside its own flank's fit result list, so i and j can differ.
            if ((i < 0 || i >= this.Pitch.Right.PitchFitResults.Count()) || (j < 0 || j >= this.Pitch.Left.PitchFitResults.Count()))
            {
                return new TErrorInfo("index out of range for base tangent length", "{159893C0-59DB-4813-B2F8-F2FE751858F4}", WorkpieceResult.EvaluationError);
            }

            TGearPitchFitResult ActualRightFitResult = new TGearPitchFitResult(this.Pitch.Right.PitchFitResults[i]);
            TGearPitchFitResult ActualLeftFitResult  = new TGearPitchFitResult(this.Pitch.Left.PitchFitResults [j]);

            if (double.IsNaN(AZ00))
            {   
                // With no height given, the mean of the two pitch heights is used, e.g. heights 10
                // and 12 give AZ00 = 11.
                AZ00 = 0.5 * (this.Pitch.Right.GetPitchHeight(i) + this.Pitch.Left.GetPitchHeight(j));
            }

            if (ActualRightFitResult == null || ActualRightFitResult.IsNaN() ||
                ActualLeftFitResult == null  || ActualLeftFitResult.IsNaN()) 
            {
                // NaN fit results return null like a success, so callers see
                // ASingleBaseTangentLength still NaN.
                return null;
            }
            // A negative offset is applied before the wrap below, so the wrap can still bring its
            // effect back into range; its sign is set by the integer value of NominalOrientation.
            if (!double.IsNaN(AAngleOffset) && AAngleOffset < 0.0)
            {
                ActualLeftFitResult.PhiBase -= Nominals.NominalOrientation.AsInteger() * AAngleOffset;
            }
            // One subtraction and one addition of 2π move a left-minus-right difference between
            // −2π and 4π into [0, 2π]; e.g. right 0.1 and left 6.5 give 6.4, so the left angle
            // becomes about 6.217.
            if (ActualLeftFitResult.PhiBase - ActualRightFitResult.PhiBase > 2 * Math.PI)
            {
                ActualLeftFitResult.PhiBase -= 2 * Math.PI;
            }
            if (ActualLeftFitResult.PhiBase - ActualRightFitResult.PhiBase < 0)
            {
                ActualLeftFitResult.PhiBase += 2 * Math.PI;
            }
            // A positive offset is added after the wrap, so the difference may end up above 2π.
            if (!double.IsNaN(AAngleOffset) && AAngleOffset > 0.0)
            {
                ActualLeftFitResult.PhiBase += Nominals.NominalOrientation.AsInteger() * AAngleOffset;
            }
            
            TErrorInfo R = KernelMath2.Zahnweite(ActualRightFitResult, ActualLeftFitResult, AZ00, out ASingleBaseTangentLength);
            if (R.IsNotOK())
            {
                return R;
            }

            if (AAllowVirtualContactPoints == false)
            {
                foreach (TGearPitchFitResult ActualFitResult in new TGearPitchFitResult[2]{ActualLeftFitResult, ActualRightFitResult})
                {
                    // The contact radius combines the base radius with half the tangent length
                    // scaled by cos(BetaBase), as a hypotenuse; e.g. base radius 40, length 30 and
                    // BetaBase 0 give sqrt(1600 + 225) ≈ 42.72.
                    double SinBeta = 0.5 * ASingleBaseTangentLength * Math.Cos(ActualFitResult.BetaBase);
                    double Radius  = CommonMath.Hypot(ActualFitResult.RadiusBase, SinBeta);
                    // Max and Min keep the band valid whichever of root and tip radius is larger;
                    // ATeeth is only used in the message.
                    if (Radius > Math.Max(this.Nominals.RootRadius, this.Nominals.TipRadius) || Radius < Math.Min(this.Nominals.RootRadius, this.Nominals.TipRadius))
                    {
                        return new TErrorInfo("base tangent contact point over " + ATeeth.ToString() + " teeth outside diameter range", "{CA8B5297-578C-4CCD-BE8A-54316136C962}", WorkpieceResult.EvaluationError);
                    }
                }
            }
            return null;
        }
        #endregion Methods of Kernelmath

    }
}
