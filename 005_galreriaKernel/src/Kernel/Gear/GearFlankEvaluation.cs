/*
 * Provides the shared base for gear flank evaluations, holding the gear nominals and the flank
 * they apply to. Initialization asks the workpiece for the flank direction and evaluation node,
 * then reads the evaluation info. Copying points turns each measuring point into a result point,
 * transforms it and may scale it by a volumetric correction.
 */
using System;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
  public abstract class TGearFlankEvaluation : 
    TCommonRootPointResultsObject<TInvolutePointResult>
  {
    protected TGearNominals Nominals { get; private set; }

    public TGearNominals NominalsInfo => this.Nominals;

    /// <summary>
    /// Depends on FlankDirection, so it is only meaningful after DoInitEvaluation has set the
    /// direction.
    /// </summary>
    protected TGearFlankNominals FlankNominals => this.Nominals.Flanks[this.FlankDirection];

    public TFlankDirection FlankDirection { get; protected set; }

    protected TGearFlankEvaluation(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TGearNominals ANominals, string AName)
      : base(AWorkpiece, AObjectManager, AName)
    {
      this.Nominals = ANominals;
    }

    protected TGearFlankEvaluation(TGearFlankEvaluation ASourceObject)
      : base((TCommonRootPointResultsObject<TInvolutePointResult>) ASourceObject)
    {
      this.Nominals = ASourceObject.Nominals;
    }

    protected override WorkpieceResult DoInitEvaluation()
    {
      WorkpieceResult workpieceResult;
      if ((workpieceResult = base.DoInitEvaluation()).IsNotOK())
        return workpieceResult;
      TFlankDirection ADirection;
      // Fills the inherited evaluation node directly together with the flank direction.
      if ((workpieceResult = GalreriaWorkpiece.GetObjectEvalInfo(this, out ADirection, out this._EvaluationNode)).IsNotOK())
        return workpieceResult;
      this.FlankDirection = ADirection;
      if ((workpieceResult = this.DoInit_ReadEvaluationInfo()).IsNotOK())
        return workpieceResult;
      return WorkpieceResult.NoError;
    }

    protected override WorkpieceResult DoCopyPoints(ITransformation ATransformation)
    {
      // When the results carry non-empty mka_data, copying is skipped and any existing points are
      // kept.
      if (this.ResultsNode.GetAttributeValue("mka_data", "", (XMLDOMNamespace) null).Length > 0)
        return WorkpieceResult.NoError;
      WorkpieceResult workpieceResult;
      if ((workpieceResult = base.DoCopyPoints(ATransformation)).IsNotOK())
        return workpieceResult;
      // NaN stands for no correction; only a CoGearNX workpiece supplies a value.
      double num = double.NaN;
      if (this.Workpiece is CoGearNX workpiece)
        num = workpiece.Nominals.VolumetricCorrection;
      // The array is sized to the measuring points, so later evaluations see one result per
      // measured point.
      Array.Resize<TInvolutePointResult>(ref this._Points, this.MeasuringPoints.Count);
      for (int index = 0; index < this.MeasuringPoints.Count; ++index)
      {
        this._Points[index] = new TInvolutePointResult(this.MeasuringPoints[index]);
        this._Points[index].XYZ = ATransformation.Transform(this._Points[index].XYZ);
        if (num.IsDoubleFinite())
          this._Points[index].XYZ += num * this._Points[index].XYZ;
        // Keeps a separate copy of the transformed and corrected position.
        this._Points[index].TransformedXYZ = new TVector3D(this._Points[index].XYZ);
      }
      return WorkpieceResult.NoError;
    }
  }
}
