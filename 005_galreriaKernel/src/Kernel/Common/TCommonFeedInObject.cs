/*
 * Computes a feed-in angle, phi0, for one flank from the object's measured points and the gear
 * nominals. It then writes the counting number used and the normalized angle into the results
 * node. Initialization first obtains the flank direction and evaluation node from the workpiece,
 * then reads the counting number from the node's options. Basic evaluation depends on both values
 * having been set there.
 */
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  internal class TCommonFeedInObject<BaseNominalsType> : TCommonPointResultsObject where BaseNominalsType : TNominals
  {
    private readonly BaseNominalsType _Nominals;
    private TFlankDirection _FlankDirection;
    /// <summary>
    /// Defaults to 1. Initialization overwrites it from the "counting_no" option and rejects any
    /// value below 1.
    /// </summary>
    private int _PresetNo;

    public TCommonFeedInObject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, BaseNominalsType ANominals, string AName = "feed_in") : base(AWorkpiece, AObjectManager, AName)
    {
      _Nominals = ANominals;
      _PresetNo = 1;
    }

    //====================================================================================================
    #region Evaluation
    //====================================================================================================
    protected override WorkpieceResult DoInitEvaluation()
    {
      WorkpieceResult WorkpieceResult;

      if ((WorkpieceResult = base.DoInitEvaluation()).IsNotOK())
        return WorkpieceResult;

      // Must come before reading the options, because that step reads EvaluationNode, which this
      // call sets along with _FlankDirection.
      if ((WorkpieceResult = GalreriaWorkpiece.GetObjectEvalInfo(this, out _FlankDirection, out _EvaluationNode)).IsNotOK())
        return WorkpieceResult;

      if ((WorkpieceResult = DoInit_ReadEvaluationInfo()).IsNotOK())
        return WorkpieceResult;

      return WorkpieceResult.NoError;
    }
    //--------------------------------------------------
    protected override WorkpieceResult DoInit_ReadEvaluationInfo()
    {
      WorkpieceResult WorkpieceResult;

      if ((WorkpieceResult = base.DoInit_ReadEvaluationInfo()).IsNotOK())
        return WorkpieceResult;

      IXMLDOMNode OptionsNode = this.EvaluationNode.GetNode("options");
      // If the option is absent, the counting number stays 1.
      this._PresetNo = DOMDatastore.GetOption(OptionsNode, "counting_no", 1);
      // For example, a counting_no of 0 or -2 fails initialization with
      // InvalidEvaluationInformation.
      if (this._PresetNo < 1)
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(this.ResultsNode, this.Workpiece?.Logger, $"invalid counting_no: '{_PresetNo}'", "{EFA9917E-0121-4941-BFA8-41B9CE480D3F}", WorkpieceResult.InvalidEvaluationInformation);

      return WorkpieceResult.NoError;
    }
    //--------------------------------------------------
    protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
    {
      double phi0 = _Nominals.CalculateFeedin(_Points, _FlankDirection, _PresetNo);
      // A NaN result writes only error info; neither counting_no nor phi0 is stored.
      if (CommonMath.IsNaN(phi0))
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(this.ResultsNode, this.Workpiece?.Logger, $"feed-in calculation failed, invalid phi0", "{25799969-F906-41AC-AA54-095502C2D05C}", WorkpieceResult.EvaluationError);

      ResultsNode.SetValue("counting_no", this._PresetNo);
      // Stored normalized with ASigned false, so the unsigned form is kept rather than a signed
      // one.
      ResultsNode.SetValue("phi0", CommonMath.NormalizeAngle(phi0, ASigned: false));

      return WorkpieceResult.NoError;
    }
    #endregion Evaluation

  }
}
