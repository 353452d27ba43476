/*
 * Evaluates a worm flank as a measured surface. It reads the deviation direction option first.
 * DoBasicEvaluation then fits the points either as an involute surface for the ZI model or with
 * the rotor fit for other models. When sort_and_filter is enabled, a preliminary fit runs before
 * classifying, sorting, arc setting, gap marking and filtering. A final fit then gives each
 * point's normal deviation, and the tooth counting number and, for non-ZI models, the fitted
 * offset are written back to the results node and the nominals. DoStorePoints then serialises the
 * points.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Worm
{
  using System;
  using System.Linq;
  using Common;
  using Zenlelio.DortaRa.InvoluteNX.Common;
  using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
  using Kernel.Gear;
  using Kernel.KernelMathLayer;
  using Kernel.Rotor;
  using MSXML2;

  public abstract class TWormSurfacePointObject : TWormFlankEvaluation
  {
    #region public properties

    public EvalMode EvaluationMode { get; protected set; }
    public EvalMode SortMode { get; protected set; }
    public ElementMode ScanType { get; protected set; }

    /// <summary>
    /// Set only in DoBasicEvaluation and stored 1-based after DoShiftIndex.
    /// </summary>
    public int CountingNo { get; private set; }

    public TFilterBase FilterBase { get; protected set; }

    #endregion public properties

    #region constructor

    protected TWormSurfacePointObject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TWormNominals AWormNominals, String AName)
      : base(AWorkpiece, AObjectManager, AWormNominals, AName)
    {
      _Points = null;
      EvaluationMode = EvalMode.Deviations;
      ScanType = ElementMode.Unknown;
      FilterBase = TFilterBase.Reference;
    }

    /// <summary>
    /// The copy constructor does not take EvaluationMode, ScanType or FilterBase from the source;
    /// it resets them to the same defaults as the other constructor.
    /// </summary>
    protected TWormSurfacePointObject(TWormSurfacePointObject ASourceObject)
      : base(ASourceObject)
    {
      _Points = null;
      EvaluationMode = EvalMode.Deviations;
      ScanType = ElementMode.Unknown;
      FilterBase = TFilterBase.Reference;
    }

    #endregion constructor

    #region abstract functions

    /// <summary>
    /// Supplies the radius and face-width intervals that bound every fit and classification in
    /// DoBasicEvaluation.
    /// </summary>
    protected abstract WorkpieceResult DoGetActiveTestRange(out TInterval ARadius, out TInterval AMainHeight);
    protected abstract WorkpieceResult DoSortPoints();
    /// <summary>
    /// Called exactly once per sort_and_filter pass, either before or after sorting depending on
    /// SortMode.
    /// </summary>
    protected abstract void DoSetBogen();

    #endregion abstract functions

    #region virtual functions

    protected override WorkpieceResult DoInit_ReadEvaluationInfo()
    {
      WorkpieceResult AResult = default(WorkpieceResult);
      if ((AResult = base.DoInit_ReadEvaluationInfo()).IsNotOK())
        return AResult;
      IXMLDOMNode NodeOptions = EvaluationNode.GetNode("options");
      // A missing option defaults to "transverse", and an unrecognised value also falls back to
      // Transverse after logging a warning.
      DeviationDirection = NodeOptions.GetOption("deviation_direction", "transverse").TryConvertToDeviationDirection(TDeviationDirection.Transverse,
          delegate(String item)
          {
            Workpiece.Logger?.Warn("invalid value: " +
              "'" + item + "'" +
              " for options.option.deviation_direction. " +
              "fallback to: " +
              "'" + "transverse" + "'");
          });
      return default(WorkpieceResult);
    }

    protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
    {
      TErrorInfo ErrorInfo;
      double Rb = FlankNominals.GearFlankNominals.Rb;
      double Betabn = FlankNominals.GearFlankNominals.Betabn;
      double phi_baseN = double.NaN;
      WorkpieceResult AWorkpieceResult;
      // Any non-default result stops the evaluation here, not only the ones that IsNotOK reports.
      if ((AWorkpieceResult = DoGetActiveTestRange(out TInterval ARadius, out TInterval AFaceWidth)) != default(WorkpieceResult))
        return AWorkpieceResult;
      ARadius.Normalize();
      AFaceWidth.Normalize();
      _Points.ResetStatus();
      TRotorFitResult ARotorFitResult = new TRotorFitResult();
      RotorEvaluationMask Status = RotorEvaluationMask.False;
      // A new fit result with a NaN offset is seeded from the nominal offset, so the rotor fit
      // starts from the last accepted value.
      if (ARotorFitResult.Offset.IsNaN())
      {
        ARotorFitResult.Offset = Nominals.Offset;
        ARotorFitResult.Status = RotorEvaluationMask.False;
      }
      // Null when the option is absent or disabled, in which case sorting, filtering and the
      // preliminary fit are skipped entirely.
      IXMLDOMNode NodeSortAndFilter = EvaluationNode.GetNode("options/option[@name='sort_and_filter']").WhereIsEnabled();
      if (NodeSortAndFilter != null)
      {
        IXMLDOMNode NodeFilter = NodeSortAndFilter.GetParameterNode("filter");
        IXMLDOMNode NodeEliminateOutliers = NodeSortAndFilter.GetParameterNode("eliminate_outliers");
        SortMode = EvaluationMode;
        // Any sort_mode other than "best_fit" forces Deviations; "best_fit", or a missing value,
        // keeps the current EvaluationMode.
        if (NodeSortAndFilter.GetValue("parameter[@name='sort_mode']/@value", "best_fit") != "best_fit")
          SortMode = EvalMode.Deviations;
        String FilterBase_String = NodeFilter.GetParameter("basis", "curve_path");
        // An unknown basis string logs a warning and falls back to default(TFilterBase).
        FilterBase = FilterBase_String.TryConvertToFilterBase(default(TFilterBase), delegate(String message)
        { Workpiece?.Logger.Warn(message + " is not defined as filterbase option {81A34334-3255-471A-8A5F-75AD2ED12C3F}"); });
        if (Nominals.Model == TWormModel.ZI)
        {
          // Preliminary involute fit starting from the nominal Rb and Betabn, with phi_baseN as
          // NaN. On failure, the inputs are reset and the fit is tried once more before the error
          // is returned.
          if ((ErrorInfo = KernelMath2.EvolventenFlaeche2002(_Points, ARadius, AFaceWidth, EvalMode.Deviations, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation,
              ref Rb, ref Betabn, ref phi_baseN)) != null)
          {
            Rb = FlankNominals.GearFlankNominals.Rb;
            Betabn = FlankNominals.GearFlankNominals.Betabn;
            phi_baseN = double.NaN;
            if ((ErrorInfo = KernelMath2.EvolventenFlaeche2002(_Points, ARadius, AFaceWidth, EvalMode.Deviations, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation,
                ref Rb, ref Betabn, ref phi_baseN)) != null)
              return ResultsNode.SetErrorInfo<WorkpieceResult>(Workpiece?.Logger, ErrorInfo.Message, ErrorInfo.GUID, ErrorInfo.WorkpieceResult);
          }
        }
        else
        {
          if ((ErrorInfo = RotorMath.Rotorflaeche2013(Nominals, FlankNominals, Status, _Points, ARotorFitResult, FlankDirection.ToRotorFlankDirection(), ARadius, AFaceWidth,
              -1)) != null)
            return ResultsNode.SetErrorInfo<WorkpieceResult>(Workpiece?.Logger, ErrorInfo.Message, ErrorInfo.GUID, ErrorInfo.WorkpieceResult);
          Status |= RotorEvaluationMask.OffsetAndPhiT_forced;
        }
        // Classification uses the lengths of the test intervals, so it depends on the normalised
        // ranges above.
        ScanType = KernelMath2.PointObjectClassification(_Points, Nominals, ARadius.Length, AFaceWidth.Length);
        // With Deviations, arcs are set on the unsorted points; otherwise they are set after
        // sorting.
        if (SortMode == EvalMode.Deviations)
          DoSetBogen();
        if (NodeSortAndFilter != null)
          DoSortPoints();
        if (SortMode != EvalMode.Deviations)
          DoSetBogen();
        if ((NodeFilter != null) || (NodeEliminateOutliers != null))
        {
          IXMLDOMElement NodeFilterResults = ResultsNode.AddElement("filter");
          // Filtering and outlier removal run only if gap marking succeeded.
          if ((ErrorInfo = GalreriaCommon.DoMarkGaps(_Points, NodeFilter, NodeFilterResults)) == null)
            ErrorInfo = GalreriaCommon.DoFilterAndOutlier(_Points, NodeFilter, NodeEliminateOutliers, NodeFilterResults, 0.0);
          if (ErrorInfo != null)
          {
            ResultsNode.SetErrorInfo<WorkpieceResult>(Workpiece?.Logger, ErrorInfo.Message, ErrorInfo.GUID, ErrorInfo.WorkpieceResult);
            // A GeneralError is recorded but the evaluation continues; any other error aborts with
            // its own result.
            if (ErrorInfo.WorkpieceResult != WorkpieceResult.GeneralError)
              return ErrorInfo.WorkpieceResult;
          }
          // At least one point must survive that is neither a gap nor an outlier.
          if (_Points.Where(item => !item.Status.TestOneFlag(StatusMask.Gap | StatusMask.Outlier)).Count() < 1)
            return WorkpieceResult.EvaluationError;
        }
        else
          PointResultExtension.MarkGaps(_Points, 0.0);
      }
      // The final fit always restarts from the nominal Rb and Betabn, so values changed by the
      // preliminary fit do not carry over.
      if (Nominals.Model == TWormModel.ZI)
      {
        Rb = FlankNominals.GearFlankNominals.Rb;
        Betabn = FlankNominals.GearFlankNominals.Betabn;
        // A phi_baseN stored as immutable in the results selects the fixed-value fit; otherwise a
        // full fit runs and its normalised angle is stored.
        phi_baseN = ResultsNode.GetValue("phi_baseN[@immutable='yes']", double.NaN);
        if (phi_baseN.IsInfinityOrNaN())
        {
          if ((ErrorInfo = KernelMath2.EvolventenFlaeche2002(_Points, ARadius, AFaceWidth, EvalMode.Deviations, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation,
              ref Rb, ref Betabn, ref phi_baseN)) != null)
            return ResultsNode.SetErrorInfo<WorkpieceResult>(Workpiece?.Logger, ErrorInfo.Message, ErrorInfo.GUID, ErrorInfo.WorkpieceResult);
          ResultsNode.SetValue("phi_baseN", phi_baseN.NormalizeAngle());
        }
        else
        {
          phi_baseN = 0;
          if ((ErrorInfo = KernelMath2.EvolventenFlaeche2002(_Points, ARadius, AFaceWidth, EvalMode.Deviations2FixValues, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation,
              ref Rb, ref Betabn, ref phi_baseN)) != null)
            return ResultsNode.SetErrorInfo<WorkpieceResult>(Workpiece?.Logger, ErrorInfo.Message, ErrorInfo.GUID, ErrorInfo.WorkpieceResult);
        }
        // Each point gets FN_unfiltered from its involute foot point, using the Rb, Betabn and
        // phi_baseN left by the final fit.
        for (int i = 0; i < _Points.Length; i++)
        {
          TInvolutePointResult PointInvolute = new TInvolutePointResult(_Points[i]);
          if (KernelMath2.EvolventenFusspunkt(_Points[i].TransformedXYZ, PointInvolute, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, Rb, Betabn, phi_baseN) != null)
            _Points[i].FN_unfiltered = _Points[i].Status.IsDrawStatusOK() ? PointInvolute.FN : double.NaN;
          else
            _Points[i].FN_unfiltered = PointInvolute.FN;
        }
      }
      else
      {
        // This rotor refit passes RotorEvaluationMask.False rather than the Status value from the
        // preliminary pass.
        if ((ErrorInfo = RotorMath.Rotorflaeche2013(Nominals, FlankNominals, RotorEvaluationMask.False, _Points, ARotorFitResult, FlankDirection.ToRotorFlankDirection(), ARadius, AFaceWidth,
            -1)) != null)
          return ResultsNode.SetErrorInfo<WorkpieceResult>(Workpiece?.Logger, ErrorInfo.Message, ErrorInfo.GUID, ErrorInfo.WorkpieceResult);
        for (int i = 0; i < _Points.Length; i++)
        {
          TRotorPointResult PointRotor = new TRotorPointResult(_Points[i]);
          TRotorPointResult M = RotorMath.Footpoint(Nominals, FlankNominals, PointRotor, ARotorFitResult);
          _Points[i].FN_unfiltered = M.FN;
        }
      }
      // Gap marking was already done inside the sort_and_filter block, so it is repeated here only
      // when that block was skipped.
      if (NodeSortAndFilter == null)
        PointResultExtension.MarkGaps(_Points, 0.0);
      // Classifies the points only if the preliminary pass did not already do it.
      if (ScanType == ElementMode.Unknown)
        ScanType = KernelMath2.PointObjectClassification(_Points, Nominals, ARadius.Length, AFaceWidth.Length);
      PointResultExtension.Set_F_InDeviationDirection(_Points, DeviationDirection);
      String TagCountingNo = "counting_no";
      // The previous counting number, or -1 when none is stored, is handed to the counting-angle
      // calculation.
      int oldCountingNo = ResultsNode.GetAttributeValue(TagCountingNo, -1);
      if (Nominals.Model == TWormModel.ZI)
        Nominals.DoCalculateTeethCountingAngle(FlankDirection, phi_baseN, oldCountingNo);
      else
        Nominals.DoCalculateTeethCountingAngle(ARotorFitResult, oldCountingNo);
      // The counting index comes from the first point not flagged Invalid. If every point is
      // invalid, CountingNo keeps its previous value.
      foreach (TWormPointResult point in _Points)
      {
        if (!point.Status.TestOneFlag(StatusMask.Invalid))
        {
          CountingNo = Nominals.CalculateCountingIndex(point.NominalXYZ.PolarAngle, point.NominalXYZ[2]);
          break;
        }
      }
      // Converts to 1-based; for example, a shifted index of 0 is stored as 1.
      CountingNo = Nominals.DoShiftIndex(CountingNo, Nominals.TeethCountingGaps == TCountingType.Gaps) + 1;
      ResultsNode.SetValue(TagCountingNo, CountingNo);
      if (Nominals.Model != TWormModel.ZI)
      {
        ResultsNode.SetValue("offset", ARotorFitResult.Offset);
        // The fitted offset is adopted if no nominal offset exists yet, or if it lies within half
        // of π·Mx of it. For example, with Mx = 2 the tolerance is about 3.14; a larger jump is
        // reported as an evaluation error.
        if (Nominals.Offset.IsNaN() || (Math.Abs(ARotorFitResult.Offset - Nominals.Offset) < (0.5 * Math.PI * Nominals.Mx)))
          Nominals.Offset = ARotorFitResult.Offset;
        else
          return ResultsNode.SetErrorInfo<WorkpieceResult>(Workpiece?.Logger,
            "Einpassung nicht konsistent", "{396A897D-F8C2-4075-B1DB-5E08C287ED2F}", WorkpieceResult.EvaluationError);
      }
      return default(WorkpieceResult);
    }

    /// <summary>
    /// The point count is always written, while the individual point elements are written only when
    /// AStoreAllPoints is set.
    /// </summary>
    protected override void DoStorePoints(bool AStoreAllPoints)
    {
      int iX = _Points.Length;
      IXMLDOMNode NodePoints = ResultsNode.AddElement("measuring_points").SetAttributeValue("pointscount", iX);
      if (AStoreAllPoints)
        for (int i = 0; i < iX; i++)
        {
          IXMLDOMElement NodePoint = NodePoints.AddElement("point");
          NodePoint.SetAttributeValue("x", _Points[i].OriginalXYZ.X, false);
          NodePoint.SetAttributeValue("y", _Points[i].OriginalXYZ.Y, false);
          NodePoint.SetAttributeValue("z", _Points[i].OriginalXYZ.Z, false);
          NodePoint.SetAttributeValue("rT", _Points[i].TasterRadius, false);
          // Stores the diameter, as twice the radius of the nominal point, and h is the nominal
          // axial coordinate.
          NodePoint.SetAttributeValue("d", 2.0 * _Points[i].NominalXYZ.Radius, false);
          NodePoint.SetAttributeValue("h", _Points[i].NominalXYZ.Z, false);
          NodePoint.SetAttributeValue("fn", _Points[i].FN, false);
          NodePoint.SetAttributeValue("f", _Points[i].F, false);
          NodePoint.SetAttributeValue("status", _Points[i].Status.ToString());
        }
    }

    #endregion virtual functions
  }
}
