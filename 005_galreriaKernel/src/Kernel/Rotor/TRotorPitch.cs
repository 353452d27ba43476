/*
 * Evaluates transverse pitch of a rotor flank: a surface fit over the measured points, seeded with
 * an offset, feeds RotorMath.StirnTeilungsBerechnung, which gives per-tooth results and the axial
 * parameter Z00. The fitted offset is written back into Nominals and into the results node
 * together with z00, so a later evaluation on the same nominals starts from it. The getters and
 * DoAdditionalEvaluations read the PitchFitResults filled by DoBasicEvaluation; distances between
 * such objects compare Z00 directly.
 */
using System;

using MSXML2;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
  public class TRotorPitch : TRotorFlankPointResultObject, IGetPitchParameter, IDistancedObject, IMeasuringPointsObjectNX
  {
    /// <summary>
    /// Sized by the rounded-up tooth count, not by the number of results; slots of teeth with a NaN
    /// offset stay null.
    /// </summary>
    private TGearPitchFitResult[] PitchFitResults;

    public TRotorPitchResult[] RotorPitchResults { get; private set; }

    public double Z00 { get; protected set; }

    public TRotorPitch(TCommonRootWorkpiece AWorkpiece,
                       TObjectManager<TCommonRootObject> AObjectManager,
                       TRotorNominals ARotorNominals,
                       string AName)
      : base(AWorkpiece, AObjectManager, ARotorNominals, AName)
    {
      this._IgnoreUserSectionFlags = true;
    }
    public TRotorPitch(TRotorPitch ASourceObject)
      : base((TRotorFlankPointResultObject)ASourceObject)
    {
      this._IgnoreUserSectionFlags = true;
    }

    protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
    {
      TRotorFitResult FitResult = new TRotorFitResult();
      RotorEvaluationMask EvaluationMask = RotorEvaluationMask.False;
      if (_IgnoreUserSectionFlags) EvaluationMask |= RotorEvaluationMask.IgnoreUserSectionFlags;

      TErrorInfo ErrorInfo = null;

      // The offset seed comes first from Nominals.Offset; only if that is NaN too is a fit run on
      // the first measured point alone to obtain one.
      if (FitResult.Offset.IsNaN())
      {
        FitResult.Offset = Nominals.Offset;
        FitResult.Status = RotorEvaluationMask.False;

        if (FitResult.Offset.IsNaN())
        {
          TRotorPointResult[] RotorPointResults = { _Points[0] };
          ErrorInfo = RotorMath.Rotorflaeche2013(Nominals, Nominals, EvaluationMask, RotorPointResults, FitResult, FlankDirection.ToRotorFlankDirection(), TInterval.NaN, TInterval.NaN, -1);
        }
      }

      ErrorInfo = RotorMath.Rotorflaeche2013(Nominals, Nominals, EvaluationMask, _Points, FitResult, FlankDirection.ToRotorFlankDirection(), TInterval.NaN, TInterval.NaN, -1);
      // Only the error of the full fit is checked here.
      if (ErrorInfo != null) return ResultsNode.SetErrorInfo(Workpiece?.Logger, ErrorInfo.Message, ErrorInfo.GUID, ErrorInfo.WorkpieceResult);
      RotorPitchResults = RotorMath.StirnTeilungsBerechnung(Nominals, Nominals, _Points, TInterval.NaN, TInterval.NaN, FlankDirection.ToRotorFlankDirection(), FitResult, out double AZ00);
      Z00 = AZ00;
      ResultsNode.SetValue("z00", this.Z00);

      // Writing the offset back changes the shared nominals, which the seed branch above reads on
      // the next evaluation.
      Nominals.Offset = FitResult.Offset;
      ResultsNode.SetValue("offset", FitResult.Offset.NormalizeAngle());

      // For example Zz = 5 gives five slots, indexed like RotorPitchResults.
      PitchFitResults = new TGearPitchFitResult[CommonMath.RoundUp(Nominals.Zz)];
      for (int i = 0; i < RotorPitchResults.Length; i++)
      {
        if (RotorPitchResults[i].Offset.IsNaN())
          continue;
        PitchFitResults[i] = new TGearPitchFitResult()
        {
          TransverseAngularDeviation = RotorPitchResults[i].TotalPitchDeviation,
          PhiBase = RotorPitchResults[i].Offset,
        };
      }

      return WorkpieceResult.NoError;
    }

    protected override WorkpieceResult DoAdditionalEvaluations()
    {
      foreach (IXMLDOMNode CalcPitch in EvaluationNode.GetNodes("tasks/task[@type='calculate pitch']").WhereIsEnabled())
        GalreriaPitch.DoCalculate_Pitch(Workpiece, this, Nominals, PitchFitResults, 0.5 * Nominals.Dm, Nominals.HelixAngle, CalcPitch, TDeviationDirection.Transverse);

      return WorkpieceResult.NoError;
    }

    public double GetPitchAngleAtRadius(int AToothIndex, double ARadius, double AZ00)
    {
      // Only the upper bound against Zz is checked; ARadius and AZ00 do not affect the returned
      // PhiBase.
      if (AToothIndex >= Nominals.Zz)
        return double.NaN;
      if (PitchFitResults == null)
        return double.NaN;
      if (PitchFitResults[AToothIndex] == null)
        return double.NaN;
      return PitchFitResults[AToothIndex].PhiBase;
    }

    public double GetPitchPlaneParameter()
    {
      return Z00;
    }

    public double GetPitchHeight(int AToothIndex)
    {
      // No Height is stored for transverse pitch results, and this call always throws.
      throw new NotSupportedException();
    }

    public int PitchParamCount()
    {
      if (PitchFitResults == null)
        return 0;
      return PitchFitResults.Length;
    }

    double IDistancedObject.Dist(IDistancedObject AOtherObject)
    {
      TRotorPitch OtherObject = AOtherObject as TRotorPitch;
      if (OtherObject != null)
        return Math.Abs(Z00 - OtherObject.Z00);
      return double.NaN;
    }

    public IObjectNX CopyObject()
    {
      return new TRotorPitch(this);
    }
  }
}
