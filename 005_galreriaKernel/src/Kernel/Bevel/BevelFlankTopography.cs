/*
 * Compares a measured bevel flank with a nominal grid of line and column points and writes the
 * resulting deviation features into the XML result tree. DoInit_ReadEvaluationInfo reads the line
 * and column index ranges, a fit reference point and a fit mode from the evaluation node.
 * DoBasicEvaluation sets the evaluation mask for the fit mode, runs the base evaluation, assigns
 * grid indices to the measured points and fills TopoResults with the nearest measured point at
 * each grid node. DoAdditionalEvaluations uses TopoResults and the ranges, so it needs both
 * earlier steps to have run. It fits linear and quadratic regressions of deviation over arc length
 * along every profile (column) and lead (line). Each enabled "calculate grid" task then turns
 * these into grid, form, slope and curvature values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
  /// <summary>
  /// Evaluation of a generated flank topography for bevel wheel
  /// </summary>
  public class TBevelFlankTopography : TBevelFlankPointobject, IDistancedObject
  {
    /// <summary>
    /// Column range used for the profile regressions and as the default profile interval. It comes
    /// from the "base" range in the evaluation node, or from the nominal column interval when
    /// absent or of negative length.
    /// </summary>
    public TIndexInterval ColumnIndexRange { get; protected set; }
    public TIndexInterval LineIndexRange { get; protected set; }
    /// <summary>
    /// Set by the constructor to Fit_Each_M_0 and replaced by the "fitting" option during
    /// DoInit_ReadEvaluationInfo.
    /// </summary>
    public BevelFlankMode FlankFitMode { get; protected set; }
    /// <summary>
    /// The constructor sets this to NaN. No other assignment appears in this class.
    /// </summary>
    public double WarpCoefficient { get; protected set; }
    /// <summary>
    /// measured points at the nominal grid points
    /// </summary>
    public TBevelPointResult[] TopoResults { get; protected set; }
    /// <summary>
    /// point at the pitch mark of the grid
    /// </summary>
    public TBevelPointResult PitchResult { get; protected set; }
    /// <summary>
    /// Indexed by absolute column index, since the array has End + 1 entries. Entries below Start,
    /// or for columns with fewer than two valid points, are never assigned here.
    /// </summary>
    public TVector3D[] ProfileRegressions { get; protected set; }
    public TVector3D[] ProfileQuadraticRegressions { get; protected set; }
    public TVector3D[] LeadRegressions { get; protected set; }
    public TVector3D[] LeadQuadraticRegressions { get; protected set; }
    /// <summary>
    /// Arc length of each column, taken as the X of its last valid point. That is the sum of the
    /// radius–Z distances between consecutive valid points.
    /// </summary>
    public double[] ProfileLength { get; protected set; }
    public double[] LeadLength { get; protected set; }

    /// <summary>
    /// The fit mode defaults to a separate fit per flank, and the warp coefficient starts as NaN.
    /// </summary>
    public TBevelFlankTopography (TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TBevelNominals ANominals, string AName = "flank" ) : base(AWorkpiece, AObjectManager, ANominals, AName )
    {
      FlankFitMode = BevelFlankMode.Fit_Each_M_0;
      WarpCoefficient = double.NaN;
    }
    #region "basic evaluation"

    /// <summary>
    /// Runs the base reader first and stops on its error. Then it sets the index ranges, the fit
    /// reference point and the fit mode, in that order. The reference point check needs the final
    /// ranges.
    /// </summary>
    protected override WorkpieceResult DoInit_ReadEvaluationInfo ()
    {
      WorkpieceResult LResult;

      if ( ( LResult = base.DoInit_ReadEvaluationInfo () ).IsNotOK () )
      {
        return LResult;
      }

      IXMLDOMNode LRangeNode = DOMDocumentExtension.GetNode (
                                 DOMDocumentExtension.GetNode (base.EvaluationNode, "ranges" ), 
                                 "range[@name='base']" );

      if ( LRangeNode != null )
      {
        IXMLDOMNode LIntervalNode = DOMDocumentExtension.GetNode ( LRangeNode, 
                                                     "interval[@name='column_index']" );

        if ( LIntervalNode != null )
        {
          ColumnIndexRange = LIntervalNode.Get_IndexInterval ();
        }
        IXMLDOMNode LStartNode = DOMDocumentExtension.GetNode ( LRangeNode,
                                                     "interval[@name='line_index']" ); 

        if ( LStartNode != null )
        {
          LineIndexRange = LStartNode.Get_IndexInterval ();
        }
      }

      // A missing interval, or one with negative Length, falls back to the nominal interval. A
      // zero-length interval from XML is kept.
      if ( ( ColumnIndexRange == null ) || ( ColumnIndexRange.Length < 0 ) )
      {
        ColumnIndexRange = FlankNominals.ColumnInterval;
      }
      if ( ( LineIndexRange == null ) || ( LineIndexRange.Length < 0 ) )
      {
        LineIndexRange = FlankNominals.LineInterval;
      }
      IXMLDOMNode LOptionsNode = DOMDocumentExtension.GetNode ( base.EvaluationNode, "options" );

      if ( DOMDatastore.GetOptionNode ( LOptionsNode, "reference" ) != null )
      {
        // -1 is the value returned when the parameter is absent. The point is taken only when both
        // indices lie inside the ranges set above.
        int refLine = DOMDatastore.GetParameter ( DOMDatastore.GetOptionNode ( LOptionsNode, "reference" ), "line", -1 );
        int refCol = DOMDatastore.GetParameter ( DOMDatastore.GetOptionNode ( LOptionsNode, "reference" ), "column", -1 );
        if ( refLine.IsInInterval ( LineIndexRange ) && refCol.IsInInterval ( ColumnIndexRange ) )
        {
          // First() throws InvalidOperationException if no nominal grid point has exactly this
          // line and column.
          FitReferencePoint = FlankNominals.Gridpoints.Where ( pt => pt.LineIndex == refLine && pt.ColumnIndex == refCol ).First ();
        }
      }
      // Without a usable "reference" option, the nominal reference meshpoint becomes the fit
      // reference.
      if ( FitReferencePoint == null )
      {
        FitReferencePoint = FlankNominals.ReferenceMeshpoint;
      }

      // The option text defaults to "separate_M_0". The second argument is the fallback mode
      // handed to the conversion.
      FlankFitMode = BevelFlankModeExtension.TryConvertToBevelFlankMode ( 
                                   DOMDatastore.GetOption ( LOptionsNode, "fitting", "separate_M_0" ), BevelFlankMode.Fit_Each_M_0
                                   );
      return  WorkpieceResult.NoError;
    }

    /// <summary>
    /// The fit mode decides EvalMode before the base evaluation at the end runs. TopoResults is
    /// then built from the indexed measured points.
    /// </summary>
    protected override WorkpieceResult DoBasicEvaluation ( EvaluationStage AEvaluationStage)
    {
      WorkpieceResult LResult;
      TCommonRootObject LTemplateFlank = null;
      

      switch ( FlankFitMode )
      {
        // Each flank is fitted on its own with offset and reference point.
        case BevelFlankMode.Fit_Each_M_0:
          EvalMode = BevelEvaluationMask.Offset | BevelEvaluationMask.ReferencePoint ;
          break;
        // Only flanks not in the first direction are changed here. A first-direction flank leaves
        // EvalMode as it is.
        case BevelFlankMode.Fit_One_M_1 :

          if ( FlankNominals.Direction != Nominals.FirstDirection )
          {
            // This flank is first evaluated once on its own. The base evaluation runs a second
            // time below, in SecondEvaluation mode.
            EvalMode = BevelEvaluationMask.Offset | BevelEvaluationMask.ReferencePoint;

            if ( (LResult = base.DoBasicEvaluation ( AEvaluationStage ) ).IsNotOK () )
            {
              return LResult;
            }

            LTemplateFlank = null;
            // Looks for the first-direction flank with the same counting number as this one. Its
            // fitted angle becomes the template for this flank.
            TObjectList<TCommonRootObject> LTemplateFlankList = Workpiece.SelectObjects (
              "flank[(@direction='" + Nominals.FirstDirection.ConvertToString () 
              + "') and (counting_no='" + CountingNo.ToString () + "')]" );

            if ( LTemplateFlankList.Count == 0 )
            {
              // new try without counting_no attribute (workaround for eightgear input)
              TObjectList<TCommonRootObject> LFullTemplateFlankList = Workpiece.SelectObjects (
                                                "flank[@direction='" + Nominals.FirstDirection.ConvertToString () + "']" );

              EvaluationSteps LSteps = default;
              // Every first-direction flank is evaluated, and the search with counting_no is then
              // repeated. Any flank that fails to evaluate aborts with EvaluationError.
              for ( int LIndex = 0; LIndex < LFullTemplateFlankList.Count; LIndex++ )
              {
                if ( LFullTemplateFlankList[LIndex].DoEvaluation ( AEvaluationStage, out LSteps ).IsNotOK () )
                {
                  Workpiece.Logger?.Warn ( "source of bestfit is not evaluable {16EB4A92-D95C-4658-A3F9-F204C52BC76A}" );
                  return WorkpieceResult.EvaluationError;
                }
              }
              LTemplateFlankList = Workpiece.SelectObjects (
                                                "flank[(@direction='" + Nominals.FirstDirection.ConvertToString () + "') and (counting_no='" + CountingNo.ToString () + "')]" );
            }
            // No match is an error. Exactly one match becomes the template. Several matches only
            // log a warning, so no angle is copied, but EvalMode still switches to
            // SecondEvaluation.
            switch ( LTemplateFlankList.Count )
            {
              case 0 :
                Workpiece.Logger?.Error ( "can not find reference flank: '" + Nominals.FirstDirection.ConvertToString () + "' flank {AFB9D429-40E5-498A-9331-B69A976197E3}" );
                return WorkpieceResult.NoReferenceAvailable;
              case 1:
                LTemplateFlank = LTemplateFlankList[0];
                break;
              default :
                Workpiece.Logger?.Warn ( "reference flank is not defined clearly: '" + Nominals.FirstDirection.ConvertToString () + "' flank - no transformation {76846A48-03DE-440F-A08D-40970937A49E}" );
                break;
            }
            if ( LTemplateFlank != null )
            {
              // phi_baseN is read in degrees from the template's results and stored in radians. A
              // missing value gives NaN.
              _FlankFit.PhiFit = LTemplateFlank.ResultsNode.GetValue ( "phi_baseN", double.NaN ).DegToRad();
            }
            EvalMode = BevelEvaluationMask.SecondEvaluation;
          }
          break;
        // Nothing is set here, so EvalMode keeps its current value.
        case BevelFlankMode.Fit_First_M_2:
          break;
      }

      if ( ( LResult = base.DoBasicEvaluation ( AEvaluationStage ) ).IsNotOK () )
      {
        return LResult;
      }
      // Assigns line and column indices to _Points. CollectTopoMeshPoints filters _Points by these
      // indices, so this call must come first.
      LResult = SetMeshIndices ();
      // Uses the full nominal intervals, not ColumnIndexRange or LineIndexRange. TopoResults
      // therefore covers the whole grid, while the regressions below are restricted to the ranges.
      TopoResults = CollectTopoMeshPoints ( FlankNominals.LineInterval, FlankNominals.ColumnInterval );
      DoStoreAveragePosition();
      return WorkpieceResult.NoError;
    }

    protected void DoStoreAveragePosition ()
    {
    }

    /// <summary>
    /// Builds one deviation-over-length curve per column and per line from TopoResults, regresses
    /// each, then runs every enabled grid task.
    /// </summary>
    protected override WorkpieceResult DoAdditionalEvaluations ()
    {
      // Arrays are sized End + 1 so they can be indexed directly by grid index.
      ProfileRegressions = new TVector3D[ColumnIndexRange.End + 1];
      ProfileQuadraticRegressions = new TVector3D[ColumnIndexRange.End + 1];
      ProfileRegressions = new TVector3D[ColumnIndexRange.End + 1];
      ProfileLength = new double[ColumnIndexRange.End + 1];

      // each profile line
      for ( int colIndex = ColumnIndexRange.Start; colIndex <= ColumnIndexRange.End; colIndex++ )
      {
        // Collects one profile of valid points. X is cumulative length and Y is the deviation F.
        // Missing or invalid nodes are skipped, and length is measured from the last valid point.
        // For example, valid points 2.0 and then 3.0 apart give X = 0, 2, 5.
        List<TVector2D> LProfile = new List<TVector2D> ();
        TBevelPointResult LPrevPoint = null;
        TVector2D LPrevLength = new TVector2D ();
        for ( int lineIndex = LineIndexRange.Start; lineIndex <= LineIndexRange.End; lineIndex++ )
        {
          TVector2D LPoint = new TVector2D ();
          TBevelPointResult LPointResult = TopoResults
            .Where ( pt => pt.LineIndex == lineIndex && pt.ColumnIndex == colIndex )
            .FirstOrDefault ();

          if ( ( LPointResult != null ) && !LPointResult.Status.TestFlags ( StatusMask.Invalid ) )
          {
            if ( LPrevPoint == null )
            {
              LPoint.X = 0;
            }
            else
            {
              // Adds the straight radius–Z distance to the previous valid point onto the running
              // length.
              LPoint.X = MeshpointDistance ( LPointResult, LPrevPoint ) + LPrevLength.X;
            }
            LPoint.Y = LPointResult.F;
            LProfile.Add ( LPoint );
            LPrevPoint = LPointResult;
            LPrevLength = new TVector2D ( LPoint );
          }
        }
        // A regression needs at least two points. Otherwise the column keeps no regression and a
        // ProfileLength of 0.
        if ( LProfile.Count > 1 )
        {
          TVector3D LRegression;
          // The call with only false stores into the linear result. The call with the extra flags
          // stores into the quadratic one, whose Y and Z are used as linear and quadratic
          // coefficients later on.
          if ( CommonMath.RegressionFunc2D ( LProfile.ToArray (), out LRegression, false ) )
          {
            ProfileRegressions[colIndex] = LRegression;
          }
          if ( CommonMath.RegressionFunc2D ( LProfile.ToArray (), out LRegression, true, false,false ) )
          {
            ProfileQuadraticRegressions[colIndex] = LRegression;
          }
          // The last X is the profile's total arc length. It later serves as the chord end in the
          // C value and as the default projection length.
          ProfileLength[colIndex] = LProfile.Last ().X;
        }

      }

      // each lead line
      LeadRegressions = new TVector3D[LineIndexRange.End + 1];
      LeadQuadraticRegressions = new TVector3D[LineIndexRange.End + 1];
      LeadLength = new double[LineIndexRange.End + 1];
      // Lead curves are built exactly like the profile curves, with lines and columns swapped:
      // columns are walked within each line.
      for ( int lineIndex = LineIndexRange.Start; lineIndex <= LineIndexRange.End; lineIndex++ )
      {
        List<TVector2D> LLead = new List<TVector2D> ();
        TBevelPointResult LPrevPoint = null;
        TVector2D LPrevLength = new TVector2D ();
        for ( int colIndex = ColumnIndexRange.Start; colIndex <= ColumnIndexRange.End; colIndex++ )
        {
          TVector2D LPoint = new TVector2D ();
          TBevelPointResult LPointResult = TopoResults
            .Where ( pt => pt.LineIndex == lineIndex && pt.ColumnIndex == colIndex )
            .FirstOrDefault ();

          if ( ( LPointResult != null ) && !LPointResult.Status.TestFlags ( StatusMask.Invalid ) )
          {
            if ( LPrevPoint == null )
            {
              LPoint.X = 0;
            }
            else
            {
              LPoint.X = MeshpointDistance ( LPointResult, LPrevPoint ) + LPrevLength.X;
            }
            LPoint.Y = LPointResult.F;
            LLead.Add ( LPoint );
            LPrevPoint = LPointResult;
            LPrevLength = new TVector2D ( LPoint );
          }
        }
        if ( LLead.Count > 1 )
        {
          TVector3D LRegression;
          if ( CommonMath.RegressionFunc2D ( LLead.ToArray (), out LRegression, false ) )
          {
            LeadRegressions[lineIndex] = LRegression;
          }
          if ( CommonMath.RegressionFunc2D ( LLead.ToArray (), out LRegression, true, false, false ) )
          {
            LeadQuadraticRegressions[lineIndex] = LRegression;
          }
          LeadLength[lineIndex] = LLead.Last ().X;
        }
      }
      // Only enabled tasks of type "calculate grid" are processed. Each one writes its own result
      // feature nodes.
      foreach ( IXMLDOMNode LTaskNode in DOMDocumentExtension.GetNodes ( EvaluationNode, "tasks/task[@type='calculate grid']" )
                                                              .WhereIsEnabled () )
      {
        DoCalculateGrid ( LTaskNode );
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Writes, for one task, the per-point grid deviations, the form deviation statistics, and the
    /// profile and lead line values. Only the lead call's result is returned.
    /// </summary>
    WorkpieceResult DoCalculateGrid ( IXMLDOMNode ATaskNode  )
    {
      #region grid deviation
      IXMLDOMElement LGridDeviationNode = DOMDatastore.CreateResultFeatureNode ( ATaskNode, ResultsNode,
                                (DOMDatastore.GetFeatureNode ( ATaskNode, "grid_deviation" ) ) );
      IXMLDOMNode LTolerance = DOMDocumentExtension.GetNode ( 
                                 DOMDatastore.GetFeatureNode ( ATaskNode, "grid" ), 
                                 "tolerance/grid_tolerance" );

      if ( TopoResults != null )
      {
        int LPointCount = TopoResults.Length;
        // columns and lines come from the nominal intervals. pointscount is the number of valid
        // collected points, which can be less than columns times lines.
        IXMLDOMNode LValuesNode = DOMDocumentExtension.AddElement ( LGridDeviationNode, "values" )
                                                                   .SetAttributeValue ( "columns",FlankNominals.ColumnInterval.Length )
                                                                   .SetAttributeValue ( "lines", FlankNominals.LineInterval.Length )
                                                                   .SetAttributeValue ( "pointscount", LPointCount );
        for ( int LIndex = 0; LIndex < LPointCount; LIndex++ )
        {
          TopoResults[LIndex].StoreValueNode ( LValuesNode, LTolerance );
        }
      }
      #endregion
      #region total form deviation
      IXMLDOMElement LFormDeviationNode = DOMDatastore.CreateResultFeatureNode ( ATaskNode, ResultsNode,
                                  DOMDatastore.GetFeatureNode ( ATaskNode, "ff" ) );
      IXMLDOMElement LFormDeviation2Node = DOMDatastore.CreateResultFeatureNode ( ATaskNode, ResultsNode,
                                  DOMDatastore.GetFeatureNode ( ATaskNode, "ff_squared" ) );
      IXMLDOMElement LFormDeviation3Node = DOMDatastore.CreateResultFeatureNode ( ATaskNode, ResultsNode,
                                  DOMDatastore.GetFeatureNode ( ATaskNode, "Rff" ) );
      // The statistics are computed only if at least one of ff, ff_squared or Rff is requested by
      // the task.
      if ( LFormDeviationNode != null || LFormDeviation2Node != null || LFormDeviation3Node != null )
      {
        // collect deviation values
        var LDevs = TopoResults.Where ( pt => pt.Status.IsDrawStatusOK () )
                                .Select ( pt => pt.F );

        double LMean = CommonMath.MeanIgnoreNaN ( LDevs );
        CommonMath.MinMaxIgnoreNaN ( LDevs, out double LMinimum, out double LMaximum );

        // A NaN or infinite mean means no usable deviation. The error is recorded on the ff node.
        if ( CommonMath.IsInfinityOrNaN ( LMean ) )
        {
          return DOMDatastore.SetErrorInfo ( LFormDeviationNode, this, "failed calculation",
                     "{F428C754-1978-446F-8D7D-A5847A9753DF}", ATaskNode );
        }
        if ( LFormDeviationNode != null )
        {
          IXMLDOMElement LValuesNode = DOMDocumentExtension.AddElement ( LFormDeviationNode, "values" );
          LValuesNode.AddElement ( "value" )
                     .SetAttributeValue ( "characteristic", "minimum" )
                     .SetValue ( LMinimum );
          LValuesNode.AddElement ( "value" )
                     .SetAttributeValue ( "characteristic", "maximum" )
                     .SetValue ( LMaximum );
          LValuesNode.AddElement ( "value" )
                     .SetAttributeValue ( "characteristic", "mean" )
                     .SetValue ( LMean );

        }
        if ( LFormDeviation2Node != null )
        {
          // Sum of squared deviations. For example, F values 1, -2 and 3 give 14.
          var LThisF2 = LDevs.Select ( dev => dev * dev ).Sum ();
          LFormDeviation2Node.SetAttributeValue( "value", LThisF2 );
        }
        if ( LFormDeviation3Node != null )
        {
          // Range of the deviations. For example, a maximum of 3 and a minimum of -2 give 5.
          LFormDeviation3Node.SetAttributeValue ( "value", LMaximum - LMinimum );
        }
      }
      #endregion

      // The profile reference length is the arc length of the reference meshpoint's column. The
      // lead reference length is that of its line. Each becomes the default projection length.
      DoCalculate_Linevalues ( ProfileRegressions, ProfileQuadraticRegressions, ProfileLength, ProfileLength[FlankNominals.ReferenceMeshpoint.ColumnIndex], ATaskNode, ElementMode.Profile);
      return DoCalculate_Linevalues ( LeadRegressions, LeadQuadraticRegressions, LeadLength, LeadLength[FlankNominals.ReferenceMeshpoint.LineIndex], ATaskNode, ElementMode.Lead);
    }

    /// <summary>
    /// Computes the same ff, ff_squared and Rff features as the form-deviation region of
    /// DoCalculateGrid. It returns early with NoError when none of them is requested.
    /// </summary>
    WorkpieceResult DoCalculateFormdeviation ( IXMLDOMNode ATaskNode )
    {
      IXMLDOMElement LFormDeviationNode = DOMDatastore.CreateResultFeatureNode ( ATaskNode, ResultsNode,
                                  DOMDatastore.GetFeatureNode ( ATaskNode, "ff" ) );
      IXMLDOMElement LFormDeviation2Node = DOMDatastore.CreateResultFeatureNode ( ATaskNode, ResultsNode,
                                  DOMDatastore.GetFeatureNode ( ATaskNode, "ff_squared" ) );
      IXMLDOMElement LFormDeviation3Node = DOMDatastore.CreateResultFeatureNode ( ATaskNode, ResultsNode,
                                  DOMDatastore.GetFeatureNode ( ATaskNode, "Rff" ) );
      if ( LFormDeviationNode == null && LFormDeviation2Node == null && LFormDeviation3Node == null )
      {
        return WorkpieceResult.NoError;
      }
      // collect deviation values
      var LDevs = TopoResults.Where ( pt => pt.Status.IsDrawStatusOK () )
                              .Select ( pt => pt.F );

      double LMean = CommonMath.MeanIgnoreNaN ( LDevs );
      CommonMath.MinMaxIgnoreNaN ( LDevs, out double LMinimum, out double LMaximum );

      if ( CommonMath.IsInfinityOrNaN ( LMean ) )
      {
        return DOMDatastore.SetErrorInfo ( LFormDeviationNode, this, "failed calculation",
                   "{F428C754-1978-446F-8D7D-A5847A9753DF}", ATaskNode );
      }
      if ( LFormDeviationNode != null )
      {
        IXMLDOMElement LValuesNode = DOMDocumentExtension.AddElement ( LFormDeviationNode, "values" );
        LValuesNode.AddElement ( "value" )
                   .SetAttributeValue ( "characteristic", "minimum" )
                   .SetValue ( LMinimum );
        LValuesNode.AddElement ( "value" )
                   .SetAttributeValue ( "characteristic", "maximum" )
                   .SetValue ( LMaximum );
        LValuesNode.AddElement ( "value" )
                   .SetAttributeValue ( "characteristic", "mean" )
                   .SetValue ( LMean );
      }
      if ( LFormDeviation2Node != null )
      {
        var LThisF2 = LDevs.Select ( dev => dev * dev ).Sum ();
        LFormDeviation2Node.SetAttributeValue( "value", LThisF2 );
      }
      if ( LFormDeviation3Node != null )
      {
        LFormDeviation3Node.SetAttributeValue ( "value", LMaximum - LMinimum );
      }
      return WorkpieceResult.NoError;
    }

    #endregion

    #region "Mesh distances"


    /// <summary>
    /// Calculates the wheel distance (i.e. profile or lead length) between both measurements points on the 
    /// same nominal bevel grid point.
    /// </summary>
    /// <param name="Start">the first measurement point on this bevel wheel as a result container</param>
    /// <param name="End">the second measurement point as a result container. Must be on the same bevel wheel grid position.</param>
    /// <returns>The meshdistance, i.e. ProfileLength or LeadLength</returns>
    protected double MeshpointDistance ( TBevelPointResult Start, TBevelPointResult End )
    {
      double LResult = double.NaN;
      if ( ( Start == null ) || ( End == null ) )
      {
        return LResult;
      }
      LResult = CommonMath.Hypot ( Start.NominalXYZ.Radius - End.NominalXYZ.Radius,
                                    Start.NominalXYZ.Z - End.NominalXYZ.Z );
      return LResult;
    }
    #endregion
    #region "scan analysis"

    protected override void DoSetBogen ()
    {
      // Sets the scan arc over _Points using the contact-path filter.
      TBevelPointExtension.SetBogen ( _Points, FilterMode.fmFilterContactPath );
    }

    /// <summary>
    /// Leaves the points in their existing order.
    /// </summary>
    protected override WorkpieceResult DoSortPoints ()
    {
      return WorkpieceResult.NoError;
    }

    protected WorkpieceResult SetMeshIndices ()
    {
      // Writes line and column indices into _Points from the nominal grid. It always reports
      // NoError.
      BevelMath.MeshIndices ( FlankNominals, _Points );
      return WorkpieceResult.NoError;
    }

    protected override TErrorInfo DoCheckScanType ()
    {
      // Returns no error info for any scan type.
      return null;
    }

    /// <summary>
    /// Stores the points exactly as the base class does.
    /// </summary>
    protected override void DoStorePoints ( bool AStoreAllPoints )
    {
      base.DoStorePoints ( AStoreAllPoints );
    }

    #endregion

    #region " defines the profile and helix deviations of bevel wheels"

    /// <summary>
    /// Works out the profile and helix deviations of bevel wheels. However, it does some pretty complex stuff to
    /// make this work.
    /// </summary>
    /// <param name="ALine">Line (helix index) of bevel wheel measured data.</param>
    /// <param name="AColumn">Column (i.e. profile index) of bevel wheel measured data.</param>
    /// <param name="APitchPoint">Pitch point is returned if result is the pitch point position.</param>
    /// <returns>Profile and helix deviation as a <see cref="TBevelPointResult"/> object.</returns>
    protected TBevelPointResult GetMeshDeviationPoint ( int ALine, int AColumn, out TBevelPointResult APitchPoint )
    {
      // Picks the measured point with the grid indices nearest to the nominal grid point and
      // expresses it as deviations from that point. A default result is returned when either the
      // nominal point or any measured point is missing.
      APitchPoint = null;
      TBevelPointResult LNominal = FlankNominals.Gridpoints.Where ( item => ( ( item.LineIndex == ALine ) && ( item.ColumnIndex == AColumn ) ) ).FirstOrDefault ();
      if ( LNominal == null )
      {
        return new TBevelPointResult ();
      }
      var LMeasured = _Points.Where ( item => ( ( item.LineIndex == ALine ) && ( item.ColumnIndex == AColumn ) ) );
      TBevelPointResult LOrigResult = null;
      // Starts at +infinity so that the first candidate is always accepted. A later candidate
      // replaces it only if strictly closer, so ties keep the earlier point.
      double LPoint2per3DDist = double.PositiveInfinity;
      foreach ( var LCurPoint in LMeasured )
      {
        double LActDist = BevelMath.BevelPointDistance ( LCurPoint, LNominal );
        if ( LActDist < LPoint2per3DDist )
        {
          LOrigResult = LCurPoint;
          LPoint2per3DDist = LActDist;
        }
      }

      if ( LOrigResult == null )
      {
        return new TBevelPointResult ();
      }
      TBevelPointResult LResult = new TBevelPointResult ( LOrigResult );
      // FR is the normal deviation with the nominal FC also removed. FN is the plain normal
      // deviation. F keeps the measured FN. For example, measured FN 0.012 with nominal FN 0.002
      // and FC 0.004 gives FN 0.010, FR 0.006 and F 0.012.
      LResult.FR = LOrigResult.FN - LNominal.FN - LNominal.FC;
      LResult.FC = LNominal.FC;
      LResult.FN = LOrigResult.FN - LNominal.FN;
      LResult.F = LOrigResult.FN;
      // UVW becomes the measured point's nominal UVW.
      LResult.UVW = LOrigResult.NominalUVW;
      // The pitch point is recognised by object identity with the nominal reference meshpoint.
      if ( LNominal == FlankNominals.ReferenceMeshpoint )
      {
        APitchPoint = LResult;
      }
      return LResult;
    }

    /// <summary>
    /// Collects the topo results for the given line and column indices.
    /// </summary>
    /// <param name="ALines">Interval of line indices, helix, to search.</param>
    /// <param name="AColumns">Interval of column indices, profile to search.</param>
    /// <returns>Array of measured points.</returns>
    protected virtual TBevelPointResult[] CollectTopoMeshPoints ( TIndexInterval ALines, TIndexInterval AColumns)
    {
      List<TBevelPointResult> LPoints = new List<TBevelPointResult> ();

      // Walks the grid line by line, then column by column, and drops results flagged Invalid.
      // PitchResult changes only when the reference node yields a valid result.
      for ( int LineIndex = ALines.Start; LineIndex <= ALines.End; LineIndex++ )
      {
        for ( int ColumnIndex = AColumns.Start; ColumnIndex <= AColumns.End; ColumnIndex++ )
        {
          TBevelPointResult LCurrentPoint = GetMeshDeviationPoint ( LineIndex, ColumnIndex, out TBevelPointResult LPitchPoint );
          if ( !LCurrentPoint.Status.TestOneFlag ( StatusMask.Invalid ) )
          {
            LPoints.Add ( LCurrentPoint );
            if ( LPitchPoint != null )
            {
              PitchResult = LPitchPoint;
            }
          }
        }
      }
      return LPoints.ToArray ();
    }

    #endregion

    #region "basic calculation of some main features"

    /// <summary>
    /// Turns one set of per-line regressions into slope features (fH_a / fH_b), curvature features
    /// (C_a / C_b) and, for profiles only, w_f. The regression arrays are indexed by absolute grid
    /// index.
    /// </summary>
    private WorkpieceResult DoCalculate_Linevalues ( TVector3D[] ALinearRegressions, TVector3D[] AQuadraticRegressions,  
                                                          double[] AEndpositions, double AReferenceLength, IXMLDOMNode ATaskNode, ElementMode AMode = ElementMode.Profile )
    {
      int index_start;
      IXMLDOMNode LNode_fH = null;
      IXMLDOMNode LNode_C = null;
      IXMLDOMNode LNode_w = null;

      if ( AMode == ElementMode.Profile )
      {
        LNode_fH = DOMDatastore.CreateResultFeatureNode ( ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode ( ATaskNode, "fH_a" ) );
        LNode_C = DOMDatastore.CreateResultFeatureNode ( ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode ( ATaskNode, "C_a" ) );
        LNode_w = DOMDatastore.CreateResultFeatureNode ( ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode ( ATaskNode, "w_f" ) );
      }
      else if ( AMode == ElementMode.Lead )
      {
        LNode_fH = DOMDatastore.CreateResultFeatureNode ( ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode ( ATaskNode, "fH_b" ) );
        LNode_C = DOMDatastore.CreateResultFeatureNode ( ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode ( ATaskNode, "C_b" ) );
      }

      // Nothing is computed unless the task requests at least one of these features.
      if ( ( LNode_fH == null ) && ( LNode_C == null ) && ( LNode_w == null ) )
      {
        return WorkpieceResult.NoError;
      }
      TIndexInterval LInterval = null;
      // An optional "range" option with a "column" or "line" parameter narrows the interval. An
      // interval shorter than 2 falls back to the evaluation range.
      IXMLDOMNode LRange = ATaskNode.GetNode ( "option[@name='range']" );

      if ( LRange != null )
      {
        if ( AMode == ElementMode.Profile )
        {
          IXMLDOMNode LRangeParam = DOMDatastore.GetParameterNode ( LRange, "column" );

          if ( LRangeParam != null )
          {
            LInterval = LRangeParam.Get_IndexInterval ();
          }
        }
        if ( AMode == ElementMode.Lead )
        {
          IXMLDOMNode LRangeParam = DOMDatastore.GetParameterNode ( LRange, "line" );

          if ( LRangeParam != null )
          {
            LInterval = LRangeParam.Get_IndexInterval ();
          }
        }
      }

      if ( ( LInterval == null ) || ( LInterval.Length < 2 ) )
      {
        LInterval = AMode == ElementMode.Profile ? ColumnIndexRange : LineIndexRange;
      }
      // The "projection" option defaults to the reference length. NaN or infinity is reported as
      // an evaluation error.
      double LProjectionLength = DOMDatastore.GetOption ( ATaskNode, "projection", AReferenceLength );

      if ( CommonMath.IsInfinityOrNaN ( LProjectionLength ) )
      {
        return DOMDatastore.SetErrorInfo<WorkpieceResult> ( ResultsNode,
            Workpiece?.Logger, "missing evaluation_main_range", 
            "{87C10970-36BA-4AC0-ACC5-403D9A56C604}", WorkpieceResult.EvaluationError );
      }

      bool LShowInDegree = DOMDatastore.GetOption ( ATaskNode, "format", "" ) == "degree";

      // The index whose fH value is also written as the node's "value" defaults to the fit
      // reference point. The feature's "line" or "column" option can name "reference" or an
      // integer. With the Float style, a text such as "4.0" still parses as 4.
      int LReferenceIndex = ( AMode == ElementMode.Lead ) ? 
                            FitReferencePoint.LineIndex : 
                            FitReferencePoint.ColumnIndex;

      string LReferenceMode = ( AMode == ElementMode.Lead ) ? 
                    DOMDatastore.GetOption( DOMDatastore.GetFeatureNode ( ATaskNode, "fH_b" ), 
                    "line", "" ) : 
                    DOMDatastore.GetOption( DOMDatastore.GetFeatureNode( ATaskNode, "fH_a" ),
                    "column", "" );

      if ( !string.IsNullOrEmpty( LReferenceMode ) )
      {
        if ( LReferenceMode == "reference" )
        {
          LReferenceIndex = ( AMode == ElementMode.Lead ) ? FitReferencePoint.LineIndex : FitReferencePoint.ColumnIndex;
        }
        else if ( int.TryParse ( LReferenceMode,System.Globalization.NumberStyles.Float, 
                                 System.Globalization.CultureInfo.InvariantCulture,  out int LIndex ) 
                )
        {
          LReferenceIndex = LIndex;
        }
      }

      bool LSpiralDoConvex = false;
      if ( AMode == ElementMode.Lead )
      {
        // For leads, the sign option "spiral_orientation" multiplies each fH value by the flank
        // and helix direction signs.
        LSpiralDoConvex = DOMDatastore.GetOption( DOMDatastore.GetFeatureNode( ATaskNode, "fH_b" ), "sign", "" ) == "spiral_orientation";
      }
      // The index whose C value is written as the node's "value" is chosen the same way, from the
      // C_a or C_b feature options.
      int LCenterAlphaIndex = ( AMode == ElementMode.Lead ) ? FitReferencePoint.LineIndex : FitReferencePoint.ColumnIndex;

      string LCenterAlphaStr = ( AMode == ElementMode.Lead ) ? 
                DOMDatastore.GetOption( DOMDatastore.GetFeatureNode ( ATaskNode, "C_b" ), 
                "line", "" ) : 
                DOMDatastore.GetOption( DOMDatastore.GetFeatureNode( ATaskNode, "C_a" ), 
                "column", "" );

      if ( !string.IsNullOrEmpty( LCenterAlphaStr ) )
      {
        if ( LCenterAlphaStr == "reference" )
        {
          LCenterAlphaIndex = ( AMode == ElementMode.Lead ) ? FitReferencePoint.LineIndex : FitReferencePoint.ColumnIndex;
        }
        else if ( int.TryParse ( LCenterAlphaStr, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out int LIndex )
                )
        {
          LCenterAlphaIndex = LIndex;
        }
      }

      if ( LNode_fH != null )
      {
        // Each fH is the negated regression slope times the projection length. For example, slope
        // 0.0004 with projection 25 gives -0.01. In degree format the value is replaced by atan of
        // the un-negated slope, and the sign factor is dropped.
        double[] LValues = new double[LInterval.Length];
        for ( int LIndex = LInterval.Start; LIndex <= LInterval.End; LIndex++ )
        {
          LValues[LIndex - LInterval.Start] = -ALinearRegressions[LIndex].Y * LProjectionLength;
          if ( LSpiralDoConvex )
          {
            LValues[LIndex - LInterval.Start] *= FlankDirection.AsInteger () * Nominals.HelixDirection.AsInteger ();
          }
          if ( LShowInDegree )
          {
            LValues[LIndex - LInterval.Start] = Math.Atan (ALinearRegressions[LIndex].Y).RadToDeg ();
          }
        }
        double LMean = CommonMath.MeanIgnoreNaN (LValues);
        CommonMath.MinMaxIndex ( LValues, out int LMinIndex, out int LMaxIndex );

        // The single "value" is written only when the reference index lies inside the interval.
        // The full vector is stored regardless.
        if ( ( LReferenceIndex >= 0 ) && ( LReferenceIndex >= LInterval.Start ) && ( LReferenceIndex - LInterval.Start < LValues.Length ) )
        {
          LNode_fH.SetAttributeValue ( "value", LValues[LReferenceIndex - LInterval.Start], false );
        }
        if ( CommonMath.IsInfinityOrNaN ( LMean ) )
        {
          return DOMDatastore.SetErrorInfo ( LNode_fH, this, "failed calculation", "{7878D35B-3034-4D36-B747-455F22D472D6}", ATaskNode );
        }
        DOMDatastore.DoStoreVectorND ( LNode_fH.AddElement ( "values" ), LValues, LMean, LMinIndex, LMaxIndex );
        if ( LNode_w != null )
        {
          double LPropValue = double.NaN;
          double LPropTemp = double.NaN;
          index_start = -1;
          double LPropLength = double.NaN;
          // Takes the first finite slope scanning up from Start, which excludes End. It then takes
          // the last finite slope scanning down from End, which excludes Start.
          for ( int LIndex = LInterval.Start; LIndex < LInterval.End; LIndex++ )
          {
            if ( ALinearRegressions[LIndex].Y.IsDoubleFinite () )
            {
              LPropValue = -ALinearRegressions[LIndex].Y;
              index_start = LIndex;
              break;
            }
          }
          // find valid profile until actual measured profile
          for ( int index = LInterval.End; index > LInterval.Start; --index )
          {
            if ( ALinearRegressions[index].Y.IsDoubleFinite () )
            {
              LPropTemp = -ALinearRegressions[index].Y;
              // The distance between these two columns is measured on the fit reference point's
              // line. It is NaN if either node is missing from TopoResults.
              LPropLength = MeshpointDistance ( 
                            TopoResults.Where ( pt => pt.ColumnIndex == index && pt.LineIndex == FitReferencePoint.LineIndex ).FirstOrDefault (),
                            TopoResults.Where ( pt => pt.ColumnIndex == index_start && pt.LineIndex == FitReferencePoint.LineIndex ).FirstOrDefault ()
                              );
              break;
            }
          }
          if ( ( (LPropTemp - LPropValue ).IsInfinityOrNaN() ) || ( LPropLength == 0 ) )
          {
            return DOMDatastore.SetErrorInfo ( LNode_fH, this, "failed calculation", "{69ED6AA9-F46B-4633-93A0-8F8B665B1766}", ATaskNode );
          }

          // The slope change per length is scaled by 10, then turned into degrees or multiplied by
          // the projection. For example, negated slopes -0.001 and -0.0004 over length 20 give
          // -0.0003, which becomes -0.0075 with projection 25.
          double LPropResult = ( LPropValue - LPropTemp ) / LPropLength * 10;
          if ( LShowInDegree )
          {
            LPropResult = Math.Atan ( LPropResult ).RadToDeg ();
          }
          else
          {
            LPropResult *= LProjectionLength;
          }
          LNode_w.SetAttributeValue ( "value", LPropResult, false );
          if ( LShowInDegree )
          {
            LNode_w.SetAttributeValue ( "unit", "degree" );
          }
        }
      }
      if ( LNode_C != null )
      {
        // For each line, the quadratic regression minus its chord between X = 0 and X = line
        // length is evaluated at its vertex -Y / (2Z). For example, 0.001x - 0.0001x² over length
        // 10 has a zero chord, and its vertex at 5 gives 0.0025.
        double[] LValues = new double[LInterval.Length];
        for ( int LIndex = LInterval.Start; LIndex <= LInterval.End; LIndex++ )
        {
          double LLength = AEndpositions[LIndex];
          TVector3D LLine = CommonMath.CalculateLine ( 
                    new TVector2D ( 0, CommonMath.PolynomValue ( 0, AQuadraticRegressions[LIndex] ) ),
                    new TVector2D ( LLength,   CommonMath.PolynomValue( LLength, AQuadraticRegressions[LIndex]) ) );
          LLine = AQuadraticRegressions[LIndex] - LLine;
          double LZero = CommonMath.PolynomValue ( -0.5 * LLine.Y / LLine.Z, LLine );
          LValues[LIndex - LInterval.Start] = LZero;
        }

        double LMean = CommonMath.MeanIgnoreNaN ( LValues );
        CommonMath.MinMaxIndex ( LValues, out int LMinIndex, out int LMaxIndex );
        // The single "value" is written only when the chosen C index lies inside the interval.
        if ( ( LCenterAlphaIndex >= 0 ) && ( LCenterAlphaIndex >= LInterval.Start ) && ( LCenterAlphaIndex - LInterval.Start < LValues.Length ) )
        {
          LNode_C.SetAttributeValue ( "value", LValues[LCenterAlphaIndex - LInterval.Start], false );
        }
        if ( CommonMath.IsInfinityOrNaN ( LMean ) )
        {
          return DOMDatastore.SetErrorInfo ( LNode_C, this, "failed calculation", "{57DD43E8-7520-404D-85A8-660CF93F4A0F}", ATaskNode );
        }
        DOMDatastore.DoStoreVectorND ( LNode_C.AddElement ( "values" ), LValues, LMean, LMinIndex, LMaxIndex );
      }
      return WorkpieceResult.NoError;
    }
    #endregion

    #region "imaging"

    /// <summary>
    /// Another topography with the same counting number is at distance 0. Any other object gives
    /// NaN.
    /// </summary>
    public double Dist ( IDistancedObject AOtherObject )
    {
      if ( ( AOtherObject is TBevelFlankTopography LOtherFlank ) && ( CountingNo == LOtherFlank.CountingNo ) )
      {
        return 0;
      }
      return double.NaN;
    }
    #endregion
  }
}
