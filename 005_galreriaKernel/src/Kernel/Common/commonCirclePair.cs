/*
 * Groups a tip circle and a root circle into one pair and derives the pair's mean height from
 * them. The prepare stage rejects the pair when both circles are missing or when a circle sits in
 * the wrong slot for its location. The basic evaluation stage then averages the two circles' Z00
 * values into Z00 and writes the result to the results node as "z00". In both stages the base
 * class runs first, and a failure there ends the stage.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  /// <summary>
  /// Class TCommonCirclePair
  /// </summary>
  public class TCommonCirclePair : TCommonRootPair, ICommonCirclePair
  {
    public TCommonCircle TipCircle { get; }
    public TCommonCircle RootCircle { get; }

    /// <summary>
    /// mean height of both circles
    /// </summary>
    public double Z00 { get; private set; }

    /// <summary>
    /// Either circle may be null here; whether the pair is usable is checked in
    /// DoPrepareEvaluation, not at construction.
    /// </summary>
    public TCommonCirclePair(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, int AGeneratedbyTaskID, TCommonCircle ARootCircle, TCommonCircle ATipCircle)
      : base(AWorkpiece, AObjectManager, AGeneratedbyTaskID, "circle_pair")
    {
      RootCircle = ARootCircle;
      TipCircle = ATipCircle;
    }

    protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
    {
      WorkpieceResult result = WorkpieceResult.NoError;

      // The base preparation must succeed before the pair's own checks run, and its failure result
      // is passed on unchanged.
      if ((result = base.DoPrepareEvaluation(AEvaluationStage)).IsNotOK())
        return result;

      // at least one circle must be set
      if (this.TipCircle == null && this.RootCircle == null)
        return this.ResultsNode.SetErrorInfo(((TCommonRootStructure)this.Workpiece)?.Logger, "invalid pair", "{126092C8-EADF-4D17-B747-63E361E969A2}", WorkpieceResult.InvalidEvaluationInformation);

      // A circle passed in the wrong slot, such as a root circle given as ATipCircle, fails here
      // even when the other slot is valid.
      if (this.TipCircle != null && this.TipCircle.CirclePosition != TCircleLocation.Tip)
        return this.ResultsNode.SetErrorInfo(((TCommonRootStructure)this.Workpiece)?.Logger, "invalid pair", "{D289F380-7080-433F-94F3-C0F1653E0324}", WorkpieceResult.InvalidEvaluationInformation);

      if (this.RootCircle != null && this.RootCircle.CirclePosition != TCircleLocation.Root)
        return this.ResultsNode.SetErrorInfo(((TCommonRootStructure)this.Workpiece)?.Logger, "invalid pair", "{EB879AFC-B2A1-4012-9E78-AAF697233A17}", WorkpieceResult.InvalidEvaluationInformation);

      return WorkpieceResult.NoError;
    }

    protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
    {
      WorkpieceResult result = WorkpieceResult.NoError;

      if ((result = base.DoBasicEvaluation(AEvaluationStage)).IsNotOK())
        return result;

      // A missing circle puts NaN into the array given to MeanIgnoreNaN. For example, a tip Z00 of
      // 10 and a root Z00 of 4 give 7.
      this.Z00 = new double[] { this.TipCircle?.Z00 ?? double.NaN, RootCircle?.Z00 ?? double.NaN }.MeanIgnoreNaN();
      this.ResultsNode.SetValue("z00", this.Z00);
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// These expose the typed circles to the interface as plain IRootObject values, and they are
    /// null when the matching circle was not given.
    /// </summary>
    public IRootObject Tip => TipCircle;
    public IRootObject Root => RootCircle;
  }
}
