/*
 * Evaluates measured points taken along one helix of a cylindrical workpiece against nominal
 * radii. Init reads the helix position, fit options and lead ranges. The basic evaluation fits a
 * circle or cylinder axis, computes each point's radial deviation from the nominal circle,
 * optionally filters it, and stores a tooth counting number. Additional evaluations regress the
 * deviations over height and run the enabled helix tasks. RangeDefinitions must be built before
 * the basic evaluation runs, and AxisTransformationInfo and Z00 must be set before the axial
 * runout task, which reads them.
 */
using System;
using System.Linq;

using MSXML2;

using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;


namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  /// <summary>
  /// Helix measurement object that turns raw probe points into radial deviations along the height,
  /// plus lead, diameter and runout features.
  /// </summary>
  public class TCommonHelixCircle : TCommonPointResultsObject, IMeasuringPointsObjectNX
  {
    /// <summary>
    /// Supplies the tip and root radii, face width, lead, pitch and counting rules used throughout
    /// the evaluation.
    /// </summary>
    protected TCylindricNominals Nominals { get; private set; }
    /// <summary>
    /// Taken from the results node's "direction" attribute, "tip" when the attribute is absent; it
    /// selects the nominal radius when no nominal distance is given.
    /// </summary>
    public THelixLocation      HelixPosition { get; private set; }
    /// <summary>
    /// Mean measured height of all points, computed in DoBasicEvaluation; the axial runout task
    /// uses it as the height at which the axis offset is reported.
    /// </summary>
    protected double           Z00 { get; private set; }
    /// <summary>
    /// Height span of every point not flagged as gap or skip, rebuilt on each axial runout
    /// calculation.
    /// </summary>
    public TInterval           MeasuringRange { get; private set; }

    /// <summary>
    /// Null until DoInit_ReadEvaluationInfo runs; DoGetActiveTestRange and the regressions
    /// dereference it.
    /// </summary>
    protected TLeadRangeDefinitions RangeDefinitions;
    /// <summary>
    /// Fitted axis location and orientation; both are NaN when the fit reports an error, and it
    /// stays null until DoBasicEvaluation runs.
    /// </summary>
    protected TTransformationInfo AxisTransformationInfo { get; private set; }

    /// <summary>
    /// Parsed from the "fitmode" option, "circle" by default; Unknown is rejected during init.
    /// </summary>
    private HelixFitMode Option_FitMode;
    /// <summary>
    /// When true and the fit succeeds, the points are moved into the fitted axis frame before
    /// deviations are computed.
    /// </summary>
    private bool         Option_IsCorrectEccentricity;

    public TCommonHelixCircle(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TCylindricNominals ANominals, string AName = "helix")
      : base(AWorkpiece, AObjectManager, AName)
    {
      Nominals = ANominals;
    }

    /// <summary>
    /// Copy constructor for CopyObject; only the nominals are taken here, since the fit results are
    /// rebuilt by evaluation.
    /// </summary>
    public TCommonHelixCircle(TCommonHelixCircle ASourceObject)
      : base(ASourceObject)
    {
      Nominals = ASourceObject.Nominals;
    }

    protected override WorkpieceResult DoInitEvaluation()
    {
      WorkpieceResult result;

      if ((result = base.DoInitEvaluation()).IsNotOK())
        return result;

      WorkpieceResult function_result = WorkpieceResult.NoError;
      // The conversion falls back to Tip and calls the lambda on an unparsable string; the lambda
      // captures function_result, so the failure shows after the call returns.
      HelixPosition = ResultsNode.GetAttributeValue("direction", "tip").TryConvertToHelixLocation(THelixLocation.Tip, str_direction =>
      {
        function_result = WorkpieceResult.GeneralError;
        Workpiece.Logger?.Error("invalid direction: '" + str_direction + "' for object id: '" + this.ID + "' {9805512D-88A2-4699-80F5-6636F3373707}");
      });

      if (function_result.IsNotOK())
        return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid direction", "{B247AAC8-56CE-4DA8-B48B-B613D4055465}", WorkpieceResult.GeneralError);

      // Passes the position as text, so the evaluation info is chosen per tip, root or gap helix.
      if ((result = DoInit_DetermineEvaluationInfo(HelixPosition.ConvertToString())).IsNotOK())
        return result;

      return WorkpieceResult.NoError;
    }

    protected override WorkpieceResult DoInit_ReadEvaluationInfo()
    {
      WorkpieceResult result;

      if ((result = base.DoInit_ReadEvaluationInfo()).IsNotOK())
        return result;

      // Reads the options node, which supplies both fitmode and correct_eccentricity.
      IXMLDOMNode options = EvaluationNode.GetNode("options");

      Option_FitMode = HelixFitModeExtension.ConvertToHelixFitMode(DOMDatastore.GetOption(options, "fitmode", "circle"));

      // Stops init when the fitmode text is not recognized, before any range definitions are
      // built.
      if (Option_FitMode == HelixFitMode.Unknown)
        return Workpiece.ResultsNode.SetErrorInfo(Workpiece.Logger, "invalid fitmode for helix id: '" + this.ID.ToString() + "' : '" + Option_FitMode.ToString() + "'", "{ 711D6377-7D0F-443A-A9FA-7DD6ED1F7973}", WorkpieceResult.GeneralError);

      Option_IsCorrectEccentricity = DOMDatastore.GetOption(options, "correct_eccentricity", false);

      // Ranges are defined relative to the nominal face width.
      RangeDefinitions = new TLeadRangeDefinitions(Nominals.FaceWidth);

      // A read failure replaces the base result with the error handler's result; otherwise the
      // base's OK result is returned.
      if (!RangeDefinitions.ReadRanges(EvaluationNode))
        result = base.HandleError(RangeDefinitions);

      return result;
    }

    /// <summary>
    /// Returns the height interval of the range of type Base. AMainHeight is still set when the
    /// interval is too short, so callers must check the result first. For example, a Base range
    /// from 2 to 18 gives a length of 16 and NoError.
    /// </summary>
    protected WorkpieceResult DoGetActiveTestRange(out TInterval AMainHeight)
    {
      AMainHeight = null;

      var feval = RangeDefinitions.Find(item => item.Type == RangeSpecific.Base);

      if (feval == null)
        return ResultsNode.SetErrorInfo(Workpiece?.Logger, "missing evaluation_main_range", "{DBD31C03-20D4-464A-90B7-F0D3B446BA25}", WorkpieceResult.GeneralError);

      AMainHeight = new TInterval(feval.Z.Start, feval.Z.End);

      if (AMainHeight.Length <= 1e-13)
        return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_main_range", "{451C9E95-0405-4305-A154-FDA8C4DED0FC}", WorkpieceResult.GeneralError);

      return WorkpieceResult.NoError;
    }

    //---------------------------------------------------------------------

    protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
    {
      // NaN marks that the results node has no value, which switches the code below between
      // pin-based and position-based nominal distance.
      double key_nominal_distance = ResultsNode.GetValue("nominal_distance", Double.NaN);
      double diameter_of_pin      = ResultsNode.GetValue("diameter_of_pin",  Double.NaN);

      if (Points.Count < 1)
        return WorkpieceResult.EvaluationError;

      TInterval zrange;

      var result = DoGetActiveTestRange(out zrange);
      if (result != WorkpieceResult.NoError)
        return result;


      double key_intex = Nominals.InternalExternal.AsDouble();

      // Only points whose measured height lies in the main range feed the mean radius and the axis
      // fit.
      TPointResult[] apt = _Points.Where(item => item.XYZ.Z.IsInInterval(zrange)).ToArray();

      if (Double.IsNaN(key_nominal_distance))
      {
        switch (HelixPosition)
        {
          case THelixLocation.Gap:
            // Gap helix: the nominal distance is the mean radius of the in-range points. If none
            // lie in range, 0/0 gives NaN.
            double count = apt.Count();
            var tsum = apt.Sum(item => item.XYZ.Radius);

            key_nominal_distance = tsum / count;

            ResultsNode.AddElement("mean_center_distance").SetValue(key_nominal_distance);
            break;
          case THelixLocation.Tip:
            key_nominal_distance = Nominals.TipRadius;
            break;
          case THelixLocation.Root:
            key_nominal_distance = Nominals.RootRadius;
            break;
          default:
            throw new IndexOutOfRangeException("TCommonHelixCircle.DoBasicEvaluation {A205F980-7F1B-464D-8A58-0C3E849C888D}");
        }
      }
      else
        key_nominal_distance -= key_intex * 0.5 * diameter_of_pin;

      //---------- Received parameter -----------

      bool is_cylinder = Option_FitMode == HelixFitMode.Cylinder;
      // The routine can change is_cylinder through ref, so the check below catches a fit that
      // ended in a different mode than requested.
      var errorInfo = KernelMath2.CalculateBestFitCylinder(apt, Nominals.InternalExternal.AsDouble(), ref is_cylinder,
                                                           out double radius, out TVector3D location_X00, out TMatrix3x3 orientation);

      if (errorInfo == null && is_cylinder != (Option_FitMode == HelixFitMode.Cylinder))
        Workpiece.Logger?.Error("Cylinder fit for helix id: '" + this.ID + "' not possible! {DA947B83-B2D3-4938-A340-CF24D58087AC}");

      // Zeroing the axis location's height keeps the transformation from shifting points along the
      // axis.
      location_X00[2] = 0;

      // A fit error is recorded but evaluation goes on with a NaN transformation; the fe and fc
      // results later detect this through NaN.
      if (errorInfo != null)
      {
        ResultsNode.SetErrorInfo(Workpiece?.Logger, errorInfo.Message, errorInfo.GUID, WorkpieceResult.EvaluationError);
        location_X00 = TVector3D.NaN;
        orientation = TMatrix3x3.NaN;
      }

      AxisTransformationInfo = new TTransformationInfo(location_X00, orientation, Workpiece.IDManager.GenerateID(GenerateNumberID.TransformationID));
      var node_coord = AxisTransformationInfo.Write(ResultsNode);

      if (errorInfo == null && Option_IsCorrectEccentricity)
      {
        for (int i = 0; i < MeasuringPoints.Count; i++)
          _Points[i].XYZ = AxisTransformationInfo.Transform(_Points[i].XYZ);

        node_coord.SetAttributeValue("correct_eccentricity", true);
      }


      //------------ Abweichungsberechnung -----------

      Z00 = 0.0;


      for (int i = 0; i < _Points.Length; i++)
      {
        // Radial deviation: measured radius minus probe radius (signed by internal/external) minus
        // nominal distance. For example, 50.012 - 1 - 49 gives 0.012.
        _Points[i].FN = _Points[i].XYZ.Radius - key_intex * _Points[i].TasterRadius - key_nominal_distance;

        // Angreifenden Sollformkreisradius
        var n_xy = new TVector3D(_Points[i].XYZ.X, _Points[i].XYZ.Y, 0.0);
        // Unit radial direction in the XY plane at the point's angle.
        _Points[i].NominalUVW = (1.0 / n_xy.Norm) * n_xy;

        // Wirkkontur  (Mittelpunktsbahn in der Schnittebene)
        _Points[i].NominalXYZ = _Points[i].XYZ - (key_intex * _Points[i].TasterRadius + _Points[i].FN) * _Points[i].NominalUVW;

        // Ungefilterte Abweichung = gemessene Abweichung - Abweichung des Formabweichung-Sollkreises
        _Points[i].F = _Points[i].FN;

        // Auszuwertende Messpunkte, die Höhe vom Sollformkreis ist innerhalb Auswerteberiech
        if (!_Points[i].NominalXYZ.Z.IsInInterval(zrange))
          _Points[i].SetFlags(StatusMask.Outside);

        // Summed over all points, including those outside the range, so Z00 is the mean height of
        // the whole measurement.
        Z00 += _Points[i].XYZ.Z;
      }

      if (_Points.Length > 0)
        Z00 /= _Points.Length;


      double alpha = 0.0;

      // Lead angle from circumference over lead. A radius of 10 and a lead of 62.83 give atan(1),
      // which is 45°, so a height of 10 maps to a curve length of 14.14. With an infinite or NaN
      // lead the angle stays 0 and curve length equals height.
      if (!Nominals.Lead.IsInfinityOrNaN())
        alpha = Math.Atan(2.0 * Math.PI * key_nominal_distance / Nominals.Lead);

      foreach (var item in _Points)
      {
        item.CurveLengthPos = item.NominalXYZ.Z / Math.Cos(alpha);
      }

      // Sorting by height is needed by the gap and filter routines, the middle-point counting
      // index and the regressions.
      _Points.SortAscending(pt => pt.NominalXYZ.Z);


      // Vorfilterung --------------------------------------------------
      IXMLDOMNode sortfilternode = EvaluationNode.GetNode("options/option[@name='sort_and_filter']").WhereIsEnabled();

      if (sortfilternode != null)
      {
        IXMLDOMNode filternode = sortfilternode.GetNode("parameter[@name='filter']").WhereIsEnabled();

        IXMLDOMNode speciakillfilternode = sortfilternode.GetNode("parameter[@name='eliminate_outliers']").WhereIsEnabled();

        if (filternode != null || speciakillfilternode != null)
        {
          IXMLDOMElement Node_Filter = ResultsNode.AddElement("filter");
          TErrorInfo errorinfo = GalreriaCommon.DoMarkGaps(_Points, filternode, Node_Filter);

          // Filtering and outlier removal run only when gap marking returned no error.
          errorinfo = errorinfo ?? GalreriaCommon.DoFilterAndOutlier(_Points, filternode, speciakillfilternode, Node_Filter, 0.0);

          if (errorinfo != null)
          {
            ResultsNode.SetErrorInfo(Workpiece?.Logger, errorinfo.Message, errorinfo.GUID, errorinfo.WorkpieceResult);

            // A GeneralError is logged but evaluation continues; any other error result ends it
            // here.
            if (errorinfo.WorkpieceResult != WorkpieceResult.GeneralError)
              return errorinfo.WorkpieceResult;
          }

          // Mindestanzahl an Messpunkten, legt das weitere Verhalten fest
          if (_Points.Where(item => !item.Status.TestOneFlag(StatusMask.Gap | StatusMask.Skip | StatusMask.Outlier)).Count() < 1)
            return WorkpieceResult.EvaluationError;
        }

        // Runs whenever sort_and_filter is enabled. It keeps the raw deviation in FN_unfiltered
        // and adopts the filtered F; NaN and skipped points keep their values.
        foreach (var item in _Points)
        {
          if (Double.IsNaN(item.FN) || item.Status.TestFlags(StatusMask.Skip))
            continue;

          item.FN_unfiltered = item.FN;
          item.FN = item.F;

          if (!item.XYZ.Z.IsInInterval(zrange))
            item.SetFlags(StatusMask.Outside);
        }
      }

      // Counting Index  ---------------------------------------------------
      int index_q = _Points.Length / 2;

      int index_counting = Nominals.CalculateCountingIndex(_Points[index_q].NominalXYZ.PolarAngle, _Points[index_q].NominalXYZ[2]);

      // The angle is shifted by half a pitch when exactly one condition holds: the helix is not at
      // the tip, or counting is by gaps. This applies to a tip helix counted by gaps, or to a root
      // or gap helix counted by teeth.
      if ((HelixPosition != THelixLocation.Tip) ^
          (Nominals.TeethCountingGaps == TCountingType.Gaps))
        index_counting = Nominals.CalculateCountingIndex(_Points[index_q].NominalXYZ.PolarAngle - (Nominals.AngularDirection * 0.5 * Nominals.Pitch), _Points[index_q].NominalXYZ[2]);

      ResultsNode.SetValue("counting_no", Nominals.DoShiftIndex(index_counting, HelixPosition != THelixLocation.Tip) + 1);

      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Regressions of the ranges over the deviations along the height, and the helix tasks on them.
    /// </summary>
    protected override WorkpieceResult DoAdditionalEvaluations()
    {
      WorkpieceResult result;
      if ((result = base.DoAdditionalEvaluations()).IsNotOK() || _Points == null)
        return result;
      // Regression input excludes NaN, invalid, skipped, outlier and gap points, but keeps points
      // flagged Outside; pairs are height and deviation, ordered by height.
      var regressions = new TLeadRangeRegressions(RangeDefinitions);
      var points = _Points.Where(p => !double.IsNaN(p.F) && !p.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Skip | StatusMask.Outlier | StatusMask.Gap))
        .Select(p => new TVector2D(p.NominalXYZ.Z, p.F)).OrderBy(p => p.X).ToArray();
      var error = regressions.CalculateRegressions(points, false);
      if (error != null)
        return ResultsNode.SetErrorInfo(Workpiece?.Logger, error.Message, error.GUID, error.WorkpieceResult);
      regressions.Store(ResultsNode);

      // Only enabled tasks run, unknown task types are ignored, and the task helpers' results do
      // not affect the returned value.
      foreach (IXMLDOMNode task in EvaluationNode.GetNodes("tasks/task").WhereIsEnabled())
      {
        switch (task.GetAttributeValue("type", ""))
        {
          case "calculate diameter":
            GalreriaHelix.DoCalculate_Diameter(this, Nominals.RootRadius, Nominals.TipRadius, regressions, task);
            GalreriaHelix.DoCalculate_MeanDiameter(this, regressions, task);
            break;
          case "calculate Fhelix":
            GalreriaHelix.DoCalculate_Fhelix(this, regressions, task);
            break;
          case "calculate fHhelix":
            GalreriaHelix.DoCalculate_fHhelix(this, Nominals.FaceWidth, regressions, task);
            break;
          case "calculate ffhelix":
            GalreriaHelix.DoCalculate_ffhelix(this, regressions, task);
            break;
          case "calculate axial_runout":
            DoCalculateAxialRunout(task, regressions);
            break;
        }
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Computes the runout span Frx and the axis offset fe and doubled offset fc, each only when
    /// the task requests its feature node.
    /// </summary>
    internal WorkpieceResult DoCalculateAxialRunout(IXMLDOMNode ATaskNode, TRangeRegressions<TLeadRangeDefinition> ARangeRegressions)
    {
      const double PositiveInfinity = Double.PositiveInfinity;
      const double NegativeInfinity = Double.NegativeInfinity;

      IXMLDOMNode node_faxrun = ATaskNode.CreateResultFeatureNode(ResultsNode, ATaskNode.GetFeatureNode("Frx"));
      IXMLDOMNode node_fe     = ATaskNode.CreateResultFeatureNode(ResultsNode, ATaskNode.GetFeatureNode("fe"));
      IXMLDOMNode node_fc     = ATaskNode.CreateResultFeatureNode(ResultsNode, ATaskNode.GetFeatureNode("fc"));


      if (node_faxrun == null && node_fe == null && node_fc == null) // hat die Clienstation diese Vorgaben nicht gefordert, wurde es auch nicht berechnet
        return WorkpieceResult.NoError;

      if (node_faxrun != null)
      {
        var inode = this.EvaluationNode.GetNode("ranges/range[@name='main']");
        // Uses the range named "main"; without one the interval is infinite, so every point
        // counts.
        var zrange = ARangeRegressions.RangeDefinitions.Find(r => r.Name == "main")?.Z ?? TInterval.Infinity;

        if (zrange.IsNaN)
          return node_faxrun.SetErrorInfo(this, "invalid evaluation_range", "{BC449ECF-D59E-4267-8E05-A964597C58C3}", ATaskNode, WorkpieceResult.GeneralError);

        double minValue = PositiveInfinity;
        double maxValue = NegativeInfinity;

        double sum = 0.0;
        int    count = 0;

        int minIndex = -1;
        int maxIndex = -1;

        int startindex = 0;
        int endindex   = _Points.Length - 1;

        MeasuringRange = new TInterval();

        for (int i = 0; i < _Points.Length; i++)
        {
          var point = _Points[i];

          // Outliers still count here, unlike in the regressions; only gap and skip points are
          // excluded.
          if (point.NominalXYZ.Z.IsInInterval(zrange) && !point.Status.TestOneFlag(StatusMask.Gap | StatusMask.Skip))
          {
            count++;

            if (minValue > point.F)
            {
              minValue = point.F;
              minIndex = i;
            }

            if (maxValue < point.F)
            {
              maxValue = point.F;
              maxIndex = i;
            }

            sum += point.F;
          }


          // The measuring range covers every non-gap, non-skip point, including those outside the
          // main range.
          if (!point.Status.TestOneFlag(StatusMask.Gap | StatusMask.Skip))
            MeasuringRange.Expand(point.NominalXYZ.Z);
        }

        if (count <= 0)
          return node_faxrun.SetErrorInfo(this, "invalid measuring data", "{8AA56CFD-AE41-4FFF-9A34-AA506AB27713}", ATaskNode, WorkpieceResult.GeneralError);


        // The sum becomes the mean deviation of the counted points.
        sum /= count;

        MeasuringRange.Normalize();

        ResultsNode.GetNodeExt("measuring_range", true, true).SetAttributeValue("zu", MeasuringRange.Start)
                   .SetAttributeValue("zo", MeasuringRange.End);


        //-------------------

        double faxrun_ax;

        // Span between extreme deviations. For example, minimum -0.004 and maximum 0.006 give
        // 0.010, while the "absolute" value below is 0.006.
        faxrun_ax = Math.Abs(maxValue - minValue);

        if (faxrun_ax.IsInfinityOrNaN())
          return node_faxrun.SetErrorInfo(this, "failed calculation", "{ABB9065A-3B13-4FBF-AB7B-73034DDD0254}", ATaskNode, WorkpieceResult.EvaluationError);

        node_faxrun.SetAttributeValue("value", faxrun_ax);

        if (maxValue.IsInfinityOrNaN() || minValue.IsInfinityOrNaN())
          return node_faxrun.SetErrorInfo(this, "failed calculation", "{F302157A-FB47-4A3D-923F-DEFC0AC5978F}", ATaskNode, WorkpieceResult.EvaluationError);

        // An infinite reference range is replaced by the lowest and highest nominal heights of
        // points with valid nominal positions.
        if (zrange.Length.IsInfinityOrNaN())
        {
          // not starting above maindiameter.Start
          zrange.Start = _Points.Where(point => !point.NominalXYZ.IsNaN).Min(item => item.NominalXYZ.Z);

          // not ending below maindiameter.End
          zrange.End = _Points.Where(point => !point.NominalXYZ.IsNaN).Max(item => item.NominalXYZ.Z);
        }

        node_faxrun.AddElement("reference").SetAttributeValue("zu", zrange.Start)
                                        .SetAttributeValue("zo", zrange.End);

        IXMLDOMNode node_values = node_faxrun.AddElement("values");
        node_values.AddElement("value").SetAttributeValue("characteristic", "absolute").SetValue(Math.Max(Math.Abs(minValue), Math.Abs(maxValue)));
        node_values.AddElement("value").SetAttributeValue("characteristic", "mean").SetValue(sum);

        // Lists every point, not only counted ones. If a single point is both maximum and minimum,
        // its tag ends as "minimum".
        for (int i = startindex; i <= endindex; i++)
        {
          var newnode = node_values.AddElement("value").SetAttributeValue("index", i).SetAttributeValue("z", _Points[i].NominalXYZ.Z).SetValue(_Points[i].F);

          if (i == maxIndex)
            newnode.SetAttributeValue("characteristic", "maximum");
          if (i == minIndex)
            newnode.SetAttributeValue("characteristic", "minimum");
        }
      }

      if (node_fe != null || node_fc != null)
      {
        TVector3D tH;

        // Maps the axis point at the mean measured height through the fitted transformation; its
        // radial distance is the eccentricity, reported as fe and doubled as fc.
        tH = AxisTransformationInfo.Transform(new TVector3D(0, 0, Z00));

        // A failed fit leaves a NaN transformation; the error goes to the fe node when present,
        // otherwise to fc.
        if (tH.IsNaN)
          return (node_fe ?? node_fc).SetErrorInfo(this, "failed calculation", "{67AB6CEE-6AD1-44A1-845E-680AA29DAAD5}", ATaskNode, WorkpieceResult.EvaluationError);

        node_fe?.SetAttributeValue("value", tH.Radius).SetAttributeValue("x", tH.X).SetAttributeValue("y", tH.Y).SetAttributeValue("z", Z00);
        node_fc?.SetAttributeValue("value", 2.0 * tH.Radius);
      }

      return WorkpieceResult.NoError;
    }

    //----------- TCommonPointResults Interface -----------

    public ITransformation Transformation => AxisTransformationInfo;

    /// <summary>
    /// Returns a new instance built by the copy constructor, carrying the same nominals.
    /// </summary>
    public IObjectNX CopyObject()
    {
      return new TCommonHelixCircle(this);
    }
  }
}
