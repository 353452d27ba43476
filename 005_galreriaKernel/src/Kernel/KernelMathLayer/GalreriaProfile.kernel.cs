/*
 * Further profile evaluations on the same range-regression data. They cover crowning height,
 * deviation and position; relief amount and length from where a main and a relief regression
 * intersect; a harmonic amplitude from resampled deviations; hump height and position; indentation
 * through GalreriaCommon; and a dynamic zone evaluation that builds a K-chart tolerance shape and
 * derives dynamic Falpha, ffalpha, fHalpha and overrun. Each method creates the result nodes of
 * the requested features, returns NoError when none are requested, selects a range, converts
 * diameter options into model coordinates with the supplied converters, and records failures
 * through SetErrorInfo. Intervals come from DoGetOptionIntervall or DoGetParameterIntervall, which
 * fall back to a default when the option is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MSXML2;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
  /// <summary>
  /// Profil
  /// </summary>
  [System.Diagnostics.CodeAnalysis.SuppressMessage( "Major Code Smell", "S1125:Boolean literals should not be redundant", Justification = "<Ausstehend>" )]
  [System.Diagnostics.CodeAnalysis.SuppressMessage( "Minor Code Smell", "S121:Control structures should use curly braces", Justification = "<Ausstehend>" )]
  public static partial class GalreriaProfile<TypeRangeDefinition>
    where TypeRangeDefinition : TProfileRangeDefinition
  {
    internal static WorkpieceResult DoCalculateCrowning( TCommonRootObject APointObject, TRangeRegressions<TypeRangeDefinition> ARangeRegressions, FuncConvertDiameterToModelBase AConvertDiameterToModelBase, FuncConvertModelBaseToDiameter AConvertModelBaseToDiameter, TInternalExternal AInternalExternal, FuncGetRangeInterval AGetInterval, IXMLDOMNode ATaskNode )
    {
      // Calpha, fCalpha and dC come from one crowning evaluation and share every error exit.
      IXMLDOMNode nominal_Calpha = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "Calpha" ) );
      IXMLDOMNode nominal_fCalpha = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "fCalpha" ) );
      IXMLDOMNode nominal_dC = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "dC" ) );

      if ( nominal_Calpha == null && nominal_fCalpha == null && nominal_dC == null )
        return WorkpieceResult.NoError;

      // The slope option is read from the dC feature definition, not from the task options.
      bool according_to_slope = DOMDatastore.GetOption( DOMDatastore.GetFeatureNode( ATaskNode, "dC" ), "according_to_slope", false );

      string range_name = ATaskNode.GetOption( "regression", "" );
      TRangeRegression<TypeRangeDefinition> range = range_name.IsNullOrEmpty() ? ARangeRegressions.Find( item => item.Definition.Type == RangeSpecific.Base ) : ARangeRegressions.Find( item => item.Definition.Name == range_name );
      if ( range == null || range.Regression.IsNaN )
      {
        return DOMDatastore.SetErrorInfo( new[] { nominal_Calpha, nominal_fCalpha, nominal_dC }, APointObject, "invalid evaluation_main_range", "{AB152074-4024-4947-8351-44236ED1E4A2}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      // Without a "reference" option, the range's own evaluation interval is used; with one, its
      // diameters are converted to model coordinates.
      TInterval reference = DoGetOptionIntervall( ATaskNode, "reference", AConvertDiameterToModelBase, AGetInterval( null, range.Definition, false ) );
      if ( reference.IsNaN )
      {
        return DOMDatastore.SetErrorInfo( new[] { nominal_Calpha, nominal_fCalpha, nominal_dC }, APointObject, "invalid evaluation_main_range", "{3B3BA446-8C87-406F-AA0A-6A597D67A846}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      // A quadratic term is required because the vertex formulas below divide by coefficient 2.
      if ( !range.Regression.IsTridimensional )
      {
        return DOMDatastore.SetErrorInfo( new[] { nominal_Calpha, nominal_fCalpha, nominal_dC }, APointObject, "failed calculation", "{BA856B3C-E38D-4454-A991-398C3EB41831}", ATaskNode, WorkpieceResult.EvaluationError );
      }

      // projected regression
      var projected_regression = CommonMath.CalculateLine( 
        new TVector2D( reference.Start, CommonMath.PolynomValue( reference.Start, range.Regression ) ),
        new TVector2D( reference.End, CommonMath.PolynomValue( reference.End, range.Regression ) ) ); 
      
      // For example, y = 0.1 + 0.2x − 0.05x² on [0, 4] has the chord y = 0.1, and the difference
      // 0.2x − 0.05x² peaks at x = 2 with value 0.2.
      projected_regression = range.Regression - projected_regression;

      // vertex of parabola
      double vertex_x = -0.5 * projected_regression[1] / projected_regression[2];
      double Calphamax1 = CommonMath.PolynomValue(vertex_x, projected_regression );
      // fCalpha is the measured crowning minus the nominal crowning modification value.
      double Calpha = Calphamax1 - range.Definition.CrowningModification.Value;

      // get crowning location from regression
      if ( according_to_slope )
      {
        var slope_regression = range.Definition.SlopeModification.Regression;
        slope_regression = range.Definition.SlopeModification.Regression.AdjustSlopeGradientSign( range.Definition.SlopeModification.SlopeSign, AInternalExternal );

        double xmin = 0.5;
        double dy = slope_regression[1];
        // This is where the regression's derivative r1 + 2·r2·x equals the slope modification's
        // gradient dy, so x = (dy − r1)/(2·r2).
        vertex_x = xmin*(dy - range.Regression[1]) / range.Regression[2];
      }
      else
      {
        double xmin = -0.5;
        // This is the stationary point of the regression, x = −r1/(2·r2).
        vertex_x = xmin*range.Regression[1] / range.Regression[2];
      }

      // A vertex outside the reference interval is clamped to its nearest end.
      vertex_x = IntervalExtension.CutToInterval( vertex_x, reference, out bool on_the_edge );

      // The position is reported as a diameter in dC.
      double dCd = AConvertModelBaseToDiameter( vertex_x );

      if ( Calpha.IsInfinityOrNaN() || Calphamax1.IsInfinityOrNaN() || dCd.IsInfinityOrNaN() )
      {
        return DOMDatastore.SetErrorInfo( new[] { nominal_Calpha, nominal_fCalpha, nominal_dC }, APointObject, "failed calculation", "{B8A9FAF7-E0B1-4C78-9643-27270320E7CC}", ATaskNode, WorkpieceResult.EvaluationError );
      }

      // Calpha carries the chord-reduced peak plus its reference interval as diameters, and the
      // full regression is stored beside it.
      nominal_Calpha.SetAttributeValue( "value", Calphamax1 )
        .AddElement( "reference" ).SetAttributeValue( "df", AConvertModelBaseToDiameter( reference.Start ) ).SetAttributeValue( "da", AConvertModelBaseToDiameter( reference.End ) );
      range.Regression.Store( nominal_Calpha.AddElement( "regression" ) );

      nominal_fCalpha.SetAttributeValue( "value", Calpha );

      nominal_dC.SetAttributeValue( "value", dCd );
      range.Regression.Store( nominal_dC.AddElement( "regression" ) );

      return WorkpieceResult.NoError;
    }

    internal static WorkpieceResult DoCalculateRelief( TCommonRootObject APointObject, TRangeRegressions<TypeRangeDefinition> ARangeRegressions, TInternalExternal AInternalExternal, FuncGetRangeInterval AGetInterval, FuncConvertDiameterToModelBase AConvertDiameterToModelBase, IXMLDOMNode ATaskNode, string ATitleAmount, string ATitleLength, string ADefaultReliefName, int ASign, double ALengthFactor )
    {
      // The feature names are passed in, so one routine serves several relief features with
      // different titles, signs and defaults.
      IXMLDOMNode nominal_relief = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, ATitleAmount ) );

      IXMLDOMNode node_relief_window_size = DOMDatastore.GetFeatureNode( ATaskNode, ATitleLength );
      IXMLDOMNode nominal_relief_window_size = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, node_relief_window_size );
      // Any materialside other than "negative" counts as positive; the factor sets the sign of the
      // relief amount at 515.
      int materialside = DOMDatastore.GetOption( ATaskNode, "materialside", "positive" ) == "negative" ? -1 : +1;

      if ( nominal_relief == null && nominal_relief_window_size == null )
        return WorkpieceResult.NoError;

      // An "override" diameter on the length feature replaces the intersection as the relief start
      // at 471. Without one, the value is NaN and not finite.
      double ditip = AConvertDiameterToModelBase( DOMDatastore.GetParameter( DOMDatastore.GetOptionNode( node_relief_window_size, "override" ), "d", double.NaN ) );

      // get evaluation range and relief window definitions
      var relief_node = DOMDatastore.GetOptionNode( ATaskNode, "relief_definition" );

      TRangeRegression<TypeRangeDefinition> main_range;
      var chord_node = DOMDatastore.GetParameterNode( relief_node, "main" );
      TRangeRegression<TypeRangeDefinition> range;
      var relief_node2 = DOMDatastore.GetParameterNode( relief_node, "relief" );

      TReliefMode main_mode;
      // The main regression defaults to the Base range, and the relief regression to
      // ADefaultReliefName.
      var main_regression = GetReliefRegression( chord_node, ARangeRegressions, out main_range, AGetInterval, AConvertDiameterToModelBase, out main_mode, "" );

      TReliefMode relief_mode;
      var relief_regression = GetReliefRegression( relief_node2, ARangeRegressions, out range, AGetInterval, AConvertDiameterToModelBase, out relief_mode, ADefaultReliefName );

      if ( main_regression.IsNaN || relief_regression.IsNaN )
      {
        return DOMDatastore.SetErrorInfo( new[] { nominal_relief, nominal_relief_window_size }, APointObject, "failed calculation", "{7994E9D0-C19C-4A0A-94FD-F1A7226B3D9D}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      // These are the evaluation and extension (non-material) intervals of both ranges.
      var main_evaluation_range = AGetInterval( null, main_range.Definition, false );
      var relief_evaluation_range = AGetInterval( null, range.Definition, false );
      var main_non_material_range = AGetInterval( null, main_range.Definition, true );
      var relief_non_material_range = AGetInterval( null, range.Definition, true );

      double dia = double.NaN;
      // Intersections of the two regression curves are the candidate relief start positions.
      var intersections = CommonMath.PointsOfIntersection( main_regression, relief_regression ).Select( d => (double)d ).ToList();
      // No intersection leaves dia NaN. One is taken directly. With two, the one nearer the border
      // between the ranges wins. More than two throws.
      switch ( intersections.Count )
      {
        case 0:
          break;
        case 1:
          dia = intersections[0];
          break;
        case 2:
          // take the intersection next to the border between both ranges
          double border_center;
          // The border is the pair of facing range ends closest together. For example, main [2, 8]
          // and relief [8.2, 10] give a border center of 8.1, so of the intersections 3.0 and 8.3,
          // 8.3 is chosen.
          if ( Math.Abs( main_evaluation_range.Start - relief_evaluation_range.End ) < Math.Abs( main_evaluation_range.End - relief_evaluation_range.Start ) )
            border_center = ( main_evaluation_range.Start + relief_evaluation_range.End ) / 2.0;
          else
            border_center = ( main_evaluation_range.End + relief_evaluation_range.Start ) / 2.0;
          dia = Math.Abs( border_center - intersections[0] ) < Math.Abs( border_center - intersections[1] ) ? intersections[0] : intersections[1];
          break;
        default:
          throw new InvalidOperationException( "{472670B9-61FF-4C2B-A4DD-6F76941711A2}" );
      }
      TInterval non_material_range = new TInterval( main_non_material_range );
      non_material_range.Expand( relief_non_material_range );
      // An intersection outside the combined extension ranges is discarded. The error is recorded
      // at 523, but the calculation continues.
      if ( !non_material_range.IsIncluding( dia, true ) )
        dia = double.NaN;

      // determine end of support chord length in model space coordinates
      double amount_end = double.NaN;
      var xml_amount_end_node = DOMDatastore.GetParameterNode( relief_node, "amount_end" );
      if ( xml_amount_end_node != null )
        amount_end = AConvertDiameterToModelBase( xml_amount_end_node.GetAttributeValue( "value", double.NaN ) );
      else
        amount_end = ( main_evaluation_range.Mean - relief_evaluation_range.Mean ) * AInternalExternal.AsDouble() < 0.0 ? relief_non_material_range.End : relief_non_material_range.Start;

      // we need a diameter for the positon of this endpoint
      if ( amount_end <= 0.0 || double.IsNaN( amount_end ) )
      {
        return DOMDatastore.SetErrorInfo( new[] { nominal_relief, nominal_relief_window_size }, APointObject, "invalid evaluation_range", "{8549EBA8-29B5-46E2-B558-514C834FDEEF}", ATaskNode, WorkpieceResult.EvaluationError );
      }

      // find relief position within range
      double diTip = dia;
      if ( ditip.IsDoubleFinite() )
        diTip = ditip;
      // For example, amount_end 10 and diTip 8.3 with all factors 1 give a relief length of 1.7.
      double relief_amount_material = ( amount_end - diTip ) * AInternalExternal.AsDouble() * ASign * ALengthFactor;

      // determine start of support chord length in model space coordinates
      double amount_start = double.NaN;
      var xml_amount_start_node = DOMDatastore.GetParameterNode( relief_node, "amount_start" );
      if ( xml_amount_start_node != null )
        amount_start = AConvertDiameterToModelBase( xml_amount_start_node.GetAttributeValue( "value", double.NaN ) );
      else
        amount_start = dia;

      // we need a diameter for the positon of this endpoint
      if ( amount_start <= 0.0 || double.IsNaN( amount_start ) )
      {
        return DOMDatastore.SetErrorInfo( new[] { nominal_relief, nominal_relief_window_size }, APointObject, "invalid evaluation_range", "{14B9DCF3-D930-4A65-93D0-615014BEFD64}", ATaskNode, WorkpieceResult.EvaluationError );
      }

      // bu is the main regression at the start and au the relief regression at the end, both
      // evaluated in decimal.
      double bu = (double)CommonMath.PolynomValue( (decimal)amount_start, main_regression );
      double au = (double)CommonMath.PolynomValue( (decimal)amount_end, relief_regression );

      // In this mode the relief end value comes from the measured point nearest amount_end instead
      // of the regression.
      if ( relief_mode == TReliefMode.LastMeasuringpoint )
      {
        TVector2D relief_tip_point = TVector2D.NaN;
        double relief_tip_distance = double.PositiveInfinity;
        var main_range_definition = ARangeRegressions.Find( item => item.Definition.Type == RangeSpecific.Base ).Definition;
        // The search interval runs from the mean of the Base evaluation range to amount_end,
        // whichever side amount_end lies on.
        TInterval main_non_material_interval = new TInterval( AGetInterval( null, main_range_definition, false ).Mean );
        main_non_material_interval.Expand( amount_end );
        // Ties keep the first point found because the comparison is strict. With no point inside
        // the interval, au becomes NaN and Farelst fails at 517.
        for ( int i = 0; i < ARangeRegressions.Points.Length; i++ )
        {
          TVector2D relief_point = ARangeRegressions.Points[i];
          if ( main_non_material_interval.IsIncluding( relief_point[0], true ) )
          {
            double distance = Math.Abs( relief_point[0] - amount_end );
            if ( relief_tip_distance > distance )
            {
              relief_tip_distance = distance;
              relief_tip_point = relief_point;
            }
          }
        }
        au = relief_tip_point[1];
      }

      // For example, bu 0.5 and au −1.5 with materialside +1 give a relief amount of 2.0.
      double Farelst = ( bu - au ) * materialside;

      // These errors are only recorded. The values are still written below, and the failure is
      // returned at 538.
      if ( Farelst.IsInfinityOrNaN() )
      {
        DOMDatastore.SetErrorInfo( nominal_relief, APointObject, "failed calculation", "{846999C8-D0F9-4895-92B3-71D8188968B4}", ATaskNode, WorkpieceResult.EvaluationError );
      }
      if ( double.IsNaN( dia ) )
      {
        DOMDatastore.SetErrorInfo( nominal_relief_window_size, APointObject, "no valid regression intersection points", "{8CB6F7D0-21AF-4E03-AA67-930397025E65}", ATaskNode, WorkpieceResult.EvaluationError );
      }
      else if ( relief_amount_material.IsInfinityOrNaN() )
      {
        DOMDatastore.SetErrorInfo( nominal_relief_window_size, APointObject, "failed calculation", "{EE56ACC5-6551-43F6-96F9-21D8D0B11546}", ATaskNode, WorkpieceResult.EvaluationError );
      }

      nominal_relief.SetAttributeValue( "value", Farelst ).SetAttributeValue( "start", bu ).SetAttributeValue( "end", au );
      // A relief length is written only when the main and relief ranges differ by name; start and
      // end are written in every case.
      if ( main_range.Definition.Name != range.Definition.Name )
        nominal_relief_window_size.SetAttributeValue( "value", relief_amount_material );
      nominal_relief_window_size.SetAttributeValue( "start", dia ).SetAttributeValue( "end", amount_end );
      // The chord regressions are stored only for definitions that carry a "reference" parameter.
      if ( DOMDatastore.GetParameterNode( DOMDatastore.GetParameterNode( relief_node, "main" ), "reference" ) != null )
        main_regression.Store( nominal_relief.AddElement( "main_chord_regression" ) );
      if ( DOMDatastore.GetParameterNode( DOMDatastore.GetParameterNode( relief_node, "relief" ), "reference" ) != null )
        relief_regression.Store( nominal_relief.AddElement( "relief_chord_regression" ) );
      if ( Farelst.IsInfinityOrNaN() || relief_amount_material.IsInfinityOrNaN() )
        return WorkpieceResult.EvaluationError;
      return WorkpieceResult.NoError;
    }

    internal static WorkpieceResult DoCalculateHarmonicAmplitude( TCommonRootObject APointObject, TRangeRegressions<TGearProfileRangeDefinition> ARangeRegressions, double ARb, double AZz, IXMLDOMNode ATaskNode )
    {
      WorkpieceResult workpiece_result = WorkpieceResult.NoError;
      // H1alpha is the only feature here.
      IXMLDOMNode result_node = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "H1alpha" ) );
      if ( result_node == null )
        return WorkpieceResult.NoError;

      var range = ARangeRegressions.Find( item => item.Definition.Type == RangeSpecific.Base );

      // The diameter interval from "reference" is converted to roll length with base diameter
      // 2·ARb and then ordered.
      var eval_interval = DOMDatastore.Get_DiameterInterval( DOMDatastore.GetOptionNode( ATaskNode, "reference" ).GetNode( "interval" ), range.Definition.D ).DiameterToRho( ARb * 2 );
      eval_interval.Normalize();
      if ( eval_interval.IsNaN )
      {
        return DOMDatastore.SetErrorInfo( result_node, APointObject, "invalid evaluation_range", "{002B949B-1563-4475-885B-6C0B09836798}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      // The interval must span one to three pitches in roll angle, length/ARb between 2π/AZz and
      // 6π/AZz. For example, AZz 20 and ARb 40 allow lengths from about 12.57 to 37.70.
      if ( ( eval_interval.Length / ARb ) < ( ( 2 * Math.PI ) / AZz ) )
      {
        return DOMDatastore.SetErrorInfo( result_node, APointObject, "invalid evaluation_range", "{EB0338A6-8A00-4D7D-A0EB-8244B3D252FD}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      if ( ( eval_interval.Length / ARb ) > ( ( 6 * Math.PI ) / AZz ) )
      {
        return DOMDatastore.SetErrorInfo( result_node, APointObject, "invalid evaluation_range", "{4985990A-8646-4690-BA65-CDD60CF2E418}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      // The grid gets 10 steps per pitch. One pitch gives 5·AZz·(2π·ARb/AZz)/(ARb·π) + 1 = 11
      // points, so one tooth period spans 10 samples.
      int xres = (int)( Math.Round( ( ( AZz * 5 ) * ( eval_interval.End - eval_interval.Start ) ) / ARb / Math.PI + 1 ) );
      if ( xres < 2 )
      {
        return DOMDatastore.SetErrorInfo( result_node, APointObject, "invalid evaluation_range", "{DCCC04EE-F43C-4029-858D-E06CC13ED2D4}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      // initialize measured values
      TVector2D[] parvmv = ARangeRegressions.Points;
      // Measured points, assumed ordered by position, must cover both interval ends.
      if ( parvmv[0][0] > eval_interval.Start )
      {
        return DOMDatastore.SetErrorInfo( result_node, APointObject, "invalid measuring data", "{7AEDC14D-F608-4F2E-BB3B-066210BEB638}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      if ( parvmv[parvmv.Length - 1][0] < eval_interval.End )
      {
        return DOMDatastore.SetErrorInfo( result_node, APointObject, "invalid measuring data", "{92103B85-1CE6-4870-A449-CC212B152927}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      double dx = ( eval_interval.End - eval_interval.Start ) / ( xres - 1 );
      var parvn = new TVector2D[xres];

      for ( int i = 0; i < xres; i++ )
        parvn[i][0] = eval_interval.Start + i * dx;
      int switch_i = 0;

      // One pass over consecutive measured pairs: a grid point lying strictly between a pair is
      // interpolated, then the next grid point is taken.
      for ( int i = 0; i < ARangeRegressions.Points.Length - 1; i++ )
      {
        if ( parvmv[i][0] < parvn[switch_i][0] && parvn[switch_i][0] < parvmv[i + 1][0] )
        {
          parvn[switch_i][1] = CommonMath.Interpolate( parvn[switch_i][0], parvmv[i], parvmv[i + 1], false );
          switch_i++;
          if ( switch_i == xres )
            break;
        }
      }

      // subtract regression function
      var regression = new TVector3D();
      // A fitted polynomial is subtracted, so only the residual waviness enters the amplitude.
      if ( !CommonMath.RegressionFunc2D( parvn, out regression, false, false, false ) )
      {
        return DOMDatastore.SetErrorInfo( result_node, APointObject, "invalid measuring data", "{F27E8225-9E5E-4BA6-85D0-045BC855A096}", ATaskNode, WorkpieceResult.EvaluationError );
      }

      for ( int i = 0; i < parvn.Length; i++ )
        parvn[i][1] -= CommonMath.PolynomValue( parvn[i][0], regression );

      // calculate amplitude
      int res = 10 * ( xres / 10 );
      double re = 0, im = 0;
      for ( int i = 0; i < res; i++ )
      {
        // This is a single-frequency Fourier sum at 0.1 cycles per sample, the tooth period of the
        // grid.
        re += parvn[i][1] * Math.Cos( 2 * Math.PI * i * 0.1 );
        im += parvn[i][1] * Math.Sin( 2 * Math.PI * i * 0.1 );
      }
      double amp = CommonMath.Hypot( re, im );
      // the same again for the end
      re = 0;
      im = 0;

      // The same sum over the last res samples uses absolute indices for the phase, which captures
      // waviness near the interval end.
      for ( int i = xres - 1; i >= xres - res; i-- )
      {
        re += parvn[i][1] * Math.Cos( 2 * Math.PI * i * 0.1 );
        im += parvn[i][1] * Math.Sin( 2 * Math.PI * i * 0.1 );
      }
      amp += CommonMath.Hypot( re, im );
      // The two magnitudes are added and scaled by 2/res.
      amp = 2 * amp / res;

      if ( amp.IsInfinityOrNaN() )
      {
        return DOMDatastore.SetErrorInfo( result_node, APointObject, "failed calculation", "{635C7FD8-11AF-40D5-BF24-10ECB30FDCCA}", ATaskNode, WorkpieceResult.EvaluationError );
      }

      result_node.SetAttributeValue( "value", amp );
      return workpiece_result;
    }

    internal static WorkpieceResult DoCalculateProfileHump( TCommonRootObject APointObject, TRangeRegressions<TGearProfileRangeDefinition> ARangeRegressions, FuncConvertDiameterToModelBase AConvertDiameterToModelBase, FuncConvertModelBaseToDiameter AConvertModelBaseToDiameter, TInternalExternal AInternalExternal, IXMLDOMNode ATaskNode )
    {
      IXMLDOMNode nominal_hump_h = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "hump_h" ) );
      IXMLDOMNode nominal_hump_dh = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "hump_dh" ) );
      IXMLDOMNode node_plot = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "hump_guide" ) );

      if ( nominal_hump_h == null && nominal_hump_dh == null )
        return WorkpieceResult.NoError;

      // Only the Base range is used for the hump.
      TRangeRegression<TGearProfileRangeDefinition> range = ARangeRegressions.Find( item => item.Definition.Type == RangeSpecific.Base );

      // get evaluation range  in rho space "reference" || evaluate over complete range
      TInterval reference = DoGetOptionIntervall( ATaskNode, "reference", AConvertDiameterToModelBase, new TInterval( AConvertDiameterToModelBase( range.Definition.D.End ), AConvertDiameterToModelBase( range.Definition.D_Extension.End ) ) );
      // make sure we have a valid range
      reference.Normalize();
      // An empty or NaN window stops both features.
      if ( reference.IsNaN || ( reference.Length == 0.0 ) )
      {
        return DOMDatastore.SetErrorInfo( new[] { nominal_hump_h, nominal_hump_dh }, APointObject, "invalid evaluation_range", "{960E16B4-E5D2-4728-B214-014D30389FA0}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      // The nominal hump height, 0 when absent, only raises the baseline shown in the guide plot.
      double h = DOMDocumentExtension.GetValue( DOMDatastore.GetFeatureNode( ATaskNode, "hump_h" ), "nominal/@value", 0.0 );
      DOMDocumentExtension.GetValue( DOMDatastore.GetFeatureNode( ATaskNode, "hump_dh" ), "nominal/@value", 0.0 );

      // get evaluation range
      var evaluate_range = new TInterval( reference );

      // For internal gearing the window is traversed in reverse, so range_start is the window End.
      double range_start = AInternalExternal == TInternalExternal.Internal ? evaluate_range.End : evaluate_range.Start;
      double range_end = AInternalExternal == TInternalExternal.Internal ? evaluate_range.Start : evaluate_range.End;
      double low_end = CommonMath.PolynomValue( range_start, range.Regression );
      double high_end = CommonMath.PolynomValue( range_end, range.Regression );
      double hump_baseline = low_end + h;

      // Starting at negative infinity, the loop keeps the highest measured point inside the
      // window; the first point wins on ties.
      TVector2D hump_point = new TVector2D( double.NegativeInfinity );
      foreach ( TVector2D p in ARangeRegressions.Points )
      {
        if ( ( evaluate_range.IsIncluding( p[0], true ) ) && ( p[1] > hump_point[1] ) )
          hump_point = p;
      }

      // no valid data points where found in the evaluation window
      if ( double.IsNegativeInfinity( hump_point[1] ) )
      {
        return DOMDatastore.SetErrorInfo( new[] { nominal_hump_h, nominal_hump_dh }, APointObject, "failed calculation", "{05ACB112-69E4-4CCB-BFEB-7C2853BF361C}", ATaskNode, WorkpieceResult.EvaluationError );
      }

      // Hump height is the peak minus the regression at the window start. For example, peak 2.3
      // and low_end 0.8 give 1.5.
      double hue = hump_point[1] - low_end;
      double humpaArg = AConvertModelBaseToDiameter( hump_point[0] );

      if ( hue.IsInfinityOrNaN() || humpaArg.IsInfinityOrNaN() )
      {
        return DOMDatastore.SetErrorInfo( new[] { nominal_hump_h, nominal_hump_dh }, APointObject, "failed calculation", "{0C513C6C-B4E4-4615-9D92-8996B05DFE87}", ATaskNode, WorkpieceResult.EvaluationError );
      }

      nominal_hump_h.SetAttributeValue( "value", hue );
      nominal_hump_dh.SetAttributeValue( "value", humpaArg );

      if ( node_plot != null )
      {
        // The guide lists start, baseline peak and end values, and marks the measured peak as
        // fmax.
        IXMLDOMElement nominal_hump_helper_values = node_plot.AddElement( "values" );
        var l = new Dictionary<string, double>
          {
          { "start", low_end },
          { "peak", hump_baseline },
          { "end", high_end }
          };

        foreach ( KeyValuePair<string, double> item in l )
          nominal_hump_helper_values.AddElement( "value" ).SetAttributeValue( "characteristic", item.Key ).SetValue( item.Value );
        node_plot.GetNode( "values/value[@characteristic='peak']" ).SetAttributeValue( "fmax", hump_point[1] );
      }

      return WorkpieceResult.NoError;
    }

    internal static WorkpieceResult DoCalculate_Indentation( TCommonRootObject APointObject, TRangeRegressions<TGearProfileRangeDefinition> ARangeRegressions, FuncConvertDiameterToModelBase AConvertDiameterToModelBase, IXMLDOMNode ATaskNode, string ATitle, GalreriaCommon.Indentation AIndentation )
    {
      IXMLDOMNode nominal_indentation = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, ATitle ) );

      if ( nominal_indentation == null )
        return WorkpieceResult.NoError;

      // Indentation uses the Base range only.
      TRangeRegression<TGearProfileRangeDefinition> range = ARangeRegressions.Find( item => item.Definition.Type == RangeSpecific.Base );
      if ( range == null || range.Regression.IsNaN )
      {
        return DOMDatastore.SetErrorInfo( nominal_indentation, APointObject, "invalid evaluation_main_range", "{D93BF9F3-430B-41EE-B220-F033FBE04BAA}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      // Without a "reference" option, the range's L interval is the default.
      TInterval reference = DoGetOptionIntervall( ATaskNode, "reference", AConvertDiameterToModelBase, range.Definition.L );
      if ( reference.IsNaN )
      {
        return DOMDatastore.SetErrorInfo( nominal_indentation, APointObject, "invalid evaluation_range", "{DE3F1204-539B-439F-A75B-449AEEA24DC0}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

#pragma warning disable IDE0028
      // The window is a fraction of the reference length, 0.2 by default. For example, a length of
      // 5 gives 1.0.
      double window_size = ATaskNode.GetOption( "window_size", 0.2 ) * reference.Length;
#pragma warning restore IDE0028
      if ( double.IsNaN( window_size ) || window_size <= 0.0 )
      {
        return DOMDatastore.SetErrorInfo( nominal_indentation, APointObject, "invalid evaluation_option", "{82847F85-880A-415F-B6C5-A0BA47DE79B8}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }
      // AIndentation selects which indentation measure GalreriaCommon computes.
      double szRwert = GalreriaCommon.DoCalculateIndentation( AIndentation, ARangeRegressions.Points, reference, window_size, range.Regression );
      if ( double.IsNaN( szRwert ) )
      {
        return DOMDatastore.SetErrorInfo( nominal_indentation, APointObject, "failed calculation", "{2902AFFA-416E-428F-AD5E-5792F70258EB}", ATaskNode, WorkpieceResult.EvaluationError );
      }

      // Speichern des Beulenhoehenwertes R im Ergebnisobjekt
      if ( !double.IsNaN( szRwert ) )
      {
        nominal_indentation.SetAttributeValue( "value", szRwert );
      }
      return WorkpieceResult.NoError;
    }

    public static WorkpieceResult DoCalculate_DynamicZoneDeviation( TCommonRootObject APointObject, TRangeRegressions<TypeRangeDefinition> ARangeRegressions, FuncConvertDiameterToModelBase AConvertDiameterToModelBase, FuncConvertModelBaseToDiameter AConvertModelBaseToDiameter, IXMLDOMNode ATaskNode, bool ARegressionWithWeight, FuncMakeKChart AMakeKChart, out TKChart AKChart, out double AKChartShift, out TInterval AKChartRange )
    {
      // The outputs are set first so that every early return leaves no chart, shift 0 and an
      // infinite range.
      AKChart = null;
      AKChartShift = 0;
      AKChartRange = TInterval.Infinity;

      IXMLDOMNode node_dynamic_zone_overrun = DOMDatastore.GetFeatureNode( ATaskNode, "kchart_overrun_dyn" );
      IXMLDOMNode nominal_dynamic_zone_overrun = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, node_dynamic_zone_overrun );
      IXMLDOMNode nominal_Falpha_dyn = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "Falpha_dyn" ) );
      IXMLDOMNode nominal_ffalpha_dyn = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "ffalpha_dyn" ) );
      IXMLDOMNode nominal_fHalpha_dyn = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "fHalpha_dyn" ) );

      if ( nominal_dynamic_zone_overrun == null && nominal_Falpha_dyn == null && nominal_ffalpha_dyn == null && nominal_fHalpha_dyn == null )
        return WorkpieceResult.NoError;

      // With zone C, the chart range and overrun curve reach to the end of the C/F zone.
      bool with_zone_c = DOMDatastore.GetOption( node_dynamic_zone_overrun, "with_zone_c", false );

      IXMLDOMNode zones_node = DOMDatastore.GetOptionNode( ATaskNode, "zones" );
      IXMLDOMNode dca_node = DOMDatastore.GetParameterNode( zones_node, "dca" );
      IXMLDOMNode dcf_node = DOMDatastore.GetParameterNode( zones_node, "dcf" );
      IXMLDOMNode dam_node = DOMDatastore.GetParameterNode( zones_node, "dam" );
      IXMLDOMNode daf_node = DOMDatastore.GetParameterNode( zones_node, "daf" );

      // The dam diameter is optional; NaN leaves out the extra tolerance corner.
      double d = AConvertDiameterToModelBase( DOMDatastore.GetParameter( dam_node, "d", double.NaN ) );

      IXMLDOMNode zero_point_node = DOMDatastore.GetParameterNode( zones_node, "zero_point" );
      TInterval zero_point_range = DoGetParameterIntervall( zero_point_node, "range", AConvertDiameterToModelBase, TInterval.NaN );

      // Zone C/F runs from the dcf to the dca diameter.
      var Abg_CF = new TInterval( AConvertDiameterToModelBase( DOMDatastore.GetParameter( dcf_node, "d", double.NaN ) ), AConvertDiameterToModelBase( DOMDatastore.GetParameter( dca_node, "d", double.NaN ) ) );

      // Zones A have one open end each, set to the highest deviation point at 811.
      var AufzA = new TInterval( double.NaN, Abg_CF.Start );
      var AufoA = new TInterval( AConvertDiameterToModelBase( DOMDatastore.GetParameter( daf_node, "d", double.NaN ) ), double.NaN );

      // toleranzen
      TInterval top_af_tol = null, bottom_af_tol = null, left_tol = null, right_tol = null;
      bool dummy = false;

      // The tolerance intervals supply the lower (Start) and upper (End) limits of the chart; the
      // second output is discarded.
      DOMDatastore.GetTolerances( dca_node, out bottom_af_tol, out dummy );
      DOMDatastore.GetTolerances( zero_point_node, out right_tol, out dummy );
      DOMDatastore.GetTolerances( dam_node, out top_af_tol, out dummy );
      DOMDatastore.GetTolerances( daf_node, out left_tol, out dummy );

      // The zero point is searched only among points inside the zero_point range.
      TVector2D[] regression_points = CommonMath.CopyAndCut( ARangeRegressions.Points, zero_point_range );

      if ( regression_points.IsNullOrEmpty() )
      {
        return DOMDatastore.SetErrorInfo( new[] { nominal_dynamic_zone_overrun, nominal_Falpha_dyn, nominal_ffalpha_dyn, nominal_fHalpha_dyn }, APointObject, "not enough points in search range to determine zone A", "{{9B953ADF-39EA-4CF6-8A69-B48DCDD7FF51}", ATaskNode, WorkpieceResult.EvaluationError );
      }

      double max_dev = regression_points.Max( p => p.Y );
      // Among equal maxima, the point at the largest position wins.
      var max_deviation_point = regression_points.Where( p => p.Y == max_dev ).OrderByDescending( p => p.X ).First();

      AufzA.Start = max_deviation_point.X;
      AufoA.End = max_deviation_point.X;

      // When given, the dam diameter must lie in zone A.
      if ( !( d.IsNaN() || AufoA.IsIncluding( d, true ) ) )
      {
        // diameter tolerance not in zone A
        return DOMDatastore.SetErrorInfo( new[] { nominal_dynamic_zone_overrun, nominal_Falpha_dyn, nominal_ffalpha_dyn, nominal_fHalpha_dyn }, APointObject, "optional tolerance diameter not in zone A", "{65BEF8DC-C5BF-4850-9CF9-99C2CD79428D}", ATaskNode, WorkpieceResult.EvaluationError );
      }
      if ( AufoA.IsNaN || AufzA.IsNaN || Abg_CF.IsNaN )
      {
        return DOMDatastore.SetErrorInfo( new[] { nominal_dynamic_zone_overrun, nominal_Falpha_dyn, nominal_ffalpha_dyn, nominal_fHalpha_dyn }, APointObject, "invalid evaluation_range", "{DA701D7A-48DD-4DD7-991F-345DAA23AEBF}", ATaskNode, WorkpieceResult.EvaluationError );
      }

      // Without a requested overrun result, the chart is built on a detached node, so the dynamic
      // values can still use it.
      IXMLDOMElement kchart_node = nominal_dynamic_zone_overrun != null ? nominal_dynamic_zone_overrun.AddElement( "kchart" ) : ATaskNode.ownerDocument.createNode( DOMNodeType.NODE_ELEMENT, "kchart", null ) as IXMLDOMElement;
      kchart_node.SetAttributeValue( "alignment", "deviation_zero_point" ).SetAttributeValue( "offset", "auto" ).SetAttributeValue( "reference", "roll_angle" );

      // The chart is aligned so that the deviation is zero at the highest point.
      kchart_node.AddElement( "zero_point" ).SetAttributeValue( "d", AConvertModelBaseToDiameter( max_deviation_point.X ) ).SetAttributeValue( "value", 0 );
      var shape = kchart_node.AddElement( "shape" ).SetAttributeValue( "type", "upper_tolerance" );
      var line = shape.AddElement( "line" );
      // The upper limit runs from the start of zone A through the optional dam corner to the zero
      // point, then to the end of zone C/F. A new line starts at each break, repeating the shared
      // point.
      line.AddElement( "point" ).SetAttributeValue( "d", AConvertModelBaseToDiameter( AufoA.Start ) ).SetAttributeValue( "value", left_tol.End );

      if ( !d.IsNaN() )
      {
        line.AddElement( "point" ).SetAttributeValue( "d", AConvertModelBaseToDiameter( d ) ).SetAttributeValue( "value", top_af_tol.End );
        line = shape.AddElement( "line" );
        line.AddElement( "point" ).SetAttributeValue( "d", AConvertModelBaseToDiameter( d ) ).SetAttributeValue( "value", top_af_tol.End );
      }
      line.AddElement( "point" ).SetAttributeValue( "d", AConvertModelBaseToDiameter( max_deviation_point.X ) ).SetAttributeValue( "value", right_tol.End );
      line = shape.AddElement( "line" );
      line.AddElement( "point" ).SetAttributeValue( "d", AConvertModelBaseToDiameter( max_deviation_point.X ) ).SetAttributeValue( "value", right_tol.End );
      line.AddElement( "point" ).SetAttributeValue( "d", AConvertModelBaseToDiameter( Abg_CF.End ) ).SetAttributeValue( "value", bottom_af_tol.End );

      // The lower limit follows the same corners using the Start values of the tolerances.
      shape = kchart_node.AddElement( "shape" ).SetAttributeValue( "type", "lower_tolerance" );
      line = shape.AddElement( "line" );
      line.AddElement( "point" ).SetAttributeValue( "d", AConvertModelBaseToDiameter( AufoA.Start ) ).SetAttributeValue( "value", left_tol.Start );
      if ( !d.IsNaN() )
      {
        line.AddElement( "point" ).SetAttributeValue( "d", AConvertModelBaseToDiameter( d ) ).SetAttributeValue( "value", top_af_tol.Start );
        line = shape.AddElement( "line" );
        line.AddElement( "point" ).SetAttributeValue( "d", AConvertModelBaseToDiameter( d ) ).SetAttributeValue( "value", top_af_tol.Start );
      }
      line.AddElement( "point" ).SetAttributeValue( "d", AConvertModelBaseToDiameter( max_deviation_point.X ) ).SetAttributeValue( "value", right_tol.Start );
      line = shape.AddElement( "line" );
      line.AddElement( "point" ).SetAttributeValue( "d", AConvertModelBaseToDiameter( max_deviation_point.X ) ).SetAttributeValue( "value", right_tol.Start );
      line.AddElement( "point" ).SetAttributeValue( "d", AConvertModelBaseToDiameter( Abg_CF.End ) ).SetAttributeValue( "value", ( bottom_af_tol.Start ) );

      AKChart = AMakeKChart( kchart_node );

      // Without a valid Base regression, the error is recorded but the shift stays 0 and
      // evaluation continues.
      TRangeRegression<TypeRangeDefinition> range = ARangeRegressions.Find( item => item.Definition.Type == RangeSpecific.Base );
      if ( range == null || range.Regression.IsNaN )
      {
        DOMDatastore.SetErrorInfo( nominal_dynamic_zone_overrun, APointObject, "invalid evaluation_main_range", "{B62E02DA-CD6A-49CB-957C-FD84B37D1360}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }
      else
      {
        AKChartShift = AKChart.CalculateShift( regression_points, range.Regression );
      }

      // Speichern des kchart_overrun_dyn Ergebnisses im Ergebnisobjekt
      if ( nominal_dynamic_zone_overrun != null )
        nominal_dynamic_zone_overrun.SetAttributeValue( "shift", AKChartShift );

      // The chart range covers zone A, widened by zone C/F when requested.
      AKChartRange = new TInterval( AufoA.Start, AufzA.End );
      if ( with_zone_c )
      {
        AKChartRange.Expand( Abg_CF );
      }

      var points_regression = CommonMath.CopyAndCut( ARangeRegressions.Points, AufzA );
      // A regression is fitted over zone A only, with optional weighting.
      CommonMath.RegressionFunc2D( points_regression, out TVector3D FalphaRichBereich, true, ARegressionWithWeight, false );
      // Falpha_dyn is measured against the zero line and ffalpha_dyn against the zone A
      // regression.
      double Falpha_dyn = GalreriaCommon.DoCalculateFormdeviation( points_regression, AufzA, AufzA, TVector3D.Zero, out double falpha1_a, out double falpha2_a ) ? Math.Abs( falpha1_a - falpha2_a ) : double.NaN;
      double ffalpha_dyn = GalreriaCommon.DoCalculateFormdeviation( points_regression, AufzA, AufzA, FalphaRichBereich, out double falpha1_b, out double falpha2_b ) ? Math.Abs( falpha1_b - falpha2_b ) : double.NaN;

      // The overrun curve covers zone A, plus zone C/F when with_zone_c is set.
      var kurve_HAlpha = with_zone_c ? CommonMath.CopyAndCut( ARangeRegressions.Points, new TInterval( AufoA.Start, Abg_CF.End ) ) : CommonMath.CopyAndCut( ARangeRegressions.Points, new TInterval( AufoA.Start, AufzA.End ) );
      // fHalpha_dyn is the rise of the zone A regression across zone A.
      double fHalpha_dyn = CommonMath.PolynomValue( AufzA.End, FalphaRichBereich ) - CommonMath.PolynomValue( AufzA.Start, FalphaRichBereich );
      double overr = AKChart.CalculateOverrun( kurve_HAlpha, AKChartShift );

      if ( nominal_Falpha_dyn != null )
      {
        if ( Falpha_dyn.IsInfinityOrNaN() )
        {
          return DOMDatastore.SetErrorInfo( nominal_Falpha_dyn, APointObject, "failed calculation", "{E2663AEF-3DE3-4D18-882A-82762F92F685}", ATaskNode, WorkpieceResult.EvaluationError );
        }

        nominal_Falpha_dyn.SetAttributeValue( "value", Falpha_dyn );
      }

      if ( nominal_ffalpha_dyn != null )
      {
        // Unlike its neighbours, a NaN ffalpha_dyn only records an error; the value is still
        // written and the method continues.
        if ( ffalpha_dyn.IsInfinityOrNaN() )
        {
          DOMDatastore.SetErrorInfo( nominal_ffalpha_dyn, APointObject, "failed calculation", "{8C1152EF-2CE1-4874-8870-FB2C6B07EFDF}", ATaskNode, WorkpieceResult.EvaluationError );
        }

        nominal_ffalpha_dyn.SetAttributeValue( "value", ffalpha_dyn );
      }

      if ( nominal_fHalpha_dyn != null )
      {
        if ( fHalpha_dyn.IsInfinityOrNaN() )
        {
          return DOMDatastore.SetErrorInfo( nominal_fHalpha_dyn, APointObject, "failed calculation", "{3EB3025B-39B5-4FD5-BB3B-5536C535698B}", ATaskNode, WorkpieceResult.EvaluationError );
        }

        nominal_fHalpha_dyn.SetAttributeValue( "value", fHalpha_dyn );
      }
      // Speichern des KBereichsverletzungsergebnisses im Ergebnisobjekt

      if ( ( nominal_dynamic_zone_overrun != null ) && ( overr > 1e-13 ) )
      {
        nominal_dynamic_zone_overrun.SetAttributeValue( "value", overr ).SetAttributeValue( "ooT", true );
      }
      return WorkpieceResult.NoError;
    }
  }
}
