/*
 * Evaluates rotor profile: points are filtered as projected shape, profile range definitions are
 * read from the evaluation node, and the diameter interval of the base range sets the active
 * radial range, with no axial limit. Unlike the lead and pitch objects, the ignore-user-section
 * flag is cleared here.
 */
using System;

using MSXML2;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
  public class TRotorProfile : TRotorSurfacePointObject, IMeasuringPointsObjectNX
  {
    protected TProfileRangeDefinitions RangeDefinitions;

    public TRotorProfile(TCommonRootWorkpiece AWorkpiece,
                         TObjectManager<TCommonRootObject> AObjectManager,
                         TRotorNominals ARotorNominals,
                         string AName)
      : base(AWorkpiece, AObjectManager, ARotorNominals, AName)
    {
      this._IgnoreUserSectionFlags = false;
    }

    public TRotorProfile(TRotorProfile ASourceObject)
      : base((TRotorSurfacePointObject)ASourceObject)
    {
      this._IgnoreUserSectionFlags = false;
    }

    private double GetReferencePosition(IXMLDOMNode ASourceNode) 
    {
      // Falls back to Nominals.Dm when the node has no value attribute.
      return ASourceNode.GetAttributeValue("value", Nominals.Dm);
    }

    private double GetLengthFactor() 
    {
      return 2.0d / 4.0d;
    }

    private double ConvertModelBaseToDiameter(double ADiameter) 
    {
      return ADiameter;
    }

    private TInterval GetInterval(IXMLDOMNode ASourceNode, TProfileRangeDefinition ARangeDefinition, bool ADefaultIsExtension)
    {
      // Without a node the range definition supplies the interval, its extension or its main D
      // range depending on ADefaultIsExtension; a null definition gives null.
      if (ASourceNode == null)
      {
        if (ADefaultIsExtension)
          return ARangeDefinition?.D_Extension;
        return ARangeDefinition?.D;
      }
      IXMLDOMNode IntervalNode = ASourceNode.GetNode("interval");
      // Reads df and da from the child interval node; a missing attribute leaves that bound NaN.
      return new TInterval(IntervalNode.GetAttributeValue("df", double.NaN), IntervalNode.GetAttributeValue("da", double.NaN));
    }

    protected override WorkpieceResult DoInit_ReadEvaluationInfo()
    {
      WorkpieceResult Result;
      if ((Result = base.DoInit_ReadEvaluationInfo()).IsNotOK()) return Result;
      RangeDefinitions = new TProfileRangeDefinitions();
      // A failed read hands the definitions to HandleError, whose result is returned instead of
      // the base result.
      if (!RangeDefinitions.ReadRanges(EvaluationNode)) Result = HandleError(RangeDefinitions);
      return Result;
    }

    protected override WorkpieceResult DoGetActiveTestRange(out TInterval ARadius, out TInterval AMainHeight)
    {
      ARadius = null;
      AMainHeight = null;

      TProfileRangeDefinition DefinitionOfSpecificRange = RangeDefinitions.Find(item => item.Type == RangeSpecific.Base);
      if (DefinitionOfSpecificRange == null)
        return ResultsNode.SetErrorInfo(Workpiece?.Logger, "missing evaluation_main_range", "{885CE484-06B6-48AA-A62A-CD194041AD65}", WorkpieceResult.EvaluationError);

      // The base range stores diameters; halving gives radii, e.g. D from 40 to 60 becomes a
      // radius range of 20 to 30.
      ARadius = new TInterval(DefinitionOfSpecificRange.D.Start / 2.0d, DefinitionOfSpecificRange.D.End / 2.0d);
      // NaN bounds or a radial length of 0.0001 or less are rejected.
      if (ARadius.IsNaN || ARadius.Length <= 0.0001)
        return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_main_range", "{D5832494-65AF-449C-8649-25D5E30E2792}", WorkpieceResult.EvaluationError);

      // The whole height is active, since profile evaluation sets no axial limit.
      AMainHeight = TInterval.Infinity;
      return WorkpieceResult.NoError;
    }

    protected override void DoSetBogen() 
    {
      _Points.SetBogen(FilterMode.fmFilterProjectedShape, Nominals, Nominals);
    }

    public IObjectNX CopyObject()
    {
      return new TRotorProfile(this);
    }
  }
}
