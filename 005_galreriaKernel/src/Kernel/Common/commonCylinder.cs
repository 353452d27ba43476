/*
 * Evaluates a cylinder from measured points. Initialisation reads the "direction" attribute, which
 * defaults to External, and the fitmode and radius options. Basic evaluation then fits a radius
 * and centre by the chosen mode and stores the radius back into Option_Radius. It also writes the
 * centre's x and y to the results node. Enabled "calculate diameter" tasks run afterwards, and
 * Transformation lazily fits an axis, caching the result and writing it to the results node on
 * first access.
 */
using System;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  public class TCommonCylinder : TCommonPointResultsObject, IGetTransformationInfo
  {
    /// <summary>
    /// outer (external) or inner (internal) cylinder
    /// </summary>
    public TInternalExternal Embodiment { get; private set; }

    public TCylinderFit Option_FitMode { get; private set; }

    public double Option_Radius { get; private set; }

    public TTransformationInfo AxisTransformationInfo { get; private set; }

    public TCommonCylinder(
      TCommonRootWorkpiece AWorkpiece,
      TObjectManager<TCommonRootObject> AObjectManager,
      string AName = "cylinder")
      : base(AWorkpiece, AObjectManager, AName)
    {
      // A NaN radius means no radius was given, which makes the DistanceToAxis mode fit one from
      // the points.
      this.Option_FitMode = TCylinderFit.DistanceToAxis;
      this.Option_Radius = double.NaN;
    }

    protected override WorkpieceResult DoInitEvaluation()
    {
      WorkpieceResult result = WorkpieceResult.NoError;
      {
        if ((result = base.DoInitEvaluation()).IsNotOK())
          return result;

        // The callback only records the failure in result, which is tested right after the
        // conversion.
        this.Embodiment = this.ResultsNode.GetAttributeValue("direction").TryConvertToIntExt(TInternalExternal.External, str_direction =>
        {
          result = WorkpieceResult.InvalidEvaluationInformation;
          ((TCommonRootStructure)this.Workpiece).Logger?.Error($"invalid direction: '{str_direction}' for object id: '{this.ID}' {{63B6D61C-4F6A-4829-87E2-140431F2EA9D}}");
        });

        if (result.IsNotOK()) // if any error -> break;
          return this.ResultsNode.SetErrorInfo(((TCommonRootStructure)this.Workpiece)?.Logger, "invalid direction", "{01401721-80E2-438E-8C3F-9A2BC95FB9FA}", WorkpieceResult.InvalidEvaluationInformation);

        // The evaluation info is chosen by the embodiment's string form, so Embodiment must
        // already be set when this runs.
        if ((result = this.DoInit_DetermineEvaluationInfo(this.Embodiment.ConvertToString())).IsNotOK())
          return result;

        return WorkpieceResult.NoError;
      }
    }

    protected override WorkpieceResult DoInit_ReadEvaluationInfo()
    {
      WorkpieceResult result = WorkpieceResult.NoError;
      if ((result = base.DoInit_ReadEvaluationInfo()).IsNotOK())
        return result;

      // XML: <options>
      IXMLDOMNode options = this.EvaluationNode.GetNode("options");

      // An unrecognised fitmode string is logged through the callback, which also sets result.
      this.Option_FitMode = options.GetOption("fitmode", "distance_to_axis").TryConvertToCylinderFit(TCylinderFit.DistanceToAxis, str_fitMode =>
      {
        result = WorkpieceResult.InvalidEvaluationInformation;
        ((TCommonRootStructure)this.Workpiece).Logger?.Error($"invalid fitmode for cylinder id: '{this.ID}' : '{str_fitMode}' {{DAAFAD88-B852-4759-8B3E-BC2A104E27A2}}");
      });

      // Without a "radius" option the value stays NaN, and DoBasicEvaluation then fits the radius
      // instead.
      this.Option_Radius = options.GetOption("radius", double.NaN);

      return WorkpieceResult.NoError;
    }

    protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
    {
      // bVertical is passed by ref to whichever fit routine runs, which may read and update it.
      bool bVertical = false;
      TVector3D center;
      double dRadius;

      TMathLayerResult MathLayerResult = null;
      switch (this.Option_FitMode)
      {
        case TCylinderFit.DistanceToAxis:

          // The radius is fitted only when no radius is set; the fit runs on new TPointResult
          // copies of MeasuringPoints, and its centre is not used.
          if (double.IsNaN(this.Option_Radius))
          {
            TPointResult[] _pointResult = new TPointResult[MeasuringPoints.Count];
            for (int i = 0; i < MeasuringPoints.Count; i++)
            {
              _pointResult[i] = new TPointResult(MeasuringPoints[i]);
            }
            MathLayerResult = KernelMath2.CalculateBestFitCylinder(_pointResult, Embodiment.AsDouble(), ref bVertical, out dRadius, out TVector3D fitCenter, out TMatrix3x3 transMatrix);
          }
          else
          {
            dRadius = this.Option_Radius;
          }
          center = default(TVector3D);
          // In this mode each point's nominal position is set to its own measured XYZ.
          foreach (TPointResult _PointResult in _Points)
          {
            _PointResult.NominalXYZ = _PointResult.XYZ;
          }
          break;

        // The inscribed and circumscribed modes work directly on _Points and supply the centre
        // that is written below.
        case TCylinderFit.Circumscribed:
          MathLayerResult = KernelMath2.CalculateInscribedCircumscribedCylinder(_Points, Embodiment.AsDouble(), KernelMath2.CylinderMode.Circumscribed, ref bVertical, out dRadius, out center, out TMatrix3x3 transMatrix1);
          break;
        case TCylinderFit.Inscribed:
          MathLayerResult = KernelMath2.CalculateInscribedCircumscribedCylinder(_Points, Embodiment.AsDouble(), KernelMath2.CylinderMode.Inscribed, ref bVertical, out dRadius, out center, out TMatrix3x3 transMatrix2);
          break;
        case TCylinderFit.ConditionGauss:
          // Same best-fit routine as the DistanceToAxis branch, but it is given _Points directly
          // and its fitted centre is kept.
          MathLayerResult = KernelMath2.CalculateBestFitCylinder(_Points, Embodiment.AsDouble(), ref bVertical, out dRadius, out center, out TMatrix3x3 transMatrix3);
          break;

        default:
          // An unknown fit mode throws instead of returning a WorkpieceResult.
          throw new System.IndexOutOfRangeException("{895B5FCF-049D-4422-A2C6-B3441DD82C31} " + this.Option_FitMode.ToString());
      }

      // The fitted radius replaces the option, so a later DistanceToAxis run that reaches this
      // method sees a set radius and does not refit.
      this.Option_Radius = dRadius;

      // Only x and y are written; the centre is written before the fit result is checked, so an
      // error still leaves these values in place.
      IXMLDOMNode center_node = ResultsNode.GetNodeExt("center", true, false);
      center_node.SetAttributeValue("x", center.X);
      center_node.SetAttributeValue("y", center.Y);

      // Warnings are logged, but evaluation still counts as successful; only an error returns
      // EvaluationError.
      if (MathLayerResult != null && MathLayerResult.IsWarning())
        ((TCommonRootStructure)this.Workpiece).Logger?.Warn($"base evaluation of cylinder id: '{this.ID}' ({MathLayerResult.Message} / {MathLayerResult.GUID}) {{0491C849-3CF2-4C0F-B737-89EFDE1E969A}}");

      if (MathLayerResult != null && MathLayerResult.IsError())
      {
        ((TCommonRootStructure)this.Workpiece).Logger?.Error($"base evaluation of cylinder id: '{this.ID}' failed ({MathLayerResult.Message} / {MathLayerResult.GUID}) {{FE757AC0-35AF-4D4C-BD27-0BCADE66B3BB}}");
        return WorkpieceResult.EvaluationError;
      }

      return WorkpieceResult.NoError;
    }

    protected override WorkpieceResult DoAdditionalEvaluations()
    {
      // XML: <task type="calculate diameter" enabled="true">
      // calculated diameter to specified margin into the profile
      var diameter_nodes = this.EvaluationNode.GetNodes(@"tasks/task[@type='calculate diameter']").WhereIsEnabled();
      // Each enabled diameter task is handed to GalreriaCylinder together with the current fit
      // mode and points.
      foreach (var diameter_node in diameter_nodes)
        GalreriaCylinder.DoCalculate_Diameter(this.Workpiece, this, Embodiment, _Points, diameter_node, Option_FitMode);

      return WorkpieceResult.NoError;
    }

    #region TCylinder

    // XML: <c3d:Transformation>
    public ITransformation Transformation
    {
      get
      {
        // The fit runs only on first access, and later calls return the cached info without
        // refitting.
        if (this.AxisTransformationInfo == null)
        {
          TPointResult[] _pointResult = new TPointResult[MeasuringPoints.Count];
          for (int i = 0; i < MeasuringPoints.Count; i++)
          {
            _pointResult[i] = new TPointResult(MeasuringPoints[i]);
          }
          bool vertical = true;
          TMathLayerResult MathLayerResult = KernelMath2.CalculateBestFitCylinder(_pointResult, Embodiment.AsDouble(), ref vertical, out double radius, out TVector3D centerPoint, out TMatrix3x3 transMatrix);
          // The centre's third component is zeroed to place it on the base plane.
          centerPoint[2] = 0; // all points on base plane

          // On a failed fit, NaN centre and matrix values are still cached, so later accesses
          // return them rather than retrying.
          if (MathLayerResult.IsError())
          {
            this.ResultsNode.SetErrorInfo(((TCommonRootStructure)this.Workpiece)?.Logger, MathLayerResult.Message, MathLayerResult.GUID, WorkpieceResult.EvaluationError);
            centerPoint = TVector3D.NaN;
            transMatrix = TMatrix3x3.NaN;
          }

          // Each computation draws a fresh transformation ID from the workpiece's ID manager.
          this.AxisTransformationInfo = new TTransformationInfo(centerPoint, transMatrix, this.Workpiece.IDManager.GenerateID(GenerateNumberID.TransformationID));

          // save Transformation
          this.AxisTransformationInfo.Write(this.ResultsNode);
        }
        return this.AxisTransformationInfo;
      }
    }

    #endregion
  }
}
