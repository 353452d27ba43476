/*
 * Joins a right and a left pitch-result object into one pair and records each present side's ID as
 * an attribute of the results node. Evaluating the pair first evaluates each present side. If
 * either side performed steps, the pair's point results are reset before the base evaluation runs.
 * Preparation rejects a pair with no sides, or with a side whose flank direction does not match
 * its slot. Additional evaluations then run each enabled task listed in the evaluation node
 * through GalreriaPitchPair helpers, but only when both sides exist. When an mka_data attribute is
 * present, they instead only stamp the runout task ID onto the feature nodes.
 */
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  /// <summary>
  /// PitchType must supply pitch parameters through IGetPitchParameter, which the runout step uses
  /// via GetPitchPlaneParameter.
  /// </summary>
  public abstract class TCommonPitchPair<PitchType, NominalsType, PointResultType> : TCommonRootPair, ICommonPitchPair, IRootObject where PitchType : TCommonRootPointResultsObject<PointResultType>, IGetPitchParameter where NominalsType : TNominals where PointResultType : IFitPoint
  {
    protected TCommonPitchPair(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, NominalsType ANominals, int AGeneratedbyTaskID, PitchType APitchObjectRight, PitchType APitchObjectLeft, string APoName = "pitch_pair") : base(AWorkpiece, AObjectManager, AGeneratedbyTaskID, APoName)
    {
      Nominals = ANominals;
      // Either side may be null. Only present sides get a "right" or "left" attribute.
      Pitch = new TSideStore<PitchType> { Right = APitchObjectRight, Left = APitchObjectLeft };
      if (Pitch.Right != null)
        ResultsNode.SetAttributeValue("right", Pitch.Right.ID);
      if (Pitch.Left != null)
        ResultsNode.SetAttributeValue("left", Pitch.Left.ID);
    }

    public NominalsType Nominals { get; }
    public TSideStore<PitchType> Pitch { get; }

    /// <summary>
    /// These expose the sides as IRootObject and are null when that side is absent.
    /// </summary>
    public IRootObject Right => Pitch.Right;
    public IRootObject Left => Pitch.Left;

    //====================================================================================================
    #region Evaluation
    //====================================================================================================
    public override WorkpieceResult DoEvaluation(EvaluationStage AEvaluationStatus, out EvaluationSteps AStepsDone)
    {
      // Starting at None means a missing side contributes no steps to the check below.
      EvaluationSteps EvaluationStepsLeft = (EvaluationSteps)EvaluationSteps.None;
      EvaluationSteps EvaluationStepsRight = (EvaluationSteps)EvaluationSteps.None;

      Pitch.Right?.DoEvaluation(AEvaluationStatus, out EvaluationStepsRight);
      Pitch.Left?.DoEvaluation(AEvaluationStatus, out EvaluationStepsLeft);

      // Any step done by either side resets the pair's point results before the base evaluation
      // runs.
      if ((EvaluationStepsLeft | EvaluationStepsRight) != EvaluationSteps.None)
        DoResetEvaluation(ResetEvaluation.PointResults);

      return base.DoEvaluation(AEvaluationStatus, out AStepsDone);
    }
    //--------------------------------------------------
    protected override WorkpieceResult DoInitEvaluation()
    {
      WorkpieceResult WorkpieceResult;

      if ((WorkpieceResult = base.DoInitEvaluation()).IsNotOK())
        return WorkpieceResult;

      // Runs only after the base initialization has succeeded.
      if ((WorkpieceResult = base.DoInit_DetermineEvaluationInfo()).IsNotOK())
        return WorkpieceResult;

      return WorkpieceResult.NoError;
    }
    //--------------------------------------------------
    protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
    {
      WorkpieceResult WorkpieceResult;

      if ((WorkpieceResult = base.DoPrepareEvaluation(AEvaluationStage)).IsNotOK())
        return WorkpieceResult;

      // At least one side is required, so a pair with only one side still passes this check.
      if (Pitch.Left == null && Pitch.Right == null)
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(this.ResultsNode, this.Workpiece?.Logger, $"invalid pair", "{5DE6E5AE-9839-4E18-869D-4CDEADB22E96}", WorkpieceResult.InvalidEvaluationInformation);

      // Each side must sit in the slot matching its flank direction; a swapped left and right
      // object fails here.
      if (Pitch.Left != null && Pitch.Left.FlankDirection != TFlankDirection.Left)
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(this.ResultsNode, this.Workpiece?.Logger, $"invalid pair", "{4EA12FC9-BAC7-4667-A8E6-B40C3FA7486E}", WorkpieceResult.InvalidEvaluationInformation);

      if (Pitch.Right != null && Pitch.Right.FlankDirection != TFlankDirection.Right)
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(this.ResultsNode, this.Workpiece?.Logger, $"invalid pair", "{DFE44887-D014-4D11-BF75-7B11199F6009}", WorkpieceResult.InvalidEvaluationInformation);

      return WorkpieceResult.NoError;
    }
    //--------------------------------------------------
    protected override WorkpieceResult DoAdditionalEvaluations()
    {
      // In this branch only the tid attribute is set on each feature. If no runout task exists,
      // the tid becomes -1.
      if (this.ResultsNode.GetAttributeValue("mka_data").Length > 0) // for compatibility with old mka imports only
      {
        int runoutTaskID = EvaluationNode.GetValue("tasks/task[@type='calculate runout']/@tid", -1);
        foreach (IXMLDOMNode Node in this.ResultsNode.GetNodes("feature"))
          Node.SetAttributeValue("tid", runoutTaskID);
      }
      else
      {
        // Every task below needs both sides, so a single-sided pair finishes with NoError and
        // calculates nothing.
        if (Pitch.Left == null || Pitch.Right == null)
          return WorkpieceResult.NoError;

        // tooth thickness
        foreach (IXMLDOMNode TaskNode in this.EvaluationNode.GetNodes("tasks/task[@type='calculate tooth_thickness']").WhereIsEnabled())
        {
          GalreriaPitchPair.DoCalculateTooththickness(TaskNode, this, this.Nominals, this.Pitch.Left, this.Pitch.Right);
        }

        // gap thickness
        foreach (IXMLDOMNode TaskNode in this.EvaluationNode.GetNodes("tasks/task[@type='calculate gap_thickness']").WhereIsEnabled())
        {
          GalreriaPitchPair.DoCalculateGapthickness(TaskNode, this, this.Nominals, this.Pitch.Left, this.Pitch.Right);
        }

        // single ball
        foreach (IXMLDOMNode TaskNode in this.EvaluationNode.GetNodes("tasks/task[@type='calculate measurement_over_ball_single']").WhereIsEnabled())
        {
          GalreriaPitchPair.DoCalculateMeasurementOverBallSingle(TaskNode, this, this.Nominals);
        }

        // double balls
        foreach (IXMLDOMNode TaskNode in this.EvaluationNode.GetNodes("tasks/task[@type='calculate measurement_over_ball_double']").WhereIsEnabled())
        {
          GalreriaPitchPair.DoCalculateMeasurementOverBallDouble(TaskNode, this, this.Nominals);
        }

        // double pins
        foreach (IXMLDOMNode TaskNode in this.EvaluationNode.GetNodes("tasks/task[@type='calculate measurement_over_pins_double']").WhereIsEnabled())
        {
          GalreriaPitchPair.DoCalculateMeasurementOverPinsDouble(TaskNode, this, this.Nominals);
        }

        // runout
        var runoutNodes = this.EvaluationNode.GetNodes("tasks/task[@type='calculate runout']").WhereIsEnabled();
        // Stays zero when the right side has no external transformation.
        TVector3D translation = TVector3D.Zero;
        if (Pitch.Right.ExtTransformation != null)
        {
          // The z value is the midpoint of the two pitch-plane parameters, so 10 and 14 give 12.
          // It is mapped back through the right side's inverse transformation once, before any
          // runout task runs.
          translation = Pitch.Right.ExtTransformation.InversTransform(new TVector3D(0.0, 0.0, 0.5 * (Pitch.Right.GetPitchPlaneParameter() + Pitch.Left.GetPitchPlaneParameter())));
        }
        foreach (IXMLDOMNode TaskNode in runoutNodes)
        {
          // Passed by ref, so any change a runout task makes to translation is seen by the runout
          // tasks after it.
          GalreriaPitchPair.DoCalculateRunout(TaskNode, this, this.Nominals, ref translation);
        }

        // base tangent length
        foreach (IXMLDOMNode TaskNode in this.EvaluationNode.GetNodes("tasks/task[@type='calculate base_tangent_length']").WhereIsEnabled())
        {
          GalreriaPitchPair.DoCalculateBaseTangentLength(TaskNode, this, this.Nominals);
        }
      }
      // Reached in both branches; the helpers' outcomes do not change this result.
      return WorkpieceResult.NoError;
    }
    #endregion Evaluation
  }
}
