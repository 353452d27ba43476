/*
 * Evaluates pitch over all teeth of a bevel gear flank. Each measured point is fitted on its own
 * with KugelEvolventenFlaeche2015, and its fitted roll angle is turned into a zero-based tooth
 * index. The points are then grouped per tooth, and each group is fitted to give the pitch results
 * and phi values for that tooth. The shared _FlankFit must be created by DoInit_ReadEvaluationInfo
 * before evaluation, and every fit overwrites it. DoCopyPoints clears the per-tooth data, which
 * DoBasicEvaluation rebuilds. Additional evaluations replace the "feature" nodes by running each
 * enabled "calculate pitch" task over the per-tooth results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
    public class TBevelPitch : 
        TBevelFlankEvaluation, 
        IGetFlankPoints, 
        IGetPitchParameter, 
        IDistancedObject
    {
        /// <summary>
        /// Points grouped by zero-based tooth counting index; a slot stays null when no point was
        /// assigned to that tooth.
        /// </summary>
        protected List<TBevelPointResult>[] ToothedPoints;
        /// <summary>
        /// Reused for every fit; its PhiFit is read right after each KugelEvolventenFlaeche2015
        /// call, before the next call overwrites it.
        /// </summary>
        protected TBevelFlankFitResult _FlankFit;
        /// <summary>
        /// Number of tooth slots, Zz rounded up; GetPitchAngleAtRadius uses it as the upper index
        /// bound.
        /// </summary>
        protected int _CheckedPitches;

        /// <summary>
        /// Indexed like ToothedPoints, with null entries for teeth that have no points; null before
        /// the first basic evaluation and after DoCopyPoints.
        /// </summary>
        public TBevelPitchFitResult[] PitchFitResults { get; protected set; }

        /// <summary>
        /// mean height of the measuring points
        /// </summary>
        public double Z00 { get; protected set; } = double.NaN;

        public TBevelPitch(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TBevelNominals ANominals, string AName = "pitch")
            : base(AWorkpiece, AObjectManager, ANominals, AName)
        {
        }

        /// <summary>
        /// Returns the same array instance as ToothedPoints, so it is null until
        /// DoEvaluateToothIndex has run and again after DoCopyPoints.
        /// </summary>
        public IList<TBevelPointResult>[] ToothedPointsResults
        {
            get
            {
                IList<TBevelPointResult>[] toothedPoints = ToothedPoints;
                return toothedPoints;
            }
        }

        /// <summary>
        /// The index is zero-based. Missing results give NaN; otherwise the z value of the first
        /// point assigned to that tooth is returned.
        /// </summary>
        public double GetPitchHeight(int AToothIndex)
        {
            if (PitchFitResults == null || AToothIndex < 0 || AToothIndex >= PitchFitResults.Length || PitchFitResults[AToothIndex] == null)
                return double.NaN;
            return PitchFitResults[AToothIndex].Originalpoint.Z;
        }

        protected override WorkpieceResult DoCopyPoints(
          ITransformation ATransformation)
        {
            WorkpieceResult done;
            if ((done = base.DoCopyPoints(ATransformation)).IsNotOK())
                return done;
            // Per-tooth data built from the previous point set is dropped, so nothing stale is
            // returned before the next basic evaluation.
            ToothedPoints = null;
            PitchFitResults = null;
            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Z00 is the mean of the z coordinates (XYZ[2]) of MeasuringPoints; for example, heights
        /// 1, 2 and 3 give 2. With no points, Z00 keeps its previous value (initially NaN) and
        /// nothing is written.
        /// </summary>
        private void DoStoreAveragePosition()
        {
            int count = MeasuringPoints.Count;
            if (count <= 0)
                return;
            double num = 0.0;
            for (int index = 0; index < count; ++index)
                num += MeasuringPoints[index].XYZ[2];
            Z00 = num / count;
            ResultsNode.SetValue("z00", Z00);
        }

        /// <summary>
        /// Calculate infos for counting tooth flanks
        /// </summary>
        protected WorkpieceResult DoEvaluateToothIndex()
        {
            WorkpieceResult goodFlag = WorkpieceResult.NoError;
            // One slot per tooth; an index calculated outside this range is treated as a failure
            // below.
            ToothedPoints = new List<TBevelPointResult>[CommonMath.RoundUp(Nominals.Zz)];
            _Points.ResetStatus(0U);
            // A one-element array is reused so each point can be fitted alone through the
            // array-based fit call.
            TBevelPointResult[] array = new TBevelPointResult[1];
            int length = _Points.Count<TBevelPointResult>();
            for (int index = 0; index < length; ++index)
            {
                array[0] = _Points[index];
                // The mask is passed by ref, so it is reset to Offset for every point before the
                // next fit.
                BevelEvaluationMask AEvaluationMask = BevelEvaluationMask.Offset;
                array.ResetStatus(0U);
                TErrorInfo tkugelEvolventenFlaecheErrorInfo = BevelMath.KugelEvolventenFlaeche2015(FlankNominals, ref AEvaluationMask, array, _FlankFit);
                if (tkugelEvolventenFlaecheErrorInfo != null)
                    return ResultsNode.SetErrorInfo(Workpiece?.Logger, tkugelEvolventenFlaecheErrorInfo.Message, tkugelEvolventenFlaecheErrorInfo.GUID, tkugelEvolventenFlaecheErrorInfo.WorkpieceResult);
                // The fitted PhiFit of this single point decides its tooth. A NaN counting angle
                // yields -1, which fails the range check and throws instead of returning an error
                // result.
                long ToothCountingIndex = DoCalculateCountingIndex(_FlankFit.PhiFit);
                if (ToothCountingIndex < 0L || CommonMath.RoundUp(Nominals.Zz) <= ToothCountingIndex)
                    throw new IndexOutOfRangeException("{AA46680B-6143-4635-8954-E81FFCDDFE6E} Zahnindizierung schlägt fehl");
                if (ToothedPoints[(int)ToothCountingIndex] == null)
                    ToothedPoints[(int)ToothCountingIndex] = new List<TBevelPointResult>();
                // A new point object built from the fitted point is stored, not the array slot
                // that the next iteration overwrites.
                ToothedPoints[(int)ToothCountingIndex].Add(new TBevelPointResult(array[0]));
            }
            return goodFlag;
        }

        /// <summary>
        /// calculate counting index regarding the current rotational base position referring to the base tooth
        /// </summary>
        protected int DoCalculateCountingIndex(double APhiBase)
        {
            // The angle relative to the base tooth depends on this flank's direction; an invalid
            // result is logged and reported as -1.
            double ARelativeAngle = Nominals.DoCalculateTeethCountingAngle(FlankDirection, APhiBase, -1);
            if (double.IsNaN(ARelativeAngle))
            {
		        Parent.Logger?.Error("invalid counting angle at pitch is: '" + base.ID.ToString() + "' {F9A02941-5420-454B-B435-DF1C883495AF}");
                return -1;
            }
            return Nominals.CalculateCountingIndexRelative(ARelativeAngle);
        }
        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            WorkpieceResult done;
            if ((done = base.DoInit_ReadEvaluationInfo()).IsNotOK())
                return done;
            // The shared fit result starts from the nominal flank parameters; DoEvaluateToothIndex
            // and DoBasicEvaluation depend on it being set.
            _FlankFit = new TBevelFlankFitResult(FlankNominals.NominalFlankParameter);
            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
        {
            WorkpieceResult workpieceResult;
            if ((workpieceResult = base.DoPrepareEvaluation(AEvaluationStage)).IsNotOK())
                return workpieceResult;
            EvaluationNode.GetNode("options");
            return workpieceResult;
        }

        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            // The average height is stored first, so Z00 exists even if the tooth indexing below
            // fails.
            DoStoreAveragePosition();
            _CheckedPitches = CommonMath.RoundUp(Nominals.Zz);
            PitchFitResults = new TBevelPitchFitResult[_CheckedPitches];
            WorkpieceResult workpieceResult;
            if ((workpieceResult = DoEvaluateToothIndex()) != WorkpieceResult.NoError)
                return workpieceResult;
            for (int index = 0; index < _CheckedPitches; ++index)
            {
                if (ToothedPoints[index] != null)
                {
                    PitchFitResults[index] = new TBevelPitchFitResult();
                    ToothedPoints[index].ToArray().ResetStatus(0U);
                    BevelEvaluationMask AEvaluationMask = BevelEvaluationMask.Offset;
                    // Each tooth's full point list is fitted together, and the resulting PhiFit
                    // becomes that tooth's pitch angle.
                    TErrorInfo tkugelEvolventenFlaecheErrorInfo = BevelMath.KugelEvolventenFlaeche2015(FlankNominals, ref AEvaluationMask, ToothedPoints[index].ToArray(), _FlankFit);
                    if (tkugelEvolventenFlaecheErrorInfo != null)
                        return ResultsNode.SetErrorInfo(Workpiece?.Logger, tkugelEvolventenFlaecheErrorInfo.Message, tkugelEvolventenFlaecheErrorInfo.GUID, tkugelEvolventenFlaecheErrorInfo.WorkpieceResult);
                    // PhiBase and PhiP both take the same fitted angle; Originalpoint is the first
                    // point of the tooth, in _Points order.
                    PitchFitResults[index].PhiBase = _FlankFit.PhiFit;
                    PitchFitResults[index].PhiP = _FlankFit.PhiFit;
                    PitchFitResults[index].Originalpoint = ToothedPoints[index].First<TBevelPointResult>().XYZ;
                }
            }
            // Always NoError at this point, because any other result was returned earlier.
            return workpieceResult;
        }

        /// <summary>
        /// calculate additional pitch specific deviation values and store in result structure
        /// </summary>
        protected override WorkpieceResult DoAdditionalEvaluations()
        {
            // Earlier "feature" result nodes are removed so that repeated evaluations do not
            // accumulate them.
            IXMLDOMNodeList xmldomNodeList = ResultsNode.selectNodes("feature");
            for (int index = 0; index < xmldomNodeList.length; ++index)
                ResultsNode.removeChild(xmldomNodeList[index]);
            // The reference angle is the arccosine of the z component of the reference meshpoint's
            // nominal UVW; Z = 1 gives 0 and Z = 0 gives π/2.
            double AReferenceAngle = Math.Acos(FlankNominals.ReferenceMeshpoint.NominalUVW.Z);
            foreach (IXMLDOMNode t1 in EvaluationNode.GetNodes("tasks/task[@type='calculate pitch']").WhereIsEnabled())
                GalreriaPitch.DoCalculate_Pitch(Workpiece, this, Nominals, PitchFitResults, Nominals.ReferenceRadius, AReferenceAngle, t1, TDeviationDirection.Transverse);
            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// The measuring_points element with its point count is always written; individual point
        /// elements are added only when AStoreAllPoints is true.
        /// </summary>
        protected override void DoStorePoints(bool AStoreAllPoints)
        {
            int num1 = _Points.Length;
            IXMLDOMNode AParentNode = ResultsNode.AddElement("measuring_points").SetAttributeValue("pointscount", num1);
            if (!AStoreAllPoints)
                return;
            for (int index = 0; index < num1; ++index)
            {
                TBevelPointResult point = _Points[index];
                // d is the nominal diameter (twice the nominal radius, so radius 40 gives 80), h
                // is the nominal height and rT is the probe radius.
                AParentNode.AddElement("point").SetAttributeValue("x", point.OriginalXYZ.X).SetAttributeValue("y", point.OriginalXYZ.Y).SetAttributeValue("z", point.OriginalXYZ.Z).SetAttributeValue("rT", point.TasterRadius).SetAttributeValue("d", point.NominalXYZ.Radius * 2.0).SetAttributeValue("h", point.NominalXYZ.Z).SetAttributeValue("status", point.Status.ToString());
            }
        }

        /// <summary>
        /// returns measuring points for specific tooth index at determined positions only
        /// </summary>
        public CommonResult GetFlankPoints(
          int ACounting,
          TFlankDirection AFlankDirection,
          out IPointResultsNX ACollectPointsNX,
          TInterval ADiameterRange,
          TInterval AHeightRange)
        {
            // A request for the other flank direction is not an error; it returns NoError with no
            // points.
            if (FlankDirection != AFlankDirection)
            {
                ACollectPointsNX = null;
                return CommonResult.NoError;
            }
            // ACounting is one-based (counting 1 reads slot 0). A non-positive value, missing data
            // or a tooth without points gives GeneralError.
            if (ACounting <= 0 || ToothedPoints == null || ToothedPoints.Count<List<TBevelPointResult>>() < ACounting || ToothedPoints[ACounting - 1] == null)
            {
                ACollectPointsNX = null;
                return CommonResult.GeneralError;
            }
            ACollectPointsNX = ToothedPoints[ACounting - 1].GetPoints(ADiameterRange, AHeightRange);
            return CommonResult.NoError;
        }

        /// <summary>
        /// The angle is evaluated at the flank's reference meshpoint on the nominal surface,
        /// rotated by the tooth's fitted PhiBase, and offset by the flank shift angle.
        /// </summary>
        public double GetPitchAngleAtRadius(int AToothIndex, double ARadius, double AZ00)
        {
            if (AToothIndex >= _CheckedPitches)
                return double.NaN;
            if (PitchFitResults == null)
                return double.NaN;
            TBevelPitchFitResult pitchFitResult = PitchFitResults[AToothIndex];
            if (pitchFitResult == null)
                return double.NaN;
            TBevelFlankFitResult AFlankParameter = new TBevelFlankFitResult(FlankNominals.NominalFlankParameter);
            AFlankParameter.PhiFit = pitchFitResult.PhiBase;
            TBevelPointResult point = new TBevelPointResult(FlankNominals.ReferenceMeshpoint);
            BevelMath.CalculateSurfacepoint(FlankNominals.BaseNominals, ref point, AFlankParameter);
            return point.NominalXYZ.PolarAngle + FlankNominals.FlankShiftAngle;
        }

        /// <summary>
        /// The mean point height serves as the pitch plane parameter; it is NaN until an average
        /// has been stored.
        /// </summary>
        public double GetPitchPlaneParameter()
        {
            return Z00;
        }

        /// <summary>
        /// Equals the number of tooth slots after basic evaluation, and 0 before it or after
        /// DoCopyPoints.
        /// </summary>
        public int PitchParamCount()
        {
            return PitchFitResults == null ? 0 : PitchFitResults.Length;
        }

        /// <summary>
        /// Distance is the absolute difference of the mean heights (Z00 5 and 3.5 give 1.5); for
        /// any object that is not a pitch, it is NaN.
        /// </summary>
        double IDistancedObject.Dist(IDistancedObject AOtherObject)
        {
            return AOtherObject is TBevelPitch tbevelPitch ? Math.Abs(Z00 - tbevelPitch.Z00) : double.NaN;
        }
    }
}
