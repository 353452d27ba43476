/*
 * Formats values as culture-specific text after scaling them by a factor, with settings built from
 * defaults, an optional existing provider and named parameters. The constructor sets defaults,
 * then SetInitParameters copies a provider passed under "format" and lets single keys override it.
 * The Precision setter rebuilds the format pattern, so Precision and Format stay in step. The
 * two-argument Request turns XML nodes or content objects into their value before FormatValue
 * renders them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public sealed class TFormatProvider : IContentProvider2
  {
    private ILoggerNX _Logger;
    private int _Precision;
    private String _Format;
    public int Precision
    {
      get
      {
        return _Precision;
      }
      set
      {
        // Only a changed value rebuilds _Format. The field starts at 0, so the constructor's
        // assignment of 2 is what first builds the pattern.
        if (_Precision != value)
        {
          if (value < 0)
          {
            _Logger?.Warn("format creation - can not set 'precision' to a value smaller than zero - 'precision' is set to: '0'");
            value = 0;
          }
          _Precision = value;
          // Precision 2 pads "0." to length 4, giving "0.00". Precision 0 leaves "0.", and the
          // trimmed dot gives "0".
          _Format = "0.".PadRight(_Precision + 2, '0').Trim(new char[] { '.' });
        }
      }
    }
    public CultureInfo CultureInfo { get; private set; }
    public string Comment { get; private set; }
    public double Factor { get; set; }
    public string Format
    {
      get
      {
        return _Format;
      }
    }
    public string Title { get; set; }
    public Rounding Rounding { get; set; }
    public TFormatProvider(CultureInfo ACultureInfo, IReadOnlyDictionary<string, object> AControlParameters, IReadOnlyDictionary<string, object> AStdParameters, ILoggerNX ALogger)
    {
      _Logger = ALogger;
      CultureInfo = ACultureInfo;
      Comment = string.Empty;
      Factor = 1.0;
      Precision = 2;
      Title = string.Empty;
      Rounding = Rounding.Standard;
      SetInitParameters(AControlParameters, AStdParameters);
    }
    void SetInitParameters(IReadOnlyDictionary<string, object> AControlParameters, IReadOnlyDictionary<string, object> AStdParameters)
    {
      // The whole provider is copied first so that the single keys below can override its
      // settings.
      var formatConstruct = AStdParameters.GetValue("format", null) as TFormatProvider;
      if (formatConstruct != null)
      {
        CultureInfo = formatConstruct.CultureInfo;
        Comment = formatConstruct.Comment;
        Factor = formatConstruct.Factor;
        Precision = formatConstruct.Precision;
        Title = formatConstruct.Title;
        Rounding = formatConstruct.Rounding;
      }
      if (AStdParameters.TryGetValue("precision", out var prec))
      {
        int precTmp;
        // Unparsable text falls back to 2, not to the value currently set.
        if (!int.TryParse(prec.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out precTmp))
          precTmp = 2;
        Precision = precTmp;
      }
      Title = Convert.ToString(AStdParameters.GetValue("title", Title));
      Factor = Convert.ToDouble(AStdParameters.GetValue("factor", Factor));
      Rounding = (AStdParameters.GetValue("rounding", "") as string).TryConvertToRounding(Rounding, value => _Logger?.Error("invalid string: '" + value + "' for 'rounding' in format definition {B37BD6C6-437C-4DE3-950F-510AC50F26B5}"));
      Comment = Convert.ToString(AStdParameters.GetValue("comment", Comment));
    }
    public string FormatValue(object AValue, String ADefault)
    {
      if (AValue is String)
      {
        Double doubleVal;
        // Strings are parsed with the invariant culture whatever the output culture is. No Round
        // call is made, so the format pattern alone rounds: "1.239" with factor 1 and precision 2
        // gives "1.24".
        if (Double.TryParse(AValue as String, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleVal))
        {
          doubleVal *= Factor;
          return doubleVal.ToString(this.Format, this.CultureInfo);
        }
        else
          return ADefault;
      }
      if (AValue is Double)
      {
        var dVal = (double)AValue;
        // NaN yields an empty string, not ADefault.
        if (double.IsNaN(dVal))
          return "";
        dVal *= Factor;
        // Only doubles go through Round with the chosen Rounding mode before the pattern is
        // applied. Integer types rely on the pattern alone.
        dVal = dVal.Round(Precision, Rounding);
        return dVal.ToString(this.Format, this.CultureInfo);
      }
      else if (AValue is Int16 || AValue is Int32 || AValue is Int64)
        return (Convert.ToDouble(AValue) * Factor).ToString(this.Format, this.CultureInfo);
      else if (AValue is UInt16 || AValue is UInt32 || AValue is UInt64)
        return (Convert.ToDouble(AValue) * Factor).ToString(this.Format, this.CultureInfo);
      else if (AValue is bool)
        return "";
      else
        return Convert.ToString(AValue.ToString());
    }
    /// <summary>
    /// Keys here are lower-case. An unknown key is logged and returns null.
    /// </summary>
    public object Request(String AKey)
    {
      switch (AKey)
      {
        case "precision":
          return Precision;
        case "title":
          return Title;
        case "factor":
          return Factor;
        case "rounding":
          return Rounding.ConvertToString();
        default:
          _Logger?.Error("requesting property of format failed - unkown property: '"+AKey);
          return null;
      }
    }
    /// <summary>
    /// Keys here are capitalised, unlike the one-argument overload, and an unknown key throws
    /// instead of returning null.
    /// </summary>
    public object Request(String AKey, IReadOnlyDictionary<String, object> AParameters)
    {
      switch (AKey)
      {
        case "Title":
          return Title;
        case "Format":
          {
            dynamic content = AParameters.GetValue("content", null);
            dynamic _default = AParameters.GetValue("default", null);
            // Missing content returns the default unchanged, which may itself be null.
            if (content == null)
              return _default;
            // XML nodes of either kind are reduced to their own value, so FormatValue sees the
            // value rather than the node.
            if (content is System.Xml.XmlNode)
              content = (content as System.Xml.XmlNode).GetValue(".");
            if (content is MSXML2.IXMLDOMNode)
              content = (content as MSXML2.IXMLDOMNode).GetValue(".");
            if (content is IContent)
              content = (content as IContent).Value;
            return FormatValue(content, _default);
          }
        default:
          throw new Exception("'" + AKey + "' is an invalid function name on provider (TFormatProvider) {6BF49D16-19E7-4D1A-AF9E-37EB58D1C9DD}");
      }
    }
  }
}
