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
    #region private methods

    /// <summary>
    /// gets the intervall as intervall of model space Values.
    /// The Intervall is defined as DiameterIntervall in the ParameterNode of AOptionNode with the parametername AOptionName.
    /// The diamter intervall is converted with converter from ATransform.
    /// if the parameter AOptionNode with the option name AOptionName is not found, the ADefaultIntervall is returned
    /// </summary>
    /// <param name="AOptionNode"></param>
    /// <param name="AOptionName"></param>
    /// <param name="AConvertDiameterToModelBase"></param>
    /// <param name="ADefaultInterval"></param>
    /// <returns></returns>
    private static TInterval DoGetParameterIntervall( IXMLDOMNode AOptionNode, string AOptionName, FuncConvertDiameterToModelBase AConvertDiameterToModelBase, TInterval ADefaultInterval )
    {
      // A missing parameter returns ADefaultInterval unconverted. A missing "df" or "da" attribute
      // reads as NaN and still goes through the converter. Start is "df" and end is "da", with no
      // reordering, so start may exceed end.
      IXMLDOMNode param_node = DOMDatastore.GetParameterNode( AOptionNode, AOptionName );
      if ( param_node == null )
        return ADefaultInterval;

      IXMLDOMNode interval_node = param_node.GetNode( "interval" );
      var interval = new TInterval( AConvertDiameterToModelBase( interval_node.GetAttributeValue( "df", double.NaN ) ), AConvertDiameterToModelBase( interval_node.GetAttributeValue( "da", double.NaN ) ) );

      return interval;
    }

    /// <summary>
    /// gets the intervall as intervall of model space Values.
    /// The Intervall is defined as RhoIntervall in the ParameterNode of AOptionNode with the parametername AOptionName.
    /// if the parameter AOptionNode with the option name AOptionName is not found, the ADefaultIntervall is returned
    /// </summary>
    /// <param name="AOptionNode"></param>
    /// <param name="AOptionName"></param>
    /// <param name="ADefaultInterval"></param>
    /// <returns></returns>
    private static TInterval DoGetParameterIntervall( IXMLDOMNode AOptionNode, string AOptionName, TInterval ADefaultInterval )
    {
      // Same lookup as the converting overload, but "df" and "da" are used exactly as stored,
      // without conversion to model space.
      IXMLDOMNode param_node = DOMDatastore.GetParameterNode( AOptionNode, AOptionName );
      if ( param_node == null )
        return ADefaultInterval;

      IXMLDOMNode interval_node = param_node.GetNode( "interval" );
      var interval = new TInterval( interval_node.GetAttributeValue( "df", double.NaN ), interval_node.GetAttributeValue( "da", double.NaN ) );
      return interval;
    }

    /// <summary>
    /// gets the intervall as intervall of model space Values.
    /// The Intervall is defined as DiameterIntervall in the OptionNode of ATaskNode with the optionname AOptionName.
    /// The diamter intervall is converted with converter from ATransform.
    /// if the option ATaskNode with the option name AOptionName is not found, the ADefaultIntervall is returned
    /// </summary>
    /// <param name="ATaskNode"></param>
    /// <param name="AOptionName"></param>
    /// <param name="AConvertDiameterToModelBase"></param>
    /// <param name="ADefaultInterval"></param>
    /// <returns></returns>
    private static TInterval DoGetOptionIntervall( IXMLDOMNode ATaskNode, string AOptionName, FuncConvertDiameterToModelBase AConvertDiameterToModelBase, TInterval ADefaultInterval )
    {
      // Reads an option of the task node rather than a parameter of an option node. A missing
      // option returns ADefaultInterval unconverted.
      var option_node = ATaskNode.GetOptionNode( AOptionName );
      if ( option_node == null )
      {
        return ADefaultInterval;
      }
      var interval_node = option_node.GetNode( "interval" );
      var interval = new TInterval( AConvertDiameterToModelBase( interval_node.GetAttributeValue( "df", double.NaN ) ), AConvertDiameterToModelBase( interval_node.GetAttributeValue( "da", double.NaN ) ) );

      return interval;
    }

    /// <summary>
    /// removes points within exclusion intervals
    /// </summary>
    /// <param name="ATaskNode"></param>
    /// <param name="APoints"></param>
    /// <param name="AGetInterval"></param>
    /// <returns></returns>
    private static TVector2D[] DoExcludePoints( IXMLDOMNode ATaskNode, TVector2D[] APoints, FuncGetRangeInterval AGetInterval )
    {
      // Every "exclude" option removes the points whose X lies in its interval. Each pass only
      // filters, so the order of the options does not change the result.
      var exclusion_range_nodes = ATaskNode.GetNodes( "option[@name='exclude']" );
      if ( exclusion_range_nodes.IsNullOrEmpty() )
        return APoints;

      // copy points
      var points = new List<TVector2D>();
      points.AddRange( APoints );

      foreach ( var exclusion_range_node in exclusion_range_nodes )
      {
        // Exclusion intervals are requested without a range definition and with
        // ADefaultIsExtension false. An interval that resolves to NaN removes nothing.
        var interval = AGetInterval( exclusion_range_node, default, false );
        if ( !interval.IsNaN )
        {
          points = points.Where( v => !interval.IsIncluding( v.X, true ) ).ToList();
        }
      }
      return points.ToArray();
    }

    /// <summary>
    /// Selects the range named by the "regression" parameter, or the Base range when no name is
    /// given. When no range matches, ARange stays null and a NaN regression is returned. The mode
    /// falls back to Regression when "mode" cannot be converted.
    /// </summary>
    private static TRegression3D GetReliefRegression( IXMLDOMNode ARegressionInfoNode, TRangeRegressions<TypeRangeDefinition> ARangeRegressions, out TRangeRegression<TypeRangeDefinition> ARange, FuncGetRangeInterval AGetInterval, FuncConvertDiameterToModelBase AConvertDiameterToModelBase, out TReliefMode AReliefMode, string ADefaultReliefName = "" )
    {
      ARange = null;

      AReliefMode = DOMDatastore.GetParameter( ARegressionInfoNode, "mode", "regression" ).TryConvertToReliefMode( TReliefMode.Regression );

      string range_name = DOMDatastore.GetParameter( ARegressionInfoNode, "regression", ADefaultReliefName );
      if ( range_name.IsNullOrEmpty() )
      {
        ARange = ARangeRegressions.Find( item => item.Definition.Type == RangeSpecific.Base );
      }
      else
      {
        ARange = ARangeRegressions.Find( item => item.Definition.Name == range_name );
      }
      if ( ARange == null )
      {
        return TRegression3D.NaN;
      }

      var relief_regression = ARange.RegressionDecimal;
      var reference_interval = AGetInterval( null, ARange.Definition, false );
      // Without a "reference" parameter, SlopeAjar uses the range's own interval as reference.
      // Other modes get NaN, which leaves the regression unchanged.
      var ref_interval = DoGetParameterIntervall( ARegressionInfoNode, "reference", AConvertDiameterToModelBase, AReliefMode == TReliefMode.SlopeAjar? reference_interval : TInterval.NaN );
      if ( !ref_interval.IsNaN )
      {
        // Replaces the regression with the secant through its values at the reference bounds.
        // Example: y = x² on [1, 3] passes through (1, 1) and (3, 9), giving y = 4x − 3.
        relief_regression = CommonMath.CalculateLine( new TDecimal2D( (decimal)ref_interval.Start, CommonMath.PolynomValue( (decimal)ref_interval.Start, relief_regression ) ), new TDecimal2D( (decimal)ref_interval.End, CommonMath.PolynomValue( (decimal)ref_interval.End, relief_regression ) ) );
      }

      if ( AReliefMode == TReliefMode.SlopeAjar )
      {
        // Shifts the constant term so the line meets the range's original regression at the mean
        // of the range interval, not of the reference interval. Example: x² is 4 at 2 and 4x − 3
        // is 5, so the line becomes y = 4x − 4.
        relief_regression[0] = relief_regression[0] + CommonMath.PolynomValue( (decimal)reference_interval.Mean, ARange.RegressionDecimal ) - CommonMath.PolynomValue( (decimal)reference_interval.Mean, relief_regression );
      }

      return relief_regression;
    }

    #endregion // private externs

    #region public delegates

    /// <summary>
    /// Returns the interval of an option node or of a range definition. Callers here pass one of
    /// the two and leave the other null or default.
    /// </summary>
    public delegate TInterval FuncGetRangeInterval( IXMLDOMNode AOptionNode, TypeRangeDefinition ARangeDefinition, bool ADefaultIsExtension );
    public delegate double FuncGetReferencePosition( IXMLDOMNode AOptionNode );

    #endregion public delegates
  }
}
