/*
 * Evaluates axial pitch for one gear flank by fitting the flank's measured points tooth by tooth.
 * Preparation reads an optional harmonic-correction diameter and clears point results when it is
 * set. Basic evaluation fixes the radial test range and decides whether harmonic correction is
 * usable. It then fits per-tooth pitch results and a shared plane angle and height, which the
 * pitch tasks and accessors read later. The accessors return NaN rather than throw when an index
 * is out of range or no fit exists.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using MSXML2;
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
  public class TGearAxialPitch : TGearFlankEvaluation, IMeasuringPointsObjectNX, IGetPitchParameter, IDistancedObject
  {
    /// <summary>
    /// Radius for harmonic correction: the flank's R0 unless an option diameter is given, and never
    /// below the base radius.
    /// </summary>
    private double _Rh;
    private bool _IsHarmonicCorrection;
    private TGearHarmonicCache _Harmonics;

    public TGearPitchFitResult[] PitchFitResults { get; private set; }

    public double ZRef { get; private set; }

    public double Phi00 { get; private set; }

    public TGearAxialPitch(
      TCommonRootWorkpiece AWorkpiece,
      TObjectManager<TCommonRootObject> AObjectManager,
      TGearNominals AGearNominals)
      : base(AWorkpiece, AObjectManager, AGearNominals, "axial_pitch")
    {
    }

    public TGearAxialPitch(TGearAxialPitch ASourceObject)
      : base((TGearFlankEvaluation) ASourceObject)
    {
    }

    protected override WorkpieceResult DoPrepareEvaluation(
      EvaluationStage AEvaluationStage)
    {
      WorkpieceResult workpieceResult;
      if ((workpieceResult = base.DoPrepareEvaluation(AEvaluationStage)).IsNotOK())
        return workpieceResult;
      IXMLDOMNode node = this.EvaluationNode.GetNode("options");
      // Defaults are restored on every preparation, so removing the option switches the correction
      // off again.
      this._IsHarmonicCorrection = false;
      this._Rh = this.FlankNominals.R0;
      string option = DOMDatastore.GetOption(node, "harmonic_correction", (string) null);
      if (!string.IsNullOrEmpty(option))
      {
        this._IsHarmonicCorrection = true;
        double diameterFromString = this.FlankNominals.GetDiameterFromString(option);
        if (!CommonMath.IsNaN(diameterFromString))
          this._Rh = diameterFromString * 0.5;
        if (this._Rh < this.Nominals.Rb)
        {
          this._Rh = this.Nominals.Rb;
          // The radius is clamped and the error is recorded with NoError, so preparation goes on.
          this.ResultsNode.SetErrorInfo<WorkpieceResult>(this.Workpiece?.Logger, "Harmonic diameter below base diameter!", "{BBE68CAE-7CCB-4D72-BB96-F337462582FE}", WorkpieceResult.NoError);
        }
        // The harmonic radius changes the fit, so point results are dropped and must be rebuilt
        // before evaluation.
        this.DoResetEvaluation(ResetEvaluation.PointResults);
      }
      return workpieceResult;
    }

    protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
    {
      WorkpieceResult workpieceResult = this.DoGetActiveTestRange(out TInterval ARadius, out TInterval AMainHeight);
      if (workpieceResult != WorkpieceResult.NoError)
        return workpieceResult;
      IXMLDOMNode nodeExt = (this.ResultsNode as IXMLDOMNode).GetNodeExt("info[@name='harmonic_correction']", true, true);
      // "off" is written first and is only overwritten below when correction is enabled.
      nodeExt.SetAttributeValue("value", "off", (XMLDOMNamespace) null);
      if (this._IsHarmonicCorrection)
      {
        this._Harmonics = this.Nominals.GetHarmonics(this.Workpiece, this.ExtTransformation)[this.FlankDirection];
        if (this._Harmonics.Harmonics_RadiusBase.NoEccentric)
          this.Workpiece.Logger.Warn("Gear-Axialpitch: 3D-bestfit calculation for radiusbase without eccentric part due to distribution of profile data {5B207DE1-756B-43F6-9BD3-820457417B24}");
        if (this._Harmonics.Harmonics_BetaBase.NoEccentric)
          this.Workpiece.Logger.Warn("Gear-Axialpitch: 3D-bestfit calculation for helix angle without eccentric part due to distribution of lead data {1F307A95-EAA2-4F01-8014-4D309F2C62D4}");
        // Correction is dropped only when both harmonic sets are invalid; if just one lacks its
        // eccentric part, the fit runs with "average_parameter".
        if (!this._Harmonics.Harmonics_RadiusBase.IsValid() && !this._Harmonics.Harmonics_BetaBase.IsValid())
        {
          this._IsHarmonicCorrection = false;
          nodeExt.SetAttributeValue("value", "no", (XMLDOMNamespace) null);
          if (AEvaluationStage == EvaluationStage.Full)
            this.Workpiece.Logger?.Warn(string.Concat("pitch id: '", this.ID.ToString(), "' harmonic correction is enabled but invalid"));
        }
        else if (this._Harmonics.Harmonics_RadiusBase.NoEccentric || this._Harmonics.Harmonics_BetaBase.NoEccentric)
          nodeExt.SetAttributeValue("value", "average_parameter", (XMLDOMNamespace) null);
        else
          nodeExt.SetAttributeValue("value", "yes", (XMLDOMNamespace) null);
      }
      // Point statuses are cleared before the fit so that it sets them from scratch.
      this._Points.ResetStatus<TInvolutePointResult>(0U);
      this.PitchFitResults = KernelMath2.AxialTeilungsBerechnung(this.FlankNominals, this._Points, ARadius, this.FlankDirection, this._Harmonics, this._IsHarmonicCorrection, this._Rh, out double phi00, out double zRef);
      this.ZRef = zRef;
      this.Phi00 = phi00;
      return WorkpieceResult.NoError;
    }

    protected override WorkpieceResult DoAdditionalEvaluations()
    {
      foreach (IXMLDOMNode tNode in this.EvaluationNode.GetNodes("tasks/task[@type='calculate pitch']").WhereIsEnabled())
        GalreriaPitch.DoCalculate_Pitch(this.Workpiece, this, this.Nominals, this.PitchFitResults, this.Nominals.R0, this.Nominals.HelixAngle, tNode, TDeviationDirection.Axial);
      return WorkpieceResult.NoError;
    }

    public override WorkpieceResult DoResetEvaluation(
      ResetEvaluation AResetEvaluation)
    {
      WorkpieceResult workpieceResult;
      if ((workpieceResult = base.DoResetEvaluation(AResetEvaluation)).IsNotOK())
        return workpieceResult;
      if (AResetEvaluation.HasFlag(ResetEvaluation.PointResults))
      {
        // Dropping the points and their transformation status makes the next evaluation copy and
        // transform the measured points again.
        this._Points = (TInvolutePointResult[]) null;
        this.PointTransformationStatus = PointTransformationSteps.None;
      }
      return WorkpieceResult.NoError;
    }

    protected override void DoStorePoints(bool AStoreAllPoints)
    {
      int length = this._Points.Length;
      // The point count is always written; single points are written only when all points are to
      // be stored.
      IXMLDOMNode resultsNode = this.ResultsNode.AddElement("measuring_points", (XMLDOMNamespace) null).SetAttributeValue("pointscount", length);
      if (!AStoreAllPoints)
        return;
      for (int index = 0; index < length; ++index)
      {
        TInvolutePointResult point = this._Points[index];
        // d is the nominal diameter, twice the nominal radius, and h is the point's Zeta value.
        resultsNode.AddElement("point", (XMLDOMNamespace) null).SetAttributeValue("x", point.OriginalXYZ.X).SetAttributeValue("y", point.OriginalXYZ.Y).SetAttributeValue("z", point.OriginalXYZ.Z).SetAttributeValue("rT", point.TasterRadius).SetAttributeValue("d", point.NominalXYZ.Radius * 2.0).SetAttributeValue("h", point.Zeta).SetAttributeValue("status", ((TPointStatus) point).Status.ToString(), (XMLDOMNamespace) null);
      }
    }

    protected WorkpieceResult DoGetActiveTestRange(
      out TInterval ARadius,
      out TInterval AMainHeight)
    {
      // Height is unbounded, so only the radial range limits the test range.
      AMainHeight = new TInterval(double.NegativeInfinity, double.PositiveInfinity);
      ARadius = new TInterval(this.Nominals.RootRadius, this.Nominals.TipRadius);
      ARadius.Normalize();
      // The root-to-tip interval is ordered, then widened with Spread by half its length; the
      // length check is made on the widened interval.
      ARadius.Spread(ARadius.Length / 2.0);
      if (ARadius.Length <= 1E-13)
        return this.ResultsNode.SetErrorInfo<WorkpieceResult>(this.Workpiece?.Logger, "invalid evaluation_main_range", "{CF682834-4DE8-486D-BADF-904A45CD523F}", WorkpieceResult.InvalidNominalParameter);
      return WorkpieceResult.NoError;
    }

    public double GetPitchAngleAtRadius(int AToothIndex, double ARadius, double AZ00)
    {
      // PitchParamCount is 0 when no fit exists, so the range test also rejects every index before
      // the fit has run.
      if (AToothIndex >= this.PitchParamCount() || AToothIndex < 0 || this.PitchFitResults == null)
        return double.NaN;
      TGearPitchFitResult pitchFitResult = this.PitchFitResults[AToothIndex];
      if (pitchFitResult == null)
        return double.NaN;
      // Uses the tooth's fitted base angle, base radius and base helix angle together with the
      // caller's reference height.
      return InvoluteMath.GetPhiAtRadius(ARadius, pitchFitResult.PhiBase, pitchFitResult.RadiusBase, pitchFitResult.BetaBase, AZ00, this.FlankDirection, this.Nominals.NominalOrientation);
    }

    public double GetPitchPlaneParameter() => this.Phi00;

    public double GetPitchHeight(int AToothIndex)
    {
      if (AToothIndex >= this.PitchParamCount() || AToothIndex < 0)
        return double.NaN;
      // A null entry for a tooth gives NaN, the same as an out-of-range index.
      return this.PitchFitResults[AToothIndex]?.Height ?? double.NaN;
    }

    public int PitchParamCount() => this.PitchFitResults != null ? this.PitchFitResults.Length : 0;

    /// <summary>
    /// Only other axial pitch objects are comparable; their distance is the absolute, normalized
    /// difference of their Phi00 angles.
    /// </summary>
    double IDistancedObject.Dist(IDistancedObject AOtherObject) => !(AOtherObject is TGearAxialPitch gearAxialPitch) ? double.NaN : Math.Abs((this.Phi00 - gearAxialPitch.Phi00).NormalizeAngle(true));

    /// <summary>
    /// The copy gets the source's nominals through the base constructors.
    /// </summary>
    public IObjectNX CopyObject() => (IObjectNX) new TGearAxialPitch(this);
  }
}
