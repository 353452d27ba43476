using System;
using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Common;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.RotorPairing
{

  /// <summary>
  /// Common object within an 'CoOperationRotorPairingNX' according to RHD12-09-02-104.
  /// Something like an abstract base class for specific objects within an 'operation' and
  ///   facilitates common behaviour and attributes as ID, evaluation status and commom
  ///   initialization.
  /// </summary>
  public abstract partial class TCommonRootOperationItem
  {
    /// <summary>
    /// The unique id withing the scope of the parent root structure
    /// </summary>
    public int ID { private set; get; }

    /// <summary>
    /// The operation the item belongs to
    /// </summary>
    public CoOperationRotorPairingNX ParentOperation { private set; get; }

    /// <summary>
    /// Evaluation to be done. Gets set in constructor to reflect the abilities of current descendant 
    /// </summary>
    public EvaluationSteps EvaluationStatus { protected set; get; }

    /// <summary>
    /// Additional evaluation node needed for arc lenth correction of axis profiles. Difficult to move
    /// it to ParentOperation as it needs to be available before evaluation of the second member.
    /// </summary>
    protected MSXML2.IXMLDOMNode _EvaluationNode;

    /// <summary>
    /// Additional evaluation node needed for arc lenth correction of axis profiles. Difficult to move
    /// it to ParentOperation as it needs to be available before evaluation of the second member.
    /// </summary>
    public MSXML2.IXMLDOMNode EvaluationNode { 
      protected set { _EvaluationNode = value; }
      get { return _EvaluationNode; }
    }

    /// <summary>
    /// Hyperlink to the related visualization context e.g. to allow position oriented linking from result to graphics.
    /// </summary>
    public string Link { protected set; get; }

    /// <summary>
    /// The root document node for writing results for the current operation item
    /// ('operation_interface_format/results')
    /// </summary>
    public MSXML2.IXMLDOMElement ResultsNode { get; protected set; }

    /// <summary>
    /// Evaluation actions to be implemented/overridden in non-abstract descendants.
    /// </summary>
    protected abstract WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage);

    /// <summary>
    /// Actions prior to any evaluation in non-abstract descendants
    /// </summary>
    /// <param name="AEvaluationStage"></param>
    /// <returns></returns>
    protected virtual WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
    {
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Actions following basic evaluation in non-abstract descendants
    /// </summary>
    /// <returns></returns>
    protected virtual WorkpieceResult DoAdditionalEvaluations()
    {
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Actions for element startup in non-abstract descendants
    /// </summary>
    /// <returns></returns>
    protected virtual WorkpieceResult DoInitEvaluation()
    {
      // Link is an empty string when the results node has no link attribute. An override that
      // skips the base call leaves Link null.
      Link = ResultsNode.GetValue("@link", "");
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Controls evaluation chain. First point of entry for evaluation requests to the current operation item.
    /// </summary>
    /// <param name="AEvaluationStage"></param>
    /// <param name="AStepsDone"></param>
    /// <returns></returns>
    public virtual WorkpieceResult DoEvaluation(EvaluationStage AEvaluationStage, out EvaluationSteps AStepsDone)
    {
      // AStepsDone reports only the steps finished by this call, while EvaluationStatus
      // accumulates them across calls.
      AStepsDone = EvaluationSteps.None;

      // At first check if some rudimentary conditions are met and/or evaluation may go on for sure
      if (EvaluationStatus.HasFlag(EvaluationSteps.Additional))
      {
        // Once Additional is done, a Full request returns at once and preparation does not run
        // again. A Basic request at that point is treated as a downgrade and throws. An Init
        // request falls through and returns at the Init check below.
        if (AEvaluationStage == EvaluationStage.Full)
        {
          return WorkpieceResult.NoError;
        }
        else if (AEvaluationStage == EvaluationStage.Basic)
        {
          throw new Exception("processing error: downgrading of evaluation status " +
                              $"(object: '{ResultsNode.GetNodeName()}' id: '{ID}') " +
                              "{3A4C0BE2-FDBD-4613-856F-AF1F5C23CC91}");
        }
      }

      // Check if current object is initialized (will only once - of course)
      WorkpieceResult lRet;
      if (!EvaluationStatus.HasFlag(EvaluationSteps.Init))
      {
        // Each step sets its flag only after it succeeded, so a failed step is run again on the
        // next call.
        if ((lRet = DoInitEvaluation()).IsNotOK()) return lRet;
        AStepsDone |= EvaluationSteps.Init;
        EvaluationStatus |= EvaluationSteps.Init;
      }

      // check if preparation is to be carried out to detect min nominals and tip diameter ratio or to repeatedly
      // in case of systematic corrections
      if (AEvaluationStage == EvaluationStage.Init)
        return WorkpieceResult.NoError;
      // No flag guards preparation. It runs on every Basic or Full request, even when Basic is
      // already done, so overrides must tolerate being called repeatedly.
      if ((lRet = DoPrepareEvaluation(AEvaluationStage)).IsNotOK()) return lRet;

      // Check basic evaluation
      if (!EvaluationStatus.HasFlag(EvaluationSteps.Basic))
      {
        // The basic result goes through DoBasicEvaluationFinalize first. The Basic flag is set
        // only if the finalized result is OK.
        if ((lRet = DoBasicEvaluationFinalize(DoBasicEvaluation(AEvaluationStage))).IsNotOK()) return lRet;
        AStepsDone |= EvaluationSteps.Basic;
        EvaluationStatus |= EvaluationSteps.Basic;
      }

      // check again as some items may just want to initialized but not want to be evaluated
      if (AEvaluationStage == EvaluationStage.Basic)
        return WorkpieceResult.NoError;

      // Check additional evaluation
      if (!EvaluationStatus.HasFlag(EvaluationSteps.Additional))
      {
        // Reached only for stages other than Init and Basic.
        if ((lRet = DoAdditionalEvaluations()).IsNotOK()) return lRet;
        AStepsDone |= EvaluationSteps.Additional;
        EvaluationStatus |= EvaluationSteps.Additional;
      }

      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Actions to be taken after successful evaluation in non-abstract descendants
    /// </summary>
    /// <param name="APreviousBasicEvaluationResult"></param>
    /// <returns></returns>
    protected virtual WorkpieceResult DoBasicEvaluationFinalize(WorkpieceResult APreviousBasicEvaluationResult)
    {
      // By default the basic result is passed through unchanged.
      return APreviousBasicEvaluationResult;
    }

    /// <summary>
    /// Constructor doing all basic arrangements
    /// </summary>
    /// <param name="AParentOperation"></param>
    /// <param name="AGeneratedbyTaskID"></param>
    /// <param name="AName"></param>
    protected TCommonRootOperationItem(CoOperationRotorPairingNX AParentOperation, int AGeneratedbyTaskID, string AName)
    {
      ParentOperation = AParentOperation;
      ID = AParentOperation.IDManager.GenerateID(GenerateNumberID.TaskID);

      // establish a result node in the corresponding operation node within the interface document with a unique ID 
      ResultsNode = AParentOperation.DataStore.GetNode("operation_interface_format/results").AddElement(AName.ToLower());
      // Every instance appends a new element, named by AName in lower case, under
      // 'operation_interface_format/results'. Its id and tid attributes carry ID and the
      // generating task ID.
      ResultsNode.SetAttributeValue("id", ID);
      ResultsNode.SetAttributeValue("tid", AGeneratedbyTaskID);
    }
  }

  /// <summary>
  /// This is a struct with a List field, so copies share the same deviation list. A null Deviations
  /// list is used for nominal-only shapes.
  /// </summary>
  public struct TRotorSectionDeviationShape
  {
    public Kernel.Rotor.TRotorNominals Nominals;
    public List<RotorPairingMath.TPointDeviation> Deviations;
    public TRotorSectionDeviationShape(Kernel.Rotor.TRotorNominals nom, List<RotorPairingMath.TPointDeviation> deviations)
    {
      Nominals = nom;
      Deviations = deviations;
    }
  }
}
