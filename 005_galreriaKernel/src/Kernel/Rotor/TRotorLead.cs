/*
 * Evaluates rotor lead: points are sorted in lead mode and filtered as projected lead, lead range
 * definitions are read against the face width, and the active test range is built from them.
 * DoInit_ReadEvaluationInfo has to run before DoGetActiveTestRange, which looks up the base range
 * in RangeDefinitions.
 */
using System;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
  public class TRotorLead : TRotorSurfacePointObject, IMeasuringPointsObjectNX
  {
    protected TLeadRangeDefinitions RangeDefinitions;

    public TRotorLead(TCommonRootWorkpiece AWorkpiece,
                      TObjectManager<TCommonRootObject> AObjectManager,
                      TRotorNominals ARotorNominals,
                      string AName)
      : base(AWorkpiece, AObjectManager, ARotorNominals, AName)
    {
      this._IgnoreUserSectionFlags = true;
    }
    public TRotorLead(TRotorLead ASourceObject)
      : base((TRotorSurfacePointObject)ASourceObject)
    {
      this._IgnoreUserSectionFlags = true;
    }

    protected override WorkpieceResult DoSortPoints()
    {
      _Points.SortPoints(ElementMode.Lead, Charakteristic);
      return WorkpieceResult.NoError;
    }

    protected override void DoSetBogen()
    {
      _Points.SetBogen(FilterMode.fmFilterProjectedLead, Nominals, Nominals);
    }

    protected override WorkpieceResult DoInit_ReadEvaluationInfo()
    {
      WorkpieceResult Result;
      if ((Result = base.DoInit_ReadEvaluationInfo()).IsNotOK()) return Result;
      RangeDefinitions = new TLeadRangeDefinitions(Nominals.FaceWidth);
      // A read failure replaces the base result with HandleError's result; otherwise the base
      // result is returned.
      if (!RangeDefinitions.ReadRanges(EvaluationNode)) Result = HandleError(RangeDefinitions);
      return Result;
    }

    protected override WorkpieceResult DoGetActiveTestRange(out TInterval ARadius, out TInterval AMainHeight)
    {
      // Both outputs stay null on every early error return.
      ARadius = null;
      AMainHeight = null;
      
      TLeadRangeDefinition DefinitionOfSpecificRange = RangeDefinitions.Find(item => item.Type == RangeSpecific.Base);
      if (DefinitionOfSpecificRange == null)
        return ResultsNode.SetErrorInfo(Workpiece?.Logger, "missing evaluation_main_range", "{DBD31C03-20D4-464A-90B7-F0D3B446BA25}", WorkpieceResult.EvaluationError);

      // The radial range comes from the root and tip radii, spread by half its own length; it is
      // not read from the range definitions.
      ARadius = new TInterval(Nominals.RootRadius, Nominals.TipRadius);
      ARadius.Spread(ARadius.Length / 2);
      // Intervals no longer than 1e-13 count as empty.
      if (ARadius.Length <= 0.0000000000001)
        return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_main_range", "{70EB22B9-D3E0-4166-936F-2A1E3585FD46}", WorkpieceResult.EvaluationError);

      // The axial height range is the Z interval of the base range definition.
      AMainHeight = new TInterval(DefinitionOfSpecificRange.Z.Start, DefinitionOfSpecificRange.Z.End);
      if (AMainHeight.Length <= 0.0000000000001)
        return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_main_range", "{451C9E95-0405-4305-A154-FDA8C4DED0FC}", WorkpieceResult.EvaluationError);

      return WorkpieceResult.NoError;
    }

    public IObjectNX CopyObject()
    {
      return new TRotorLead(this);
    }
  }
}
