/*
 * Evaluates axial pitch of a rotor flank: a surface fit over the measured points feeds
 * RotorMath.AxialTeilungsBerechnung, whose per-tooth results become TGearPitchFitResult entries
 * and whose Phi00 becomes the object's reference parameter. DoBasicEvaluation has to run before
 * DoAdditionalEvaluations and the pitch getters, since they read the PitchFitResults and Phi00 it
 * fills; before that the getters answer NaN or zero. Two such objects are compared through Phi00
 * as an angle.
 */
using System;

using MSXML2;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
  public class TRotorAxialPitch : TRotorFlankPointResultObject, IGetPitchParameter, IDistancedObject, IMeasuringPointsObjectNX
  {
    /// <summary>
    /// One slot per pitch result; a slot stays null where the calculation gave a NaN offset, and
    /// the getters answer NaN for such teeth.
    /// </summary>
    internal TGearPitchFitResult[] PitchFitResults;

    public double Phi00 { get; protected set; }

    public TRotorAxialPitch(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TRotorNominals ARotorNominals, string AName)
      : base(AWorkpiece, AObjectManager, ARotorNominals, AName)
    {
      this._IgnoreUserSectionFlags = true;
    }
    public TRotorAxialPitch(TRotorAxialPitch ASourceObject)
      : base((TRotorFlankPointResultObject)ASourceObject)
    {
      this._IgnoreUserSectionFlags = true;
    }

    protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
    {
      RotorEvaluationMask EvaluationMask = RotorEvaluationMask.False;
      if (_IgnoreUserSectionFlags) EvaluationMask |= RotorEvaluationMask.IgnoreUserSectionFlags;
      TRotorFitResult FitResult = new TRotorFitResult();
      TErrorInfo ErrorInfo = RotorMath.Rotorflaeche2013(Nominals, Nominals, EvaluationMask, _Points, FitResult, FlankDirection.ToRotorFlankDirection(), TInterval.NaN, TInterval.NaN, -1);
      // A failed fit returns here, so PitchFitResults and Phi00 keep whatever they held before.
      if (ErrorInfo.IsNotOK()) return ResultsNode.SetErrorInfo(Workpiece.Logger, ErrorInfo.Message, ErrorInfo.GUID, ErrorInfo.WorkpieceResult);
      double Phi00;
      double AHeight;

      TRotorPitchResult[] rotorPitchResults = RotorMath.AxialTeilungsBerechnung(Nominals, Nominals, _Points, TInterval.NaN, FlankDirection.ToRotorFlankDirection(), FitResult, out Phi00, out AHeight);
      this.Phi00 = Phi00;
      PitchFitResults = new TGearPitchFitResult[rotorPitchResults.Length];
      for (int i = 0; i < rotorPitchResults.Length; i++)
      {
        // Skipped teeth leave a null slot, so the array index stays equal to the index in
        // rotorPitchResults.
        if (rotorPitchResults[i].Offset.IsNaN())
          continue;
        PitchFitResults[i] = new TGearPitchFitResult()
        {
          AxialPitchDeviation = rotorPitchResults[i].TotalPitchDeviation,
          PhiBase = rotorPitchResults[i].Offset,
          Height = rotorPitchResults[i].Height,
        };
      }
      return WorkpieceResult.NoError;
    }
    
    protected override WorkpieceResult DoAdditionalEvaluations()
    {
      // Each enabled 'calculate pitch' task is evaluated at half of Nominals.Dm, with the helix
      // angle, on the fitted slots.
      foreach (IXMLDOMNode CalcPitch in EvaluationNode.GetNodes("tasks/task[@type='calculate pitch']").WhereIsEnabled())
        GalreriaPitch.DoCalculate_Pitch(Workpiece, this, Nominals, PitchFitResults, 0.5 * Nominals.Dm, Nominals.HelixAngle, CalcPitch, TDeviationDirection.Transverse);

      return WorkpieceResult.NoError;
    }

    public double GetPitchPlaneParameter()
    {
      return Phi00;
    }

    public double GetPitchHeight(int AToothIndex)
    {
      // PitchParamCount is 0 while no evaluation has run, so any index, even 0, returns NaN before
      // the array is touched.
      if (AToothIndex >= PitchParamCount() || AToothIndex < 0)
        return double.NaN;
      if (PitchFitResults[AToothIndex] == null)
        return double.NaN;
      return PitchFitResults[AToothIndex].Height;
    }

    public int PitchParamCount()
    {
      if (PitchFitResults == null)
        return 0;
      return PitchFitResults.Length;
    }

    public double GetPitchAngleAtRadius(int AToothIndex, double ARadius, double AZ00)
    {
      if (AToothIndex >= PitchParamCount() || AToothIndex < 0)
        return double.NaN;
      if (PitchFitResults == null)
        return double.NaN;
      if (PitchFitResults[AToothIndex] == null)
        return double.NaN;
      // ARadius and AZ00 do not affect the result; the stored PhiBase of the tooth is returned as
      // is.
      return PitchFitResults[AToothIndex].PhiBase;
    }

    double IDistancedObject.Dist(IDistancedObject AOtherObject)
    {
      TRotorAxialPitch OtherObject = AOtherObject as TRotorAxialPitch;
      if (OtherObject != null)
        return Math.Abs(CommonMath.NormalizeAngle(this.Phi00 - OtherObject.Phi00));
      return double.NaN;
    }

    public IObjectNX CopyObject()
    {
      return new TRotorAxialPitch(this);
    }
  }
}
