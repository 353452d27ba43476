/*
 * Computes three profile features from range regressions and measured points and writes them into
 * XML result nodes: the total form deviation Falpha with its signed minimum and maximum, the slope
 * deviation fHalpha, and the form deviation ffalpha taken over one or more ranges. Each method
 * first creates result nodes for the requested features and returns NoError when none are
 * requested. It then picks a range regression by its "regression" name, or falls back to the range
 * of type Base, and resolves intervals through the AGetInterval delegate. Failures are recorded
 * with DOMDatastore.SetErrorInfo, whose result code is returned. Falpha and ffalpha both drop
 * points inside "exclude" intervals with DoExcludePoints before calling
 * GalreriaCommon.DoCalculateFormdeviation.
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
    #region public methods

    /// <summary>
    /// Ermittelt die Formabweichung Falpha
    /// </summary>
    /// <param name="APointObject"></param>
    /// <param name="ARangeRegressions"></param>
    /// <param name="AGetInterval"></param>
    /// <param name="AGetReferencePosition"></param>
    /// <param name="AInternalExternal"></param>
    /// <param name="ATaskNode"></param>
    /// <returns></returns>
    public static WorkpieceResult DoCalculate_Falpha( TCommonRootObject APointObject, TRangeRegressions<TypeRangeDefinition> ARangeRegressions, FuncGetRangeInterval AGetInterval, FuncGetReferencePosition AGetReferencePosition, TInternalExternal AInternalExternal, IXMLDOMNode ATaskNode )
    {
      // A null result node means the feature is not requested. The null checks below decide which
      // results are computed and written.
      IXMLDOMNode nominal_falpha = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "Falpha" ) );

      // The feature definition node is kept in its own variable because its "diameter" option is
      // read again when the signed values are referenced.
      IXMLDOMNode signed_falpha_node = DOMDatastore.GetFeatureNode( ATaskNode, "signedFalpha" );
      IXMLDOMNode nominal_signed_falpha = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, signed_falpha_node );

      // Evaluation stops without error only when neither Falpha nor signedFalpha is requested.
      if ( nominal_falpha == null && nominal_signed_falpha == null )
        return WorkpieceResult.NoError;

      // if a range is defined, we must calculate the crownig or the flank slope angle.
      IXMLDOMNode range_info_node = ATaskNode.GetNode( "option[@name='range']" );
      // An empty regression name selects the range of type Base at the next line; any other name
      // must match a range definition exactly.
      string range_name = DOMDatastore.GetParameter( range_info_node, "regression", "" );

      // Find yields null when nothing matches, which leads to the error below.
      TRangeRegression<TypeRangeDefinition> range = range_name.IsNullOrEmpty() ? ARangeRegressions.Find( item => item.Definition.Type == RangeSpecific.Base ) : ARangeRegressions.Find( item => item.Definition.Name == range_name );
      if ( range == null || range.Regression.IsNaN )
      {
        // A missing range or a NaN regression stops the method here, before any value is written.
        return DOMDatastore.SetErrorInfo( nominal_falpha, APointObject, "invalid evaluation_range", "{C2C9CC64-4609-43DE-9CA5-BA9085590FA6}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      // Both intervals use the same option node. The last argument tells the delegate to fall back
      // to the extension range for the non-material interval, and to the plain range for the
      // material interval.
      TInterval material_evaluation_range = AGetInterval( range_info_node == null ? null : DOMDatastore.GetParameterNode( range_info_node, "material" ), range.Definition, false );
      TInterval non_material_evaluation_range = AGetInterval( range_info_node == null ? null : DOMDatastore.GetParameterNode( range_info_node, "non_material" ), range.Definition, true );
      if ( material_evaluation_range.IsNaN || non_material_evaluation_range.IsNaN )
      {
        return DOMDatastore.SetErrorInfo( nominal_falpha, APointObject, "invalid evaluation_range", "{61927384-E736-457A-993D-4593C14055BE}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }
      // The reference curve starts at zero and adds the nominal crowning and slope modifications
      // unless they are ignored, so Falpha measures deviation from the designed modification
      // shape. When both are ignored, the deviation is taken from the zero line.
      TVector3D regression = TVector3D.Zero;
      if ( !DOMDatastore.GetParameter( range_info_node, "ignore_crowning", false ) )
        regression += range.Definition.CrowningModification.Regression;
      // The slope regression's gradient sign is adjusted for internal or external gearing before
      // it is added.
      if ( !DOMDatastore.GetParameter( range_info_node, "ignore_slope", false ) )
        regression += range.Definition.SlopeModification.Regression.AdjustSlopeGradientSign( range.Definition.SlopeModification.SlopeSign, AInternalExternal );

      // These are all measured points, not only those of the selected range; the evaluation
      // intervals limit them inside DoCalculateFormdeviation.
      var points = ARangeRegressions.Points;

      // DoExcludePoints returns the same array when the task has no "exclude" options.
      points = DoExcludePoints( ATaskNode, points, AGetInterval );

      // falpha1 is later stored as the maximum and falpha2 as the minimum, relative to the
      // reference curve.
      GalreriaCommon.DoCalculateFormdeviation( points, material_evaluation_range, non_material_evaluation_range, regression, out double falpha1, out double falpha2 );

      if ( nominal_falpha != null )
      {
        // Falpha is the span between both extremes, for example falpha1 = 3.0 and falpha2 = -1.5
        // give 4.5.
        double falpha_value = Math.Abs( falpha1 - falpha2 );
        if ( falpha_value.IsInfinityOrNaN() )
        {
          return DOMDatastore.SetErrorInfo( nominal_falpha, APointObject, "failed calculation", "{8D5A3E59-C147-4795-9213-9F424DE9C6CC}", ATaskNode, WorkpieceResult.EvaluationError );
        }
        // Speichern des Falpha Ergebnisses im Ergebnisobjekt
        nominal_falpha.SetAttributeValue( "value", falpha_value );
      }
      // Ermittlung und Speicherung des signedFalpha
      if ( nominal_signed_falpha != null )
      {
        // Bestimmen des Schnittpunktes von Regresssionsgerade und Planungsprofil
        // und Durchstoßpunkt oder Winkellage des Schnittpunktes

        double reference_diameter = AGetReferencePosition( signed_falpha_node == null ? null : DOMDatastore.GetOptionNode( signed_falpha_node, "diameter" ) );

        // Index 0 of the returned point is its position and index 1 its deviation.
        TVector2D reference_point_range = GalreriaCommon.FindPointNearPosition( points, reference_diameter );

        // The extremes are shifted so that the measured point nearest the reference diameter lies
        // at zero. For example, a point deviation of 2.0 against a curve value of 0.5 gives
        // falpha_ref = 1.5, so falpha1 3.0 becomes 1.5 and falpha2 -1.5 becomes -3.0.
        double falpha_ref = reference_point_range[1] - CommonMath.PolynomValue( reference_point_range[0], regression );
        falpha1 -= falpha_ref;
        falpha2 -= falpha_ref;

        // This checks only the signed pair; the unsigned Falpha was already validated and written
        // above.
        if ( falpha1.IsInfinityOrNaN() || falpha2.IsInfinityOrNaN() )
        {
          return DOMDatastore.SetErrorInfo( nominal_falpha, APointObject, "failed calculation", "{F919CF97-C258-4AD9-A7A3-F9B6DB222570}", ATaskNode, WorkpieceResult.EvaluationError );
        }

        // The signed result has two child values, tagged minimum and maximum, rather than a single
        // value attribute.
        var nominal_signed_falpha_values = nominal_signed_falpha.AddElement( "values", null );

        nominal_signed_falpha_values.AddElement( "value", null ).SetAttributeValue( "characteristic", "minimum", null ).SetValue( falpha2 );
        nominal_signed_falpha_values.AddElement( "value", null ).SetAttributeValue( "characteristic", "maximum", null ).SetValue( falpha1 );
      }

      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// berechnet die Profilwinkelabweichung fHalpha
    /// </summary>
    /// <param name="APointObject"></param>
    /// <param name="ARangeRegressions"></param>
    /// <param name="AGetInterval"></param>
    /// <param name="AConvertModelBaseToDiameter"></param>
    /// <param name="AInternalExternal"></param>
    /// <param name="ATaskNode"></param>
    /// <param name="ALengthFactor"></param>
    /// <returns></returns>
    public static WorkpieceResult DoCalculate_fHalpha( TCommonRootObject APointObject, TRangeRegressions<TypeRangeDefinition> ARangeRegressions, FuncGetRangeInterval AGetInterval, FuncConvertModelBaseToDiameter AConvertModelBaseToDiameter, TInternalExternal AInternalExternal, IXMLDOMNode ATaskNode, double ALengthFactor )
    {
      // Only the fHalpha feature is served here; a null node means it is not requested.
      IXMLDOMNode node = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "fHalpha" ) );

      if ( node == null )
        return WorkpieceResult.NoError;

      // if a range is defined, we must calculate the crownig or the flank slope angle.
      string range_name = ATaskNode.GetOption( "regression", "" );

      TRangeRegression<TypeRangeDefinition> range = range_name.IsNullOrEmpty() ? ARangeRegressions.Find( item => item.Definition.Type == RangeSpecific.Base ) : ARangeRegressions.Find( item => item.Definition.Name == range_name );
      if ( range == null || range.Regression.IsNaN )
      {
        return DOMDatastore.SetErrorInfo( node, APointObject, "invalid evaluation_range", "{3F19E71D-15C3-4351-BB38-1C6A4EE34B9D}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      // get projection range
      TInterval projection_range = AGetInterval( DOMDatastore.GetOptionNode( ATaskNode, "reference" ), range.Definition, false );
      if ( projection_range.IsNaN )
      {
        return DOMDatastore.SetErrorInfo( node, APointObject, "invalid evaluation_range", "{57149149-30BD-4A9B-8611-882E4359D22E}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      // The "projection" option gives the chord interval. A null result means no roll-angle
      // scaling, and the reported projection then falls back to projection_range at 182.
      TInterval chord_range = AGetInterval( DOMDatastore.GetOptionNode( ATaskNode, "projection" ), default, false );
      if ( chord_range != null && chord_range.IsNaN )
      {
        return DOMDatastore.SetErrorInfo( node, APointObject, "invalid evaluation_range", "{7740A523-A44D-4EE3-A867-44BB5E3ACF04}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
      }

      // Unknown or empty text yields invalid_sign, which skips the sign convention step at 163.
      GearProfileSlopeSign sign = ATaskNode.GetOption( "sign", "" ).TryConvertToGearProfileSlopeSign( GearProfileSlopeSign.invalid_sign );
      bool signInverse = ATaskNode.GetOption( "sign_inverse", false );
      string formatOption = ATaskNode.GetOption( "format", "" );

      // calculate and save
      TVector3D regr = range.Regression;
      if ( !ATaskNode.GetOption( "ignore_slope", false ) )
        regr -= range.Definition.SlopeModification.Regression.AdjustSlopeGradientSign( range.Definition.SlopeModification.SlopeSign, AInternalExternal );

      // Bestimmung der Profilsteigung aus Profilsteigungsregression
      regr = CommonMath.CalculateLine( new TVector2D( projection_range.Start, CommonMath.PolynomValue( projection_range.Start, regr ) ),
        new TVector2D( projection_range.End, CommonMath.PolynomValue( projection_range.End, regr ) ) );

      // For example, chord values 1.0 at Start and 3.5 at End give Steigung = 2.5.
      double Steigung = CommonMath.PolynomValue( projection_range.End, regr ) - CommonMath.PolynomValue( projection_range.Start, regr );
      // Under these two sign conventions the rise is multiplied by the integer form of
      // AInternalExternal, so its sign depends on internal or external gearing.
      if ( sign == GearProfileSlopeSign.DIN_3960_1987_03 || sign == GearProfileSlopeSign.DIN_3960_2002_09 )
        Steigung *= AInternalExternal.AsInteger();
      if ( signInverse )
        Steigung *= -1;

      if ( formatOption == "degree" )
      {
        // In degree format the rise is turned into an angle against the scaled run. For example, a
        // rise of 0.01 over length 10 with ALengthFactor 1 gives atan2(0.01, 10) ≈ 0.001 rad ≈
        // 0.0573°.
        Steigung = CommonMath.RadToDeg( CommonMath.NormalizeAngle( Math.Atan2( Steigung, ALengthFactor * projection_range.Length ), true ) );

      }
      else if ( ( chord_range != null ) && ( formatOption != "degree" ) ) // convert to roll angle
      {
        // The rise is rescaled from the projection length to the chord length, for example 2.5
        // over 10 with a chord of 4 gives 1.0.
        Steigung = Steigung / ( projection_range.End - projection_range.Start ) * ( chord_range.End - chord_range.Start );
      }
      if ( Steigung.IsInfinityOrNaN() )
      {
        return DOMDatastore.SetErrorInfo( node, APointObject, "failed calculation", "{0A6C43C0-CD58-4075-9BA6-3E61D228A7AC}", ATaskNode, WorkpieceResult.EvaluationError );
      }
      node.SetAttributeValue( "value", Steigung );
      // The chord interval, when given, is what gets reported as the projection range.
      TInterval effective_range = chord_range == null ? projection_range : chord_range;
      if ( !ATaskNode.GetOption( "ignore_slope", false ) )
        regr += range.Definition.SlopeModification.Regression.AdjustSlopeGradientSign( range.Definition.SlopeModification.SlopeSign, AInternalExternal );
      // The stored line includes the slope modification again and carries the projection range
      // ends as zu and zo.
      regr.Store( node.AddElement( "regression", null ).SetAttributeValue( "zu", projection_range.Start ).SetAttributeValue( "zo", projection_range.End ) );
      // Range ends are reported as diameters through the model-to-diameter converter.
      node.AddElement( "reference", null ).
        SetAttributeValue( "df", AConvertModelBaseToDiameter( projection_range.Start ) ).
        SetAttributeValue( "da", AConvertModelBaseToDiameter( projection_range.End ) );
      node.AddElement( "projection", null ).
        SetAttributeValue( "df", AConvertModelBaseToDiameter( effective_range.Start ) ).
        SetAttributeValue( "da", AConvertModelBaseToDiameter( effective_range.End ) );

      if ( formatOption == "degree" )
      {
        node.SetValue( "@angle", "degree" );
      }

      // The CHalpha info element documents the nominal slope modification, with rho_length as the
      // absolute length of its interval.
      if ( range.Definition.SlopeModification.Value != 0.0 && !ATaskNode.GetOption( "ignore_slope", false ) )
      {
        node.AddElement( "info", null ).
          SetAttributeValue( "type", "CHalpha" ).
          SetAttributeValue( "df", AConvertModelBaseToDiameter( range.Definition.SlopeModification.Interval.Start ) ).
          SetAttributeValue( "da", AConvertModelBaseToDiameter( range.Definition.SlopeModification.Interval.End ) ).
          SetAttributeValue( "value", range.Definition.SlopeModification.Value ).
          SetAttributeValue( "rho_length", Math.Abs( range.Definition.SlopeModification.Interval.End - range.Definition.SlopeModification.Interval.Start ) );
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// berechnet die Profilformabweichung ffalpha sowie deren Maximal- und Minimalwert
    /// </summary>
    /// <param name="APointObject"></param>
    /// <param name="ARangeRegressions"></param>
    /// <param name="AGetInterval"></param>
    /// <param name="ATaskNode"></param>
    /// <returns></returns>
    public static WorkpieceResult DoCalculate_ffalpha( TCommonRootObject APointObject, TRangeRegressions<TypeRangeDefinition> ARangeRegressions, FuncGetRangeInterval AGetInterval, IXMLDOMNode ATaskNode )
    {
      // Three features share one computation: ffalpha, ffalpha_max and the signed or unsigned
      // minimum.
      IXMLDOMNode node_ffalpha = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "ffalpha" ) );
      IXMLDOMNode node_ffalpha_max = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode( ATaskNode, "ffalpha_max" ) );
      // The definition node of ffalpha_min is kept for its "signed" option at 228.
      IXMLDOMNode node_ffalpha_min = DOMDatastore.GetFeatureNode( ATaskNode, "ffalpha_min" );
      IXMLDOMNode node_ffalpha_min_max = DOMDatastore.CreateResultFeatureNode( ATaskNode, APointObject.ResultsNode, node_ffalpha_min );

      // Without any requested feature the method ends without error.
      if ( node_ffalpha == null && node_ffalpha_max == null && node_ffalpha_min_max == null )
        return WorkpieceResult.NoError;

      // Signed output is the default; false reports the minimum as an absolute value at 286.
      bool ffalpha_min_max_signed = DOMDatastore.GetOption( node_ffalpha_min, "signed", true );

      // if a range is defined, we must calculate the profile formdeviation.
      double ffalpha = double.NaN;
      // NaN starts make the MaxIgnoreNaN and MinIgnoreNaN calls below take the first real value.
      double ffalpha_max = double.NaN;
      double ffalpha_min_max = double.NaN;

      IList<IXMLDOMNode> range_nodes = ATaskNode.GetNodes( "option[@name='range']" );
      // With no "range" options the loop still runs once with a null node, which selects the Base
      // range with default intervals.
      for ( int i = 0; i < Math.Max( 1, range_nodes.Count ); i++ )
      {
        IXMLDOMNode range_node = i < range_nodes.Count ? range_nodes[i] : null;
        string range_name = DOMDatastore.GetParameter( range_node, "regression", "" );

        TRangeRegression<TypeRangeDefinition> range = range_name.IsNullOrEmpty() ? ARangeRegressions.Find( item => item.Definition.Type == RangeSpecific.Base ) : ARangeRegressions.Find( item => item.Definition.Name == range_name );
        // Ranges that are missing or have a NaN regression are skipped silently. If every range is
        // skipped, ffalpha stays NaN and is reported as failed at 273.
        if ( range != null )
        {
          if ( !range.Regression.IsNaN )
          {
            TInterval material_evaluation_range = AGetInterval( range_node == null ? null : DOMDatastore.GetParameterNode( range_node, "material" ), range.Definition, false );
            TInterval non_material_evaluation_range = AGetInterval( range_node == null ? null : DOMDatastore.GetParameterNode( range_node, "non_material" ), range.Definition, true );
            if ( material_evaluation_range.IsNaN || non_material_evaluation_range.IsNaN )
            {
              // One invalid interval aborts the whole method, even after earlier ranges were
              // processed.
              return DOMDatastore.SetErrorInfo( node_ffalpha, APointObject, "invalid evaluation_range", "{37C4E53A-8898-4600-8AC0-3FA1F62FFD20}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation );
            }
            var points = ARangeRegressions.Points;

            // Exclusions are applied to all points again on each pass.
            points = DoExcludePoints( ATaskNode, points, AGetInterval );

            double falpha1;
            double falpha2;
            // Unlike Falpha, the fitted range regression itself is the reference, so ffalpha
            // measures scatter around the fitted curve.
            TVector3D regression = range.Regression;
            bool flag = GalreriaCommon.DoCalculateFormdeviation( points, material_evaluation_range, non_material_evaluation_range, regression, out falpha1, out falpha2 );

            // A failed form-deviation calculation contributes NaN, which the NaN-ignoring max and
            // min below pass over.
            double falpha = flag ? Math.Abs( falpha1 - falpha2 ) : double.NaN;
            // Across ranges, ffalpha keeps the largest span, ffalpha_max the largest upper extreme
            // and ffalpha_min_max the smallest lower extreme. For example, (1.2, -0.8) and (0.9,
            // -1.1) give 2.0, 1.2 and -1.1.
            ffalpha = CommonMath.MaxIgnoreNaN( ffalpha, falpha );
            ffalpha_max = CommonMath.MaxIgnoreNaN( falpha1, ffalpha_max );
            ffalpha_min_max = CommonMath.MinIgnoreNaN( falpha2, ffalpha_min_max );
          }
        }
      }
      // A negative maximum or a positive minimum is reported as NaN.
      if ( ffalpha_max < 0 )
        ffalpha_max = double.NaN;
      if ( ffalpha_min_max > 0 )
        ffalpha_min_max = double.NaN;

      // The ffalpha error is recorded, but the method continues, writes the other values and still
      // returns NoError.
      if ( node_ffalpha != null && ffalpha.IsInfinityOrNaN() )
      {
        DOMDatastore.SetErrorInfo( node_ffalpha, APointObject, "failed calculation", "{079D852B-C025-45DE-9462-20565F794376}", ATaskNode, WorkpieceResult.EvaluationError );
      }
      else if ( node_ffalpha != null )
      {
        // Speichern des ffalpha Ergebnisses im Ergebnisobjekt
        node_ffalpha.SetAttributeValue( "value", ffalpha );
      }
      // Speichern von 1Falpha2 und 2Falpha2 im Ergebnisobjekt
      if ( node_ffalpha_max != null )
        node_ffalpha_max.SetAttributeValue( "value", ffalpha_max );
      if ( node_ffalpha_min_max != null )
        node_ffalpha_min_max.SetAttributeValue( "value", ffalpha_min_max_signed ? ffalpha_min_max : Math.Abs( ffalpha_min_max ) );

      return WorkpieceResult.NoError;
    }

    #endregion public methods
  }
}
