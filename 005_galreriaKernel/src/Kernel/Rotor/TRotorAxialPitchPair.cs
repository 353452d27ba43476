/*
 * Computes a single base tangent length for a rotor between one right and one left flank, using
 * the PhiBase values fitted for each flank. The regular calculation checks that both flank fit
 * arrays exist and that both indices are in range, then hands the two angles to
 * RotorMath.BaseTangentLength; the micrometer variant only reports an evaluation error.
 */
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    public class TRotorAxialPitchPair : TCommonAxialPitchPair<TRotorAxialPitch, TRotorNominals, TRotorPointResult>, 
        IPitchPair_SingleBaseTangentLength, ICommonPitchPair,
        IRootObject
    {
        public TRotorAxialPitchPair(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager,
            TRotorNominals RotorNominals, int AGeneratedbyTaskID, TRotorAxialPitch APitchObjectRight,
            TRotorAxialPitch APitchObjectLeft)
            : base(AWorkpiece, AObjectManager, RotorNominals, AGeneratedbyTaskID, APitchObjectRight, APitchObjectLeft)
        {
        }

        public TErrorInfo CalculateSingleBaseTangentLengthByMicrometer(int i, int j, IObjectListNX ASourceObjects, out double ASingleBaseTangentLength)
        {
            // The output is set to NaN first, so every return path, including the error below,
            // leaves a defined value.
            ASingleBaseTangentLength = double.NaN;
            return new TErrorInfo("CalculateSingleBaseTangentLengthByMicrometer not implemented", "{0B3E7D52-6A1F-4C8E-9D2B-7E5F1A3C6D84}", WorkpieceResult.EvaluationError);
        }

        /// <summary>
        /// Base tangent length over ATeeth between the right flank i and the left flank j, from their fitted rotor offsets.
        /// </summary>
        public TErrorInfo CalculateSingleBaseTangentLength(int i, int j, int ATeeth, double AAngleOffset, double AZ00, bool AAllowVirtualContactPoints, out double ASingleBaseTangentLength)
        {
            ASingleBaseTangentLength = double.NaN;
            // The null-conditional catches both a missing flank pitch object and missing fit
            // results.
            if (Pitch.Right?.PitchFitResults == null || Pitch.Left?.PitchFitResults == null)
                return new TErrorInfo("no pitch results found, no calculation of base tangent length possible", "{4C9A2E61-8B3D-4F7A-A1E5-2D6B8C0F3E95}", WorkpieceResult.EvaluationError);
            // i indexes the right flank fits and j the left flank fits, each checked against its
            // own array length.
            if (i < 0 || i >= Pitch.Right.PitchFitResults.Length || j < 0 || j >= Pitch.Left.PitchFitResults.Length)
                return new TErrorInfo("index out of range for base tangent length", "{5DAB3F72-9C4E-4A8B-B2F6-3E7C9D1A4FA6}", WorkpieceResult.EvaluationError);
            double lOffset0 = Pitch.Right.PitchFitResults[i]?.PhiBase ?? double.NaN;
            double lOffset1 = Pitch.Left.PitchFitResults[j]?.PhiBase ?? double.NaN;
            // A missing or NaN fit is not an error: null is returned and the length stays NaN.
            if (CommonMath.IsNaN(lOffset0) || CommonMath.IsNaN(lOffset1))
                return null;
            return RotorMath.BaseTangentLength(Nominals, Nominals, Nominals, ATeeth, lOffset0, lOffset1, out ASingleBaseTangentLength);
        }

    }
}
