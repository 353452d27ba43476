/*
 * Base class for evaluating one flank of a worm: it holds the worm nominals and selects the
 * nominals for the active flank through FlankDirection. Initialisation first runs the base step
 * and then asks the workpiece which flank and XML evaluation node this object belongs to. Only
 * after that does it read the evaluation options. DoCopyPoints builds the transformed point
 * results, and a reset with the TransformationInfo flag discards them again.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Worm
{
  using System;
  using Common;
  using Zenlelio.DortaRa.InvoluteNX.Common;
  using Kernel.KernelMathLayer;
  using Kernel.Rotor;
  using MSXML2;

  public abstract class TWormFlankEvaluation : TCommonRootPointResultsObject<TWormPointResult>
  {
    #region protected fields

    /// <summary>
    /// Set once by each constructor; every flank lookup below goes through it.
    /// </summary>
    protected TWormNominals Nominals;

    #endregion protected fields

    #region protected properties

    /// <summary>
    /// Only valid once FlankDirection has been assigned in DoInitEvaluation, because the flank
    /// collection is indexed by that direction.
    /// </summary>
    protected TWormFlankNominals FlankNominals => Nominals.Flanks[FlankDirection];

    #endregion protected properties

    #region public properties

    public TFlankDirection FlankDirection { get; protected set; }

    #endregion public properties

    #region constructor

    protected TWormFlankEvaluation(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TWormNominals ANominals, string AName)
      : base(AWorkpiece, AObjectManager, AName) => Nominals = ANominals;

    protected TWormFlankEvaluation(TWormFlankEvaluation ASourceObject)
      : base(ASourceObject) => Nominals = ASourceObject.Nominals;

    #endregion constructor

    #region protected functions

    /// <summary>
    /// The order matters: FlankDirection and _EvaluationNode must be set before
    /// DoInit_ReadEvaluationInfo, which reads options from the evaluation node.
    /// </summary>
    protected override WorkpieceResult DoInitEvaluation()
    {
      WorkpieceResult Result;
      if ((Result = base.DoInitEvaluation()).IsNotOK())
        return Result;
      TFlankDirection GearFlank;
      if ((Result = GalreriaWorkpiece.GetObjectEvalInfo(this, out GearFlank, out _EvaluationNode)).IsNotOK())
        return Result;
      FlankDirection = GearFlank;
      if ((Result = DoInit_ReadEvaluationInfo()).IsNotOK())
        return Result;
      return default(WorkpieceResult);
    }

    protected override WorkpieceResult DoCopyPoints(ITransformation ATransformation)
    {
      WorkpieceResult Result;
      if ((Result = base.DoCopyPoints(ATransformation)).IsNotOK())
        return Result;
      // Sized to exactly one result per measuring point, so a previous larger array is truncated.
      Array.Resize(ref _Points, MeasuringPoints.Count);
      for (int i = 0; i < MeasuringPoints.Count; i++)
      {
        _Points[i] = new TWormPointResult(MeasuringPoints[i]);
        // XYZ is overwritten with the transformed position, and TransformedXYZ receives a new
        // vector built from that same value.
        _Points[i].XYZ = ATransformation.Transform(_Points[i].XYZ);
        _Points[i].TransformedXYZ = new TVector3D(_Points[i].XYZ);
      }
      return default(WorkpieceResult);
    }

    #endregion protected functions

    #region public functions

    public override WorkpieceResult DoResetEvaluation(ResetEvaluation AResetEvaluation)
    {
      WorkpieceResult Result;
      if ((Result = base.DoResetEvaluation(AResetEvaluation)).IsNotOK())
        return Result;
      // Other reset flags are left to the base class; only a transformation reset drops the points
      // and sets the transformation status back to None.
      if (AResetEvaluation.HasFlag(ResetEvaluation.TransformationInfo))
      {
        _Points = null;
        PointTransformationStatus = PointTransformationSteps.None;
      }
      return default(WorkpieceResult);
    }

    #endregion public functions
  }
}
