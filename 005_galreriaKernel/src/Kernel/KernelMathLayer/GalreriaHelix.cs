using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using static Zenlelio.DortaRa.InvoluteNX.Common.DOMDatastore;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
  public static class GalreriaHelix
  {
    private static TInterval DoGetOptionIntervall(MSXML2.IXMLDOMNode ATaskNode, string AOptionName, TInterval ADefaultInterval)
    {
      var option = DOMDatastore.GetOptionNode(ATaskNode, AOptionName);

      if (option == null)
      {
        return ADefaultInterval;
      }

      // Once the option exists the default is ignored; missing zu/zo attributes give a NaN
      // interval, which the caller rejects.
      var node = option.GetNode("interval");

      return new TInterval(node.GetAttributeValue("zu", double.NaN), node.GetAttributeValue("zo", double.NaN));
    }

    private static TVector2D[] DoExcludePoints(MSXML2.IXMLDOMNode ATaskNode, TVector2D[] APoints)
    {
      var nodes = ATaskNode.GetNodes("option[@name='exclude']");

      if (nodes.IsNullOrEmpty())
      {
        // Returns the input array itself, not a copy, when no exclude option is present.
        return APoints;
      }

      var points = new List<TVector2D>();

      points.AddRange(APoints);

      foreach (var exclude in nodes)
      {
        var node = exclude.GetNode("interval");

        var interval = new TInterval(node.GetAttributeValue("zu", double.NaN), node.GetAttributeValue("zo", double.NaN));

        // An exclude option without a readable interval removes nothing.
        if (interval.IsNaN)
        {
          continue;
        }

        // Each exclude interval filters the result of the previous one, tested against the X
        // component of each point.
        points = points.Where(v => !interval.IsIncluding(v.X, true)).ToList();
      }

      return points.ToArray();
    }

    /// <summary>Calc diameters of the non material and the material surface, based on option 'range' or the main range regression.</summary>
    /// <param name="AHelixPointObject">TCommonHelixCircle with measure points.</param>
    /// <param name="ATaskNode">Task node with options.</param>
    public static WorkpieceResult DoCalculate_Diameter(
      TCommonHelixCircle AHelixPointObject,
      double ARootRadius,
      double ATipRadius,
      TRangeRegressions<TLeadRangeDefinition> ARangeRegressions,
      MSXML2.IXMLDOMNode ATaskNode)
    {
      var node = DOMDatastore.CreateResultFeatureNode(ATaskNode, AHelixPointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "D")).AddElement("values");
      var rdNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, AHelixPointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "RD"));

      if (node == null && rdNode == null)
      {
        return WorkpieceResult.NoError;
      }

      // handling non_material..
      var optionNode = ATaskNode.GetOptionNode("range");
      var non_material_surface = GalreriaCommon.GetParameterHeightIntervall(optionNode, "non_material", TInterval.NaN);

      if (non_material_surface.IsNaN)
      {
        // Without a "non_material" parameter, the Z_Extension of the base range regression is
        // used. The material band below falls back to its Z instead.
        non_material_surface = ARangeRegressions.Find(item => ((TRangeSwatch)item.Definition).Type == RangeSpecific.Base)?.Definition.Z_Extension
                               ?? TInterval.NaN;

        if (non_material_surface.IsNaN)
        {
          return DOMDatastore.SetErrorInfo(new[] { node, rdNode }, AHelixPointObject, "invalid evaluation_range", "{760AD604-50A2-4D0D-BD7C-982A3D1E48B2}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
        }
      }

      // handling material surface..
      var material_surface = GalreriaCommon.GetParameterHeightIntervall(optionNode, "material", TInterval.NaN);

      if (material_surface.IsNaN)
      {
        material_surface = ARangeRegressions.Find(item => ((TRangeSwatch)item.Definition).Type == RangeSpecific.Base)?.Definition.Z
                           ?? TInterval.NaN;

        if (material_surface.IsNaN)
        {
          return DOMDatastore.SetErrorInfo(new[] { node, rdNode }, AHelixPointObject, "invalid evaluation_range", "{B2629474-BF1D-4474-ADFC-7B1EC091CA50}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
        }
      }

      var offset = 0d;

      // For Gap the offset comes from a "mean_center_distance" value already stored on the results
      // node; a missing value gives NaN and the check below fails. Any other location keeps offset
      // 0.
      switch (AHelixPointObject.HelixPosition)
      {
        case THelixLocation.Gap:
          offset = AHelixPointObject.ResultsNode.GetValue("mean_center_distance", double.NaN);
          break;
        case THelixLocation.Tip:
          offset = ATipRadius;
          break;
        case THelixLocation.Root:
          offset = ARootRadius;
          break;
      }

      var min = double.NegativeInfinity;
      var max = double.PositiveInfinity;

      for (var i = 0; i < AHelixPointObject.Count; i++)
      {
        var point = AHelixPointObject.Points[i];

        if (!point.Status.IsDrawStatusOK())
        {
          continue;
        }

        // "min" ends as the largest F in the non-material band and "max" as the smallest F in the
        // material band. A band without a valid point stays infinite and is rejected below.
        if (point.NominalXYZ.Z.IsInInterval(non_material_surface) && min < point.F)
        {
          min = point.F;
        }

        if (point.NominalXYZ.Z.IsInInterval(material_surface) && max > point.F)
        {
          max = point.F;
        }
      }

      max = max + offset;
      min = min + offset;

      if (max.IsInfinityOrNaN() || min.IsInfinityOrNaN())
      {
        return DOMDatastore.SetErrorInfo(new[] { node, rdNode }, AHelixPointObject, "invalid measuring data", "{BC275F23-C86D-4430-A620-8DD8F73679EC}", ATaskNode, WorkpieceResult.EvaluationError);
      }

      // Example: offset 50, smallest material F -0.02 and largest non-material F 0.03 give max
      // 49.98 and min 50.03. The values are 99.96 and 100.06, and RD is (50.03 - 49.98) * 2 =
      // 0.10.
      var result = new[] { 2.0 * max, 2.0 * min };

      result.MinMaxIndex(out var minIndex, out var maxIndex);

      DOMDatastore.DoStoreVectorND(node, result, double.NaN, minIndex, maxIndex);

      rdNode.SetAttributeValue("value", (min - max) * 2, false);

      return WorkpieceResult.NoError;
    }

    public static WorkpieceResult DoCalculate_MeanDiameter(
      TCommonHelixCircle AHelixPointObject,
      TRangeRegressions<TLeadRangeDefinition> ARangeRegressions,
      MSXML2.IXMLDOMNode ATaskNode)
    {
      var node = DOMDatastore.CreateResultFeatureNode(ATaskNode, AHelixPointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "D_mean"));

      if (node == null)
      {
        return WorkpieceResult.NoError;
      }

      var rangeInterval = GalreriaCommon.GetOptionHeightInterval(ATaskNode, "range", TInterval.NaN);

      if (rangeInterval.IsNaN)
      {
        rangeInterval = ARangeRegressions.Find(item => ((TRangeSwatch)item.Definition).Type == RangeSpecific.Base)?.Definition.Z
                        ?? TInterval.NaN;

        if (rangeInterval.IsNaN)
        {
          return DOMDatastore.SetErrorInfo(node, AHelixPointObject, "invalid evaluation_range", "{760AD604-50A2-4D0D-BD7C-982A3D1E48B2}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
        }
      }

      var result = 0.0;
      var count = 0;

      for (var i = 0; i < AHelixPointObject.Count; i++)
      {
        // Only points that transform successfully, have an OK draw status and lie in the range
        // count. The radius is taken in the XY plane, so Z only selects points.
        if (AHelixPointObject.GetTransformedPoint(i, out var x, out var y, out var z, out var status).IsOK() && status.IsDrawStatusOK() && z.IsInInterval(rangeInterval))
        {
          result += Math.Sqrt(x * x + y * y);
          count++;
        }
      }

      // A count of zero would make the division below undefined, so the check comes first.
      // Example: radii 10.01 and 9.99 give mean 10.00 and D_mean 20.00.
      if (count == 0 || result.IsInfinityOrNaN())
      {
        return DOMDatastore.SetErrorInfo(node, AHelixPointObject, "invalid measuring data", "{BA9D3808-A471-460E-9762-04B14D2DBD77}", ATaskNode, WorkpieceResult.EvaluationError);
      }

      result /= count;

      node.SetAttributeValue("value", result * 2.0, false);

      return WorkpieceResult.NoError;
    }

    /// <summary>Calc Fhelix from the selected range regression.</summary>
    /// <param name="APointObject">TCommonRootObject with measure points.</param>
    /// <param name="ATaskNode">Task node with options.</param>
    public static WorkpieceResult DoCalculate_Fhelix(TCommonRootObject APointObject, TRangeRegressions<TLeadRangeDefinition> ARangeRegressions, MSXML2.IXMLDOMNode ATaskNode, string AFeatureType = "Fhelix")
    {
      var node = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, AFeatureType));

      if (node == null)
      {
        return WorkpieceResult.NoError;
      }

      var optionNode = ATaskNode.GetNode("option[@name='range']");
      // Here the regression name is a parameter of the 'range' option; fHhelix reads it as a
      // separate task option.
      var range_name = optionNode.GetParameter("regression", "");

      var rangeRegression = range_name.IsNullOrEmpty() ? ARangeRegressions.Find(item => ((TRangeSwatch)item.Definition).Type == RangeSpecific.Base) : ARangeRegressions.Find(item => ((TRangeSwatch)item.Definition).Name == range_name);

      if (rangeRegression == null || rangeRegression.Regression.IsNaN)
      {
        return DOMDatastore.SetErrorInfo(node, APointObject, "invalid evaluation_range", "{054DF3D7-CA17-45FE-9B27-A5F6252B7FD6}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
      }

      var material_surface = GalreriaCommon.GetParameterHeightIntervall(optionNode, "material", rangeRegression.Definition.Z);

      var nonmaterial_surface = GalreriaCommon.GetParameterHeightIntervall(optionNode, "non_material", rangeRegression.Definition.Z_Extension);

      if (material_surface.IsNaN || nonmaterial_surface.IsNaN)
      {
        return DOMDatastore.SetErrorInfo(node, APointObject, "invalid evaluation_range", "{A4E07D25-CFFD-4C20-BAC8-C57369E54885}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
      }

      var crowningModification = TVector3D.Zero;

      // The form deviation is taken against the crowning modification only, or against zero when
      // crowning is ignored. ffhelix uses the full range regression instead.
      if (!optionNode.GetParameter("ignore_crowning", false))
      {
        crowningModification += rangeRegression.Definition.CrowningModification.Regression;
      }

      var points = ARangeRegressions.Points;

      points = DoExcludePoints(ATaskNode, points);

      // A failed form deviation gives NaN, which is reported as a failed calculation.
      var result = GalreriaCommon.DoCalculateFormdeviation(points, material_surface, nonmaterial_surface, crowningModification, out var cMin, out var cMax) ? Math.Abs(cMin - cMax) : double.NaN;

      if (result.IsInfinityOrNaN())
      {
        return DOMDatastore.SetErrorInfo(node, APointObject, "failed calculation", "{2C4BC7C3-41C3-462E-8F40-82CF24823730}", ATaskNode, WorkpieceResult.EvaluationError);
      }

      node.SetAttributeValue("value", result, false);

      return WorkpieceResult.NoError;
    }

    internal static WorkpieceResult DoCalculate_fHhelix(TCommonRootObject APointObject, double AFaceWidth, TRangeRegressions<TLeadRangeDefinition> ARangeRegressions, MSXML2.IXMLDOMNode ATaskNode, string AFeatureType = "fHhelix")
    {
      var node = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, AFeatureType));

      if (node == null)
      {
        return WorkpieceResult.NoError;
      }

      var range_name = ATaskNode.GetOption("regression", "");

      var rangeRegression = range_name.IsNullOrEmpty() ? ARangeRegressions.Find(item => ((TRangeSwatch)item.Definition).Type == RangeSpecific.Base) : ARangeRegressions.Find(item => ((TRangeSwatch)item.Definition).Name == range_name);

      if (rangeRegression == null || rangeRegression.Regression.IsNaN)
      {
        return DOMDatastore.SetErrorInfo(node, APointObject, "invalid evaluation_range", "{403F11C4-D089-4FB6-AB2A-530C976F0C98}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
      }

      var referenceInterval = DoGetOptionIntervall(ATaskNode, "reference", rangeRegression.Definition.Z);

      if (referenceInterval.IsNaN)
      {
        return DOMDatastore.SetErrorInfo(node, APointObject, "invalid evaluation_range", "{74DE5C78-BE27-4172-8F4D-14C38AB343B0}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
      }

      TInterval interval = null;
      var projectNode = ATaskNode.GetOptionNode("projection");

      if (projectNode != null)
      {
        var intervalNode = projectNode.GetNode("interval");

        if (intervalNode != null)
        {
          interval = new TInterval(intervalNode.GetAttributeValue("zu", double.NaN), intervalNode.GetAttributeValue("zo", double.NaN));
        }
        else
        {
          // Only "face_width" or a number parsed with invariant culture sets a projection. Any
          // other text leaves the interval null, and the result then stays on the reference
          // length.
          var attr_value = projectNode.GetAttributeValue("value", "");

          if (attr_value == "face_width")
          {
            interval = new TInterval(0, AFaceWidth);
          }
          else if (double.TryParse(attr_value, NumberStyles.Float, CultureInfo.InvariantCulture, out var ratio))
          {
            interval = new TInterval(0, ratio);
          }
        }
      }

      if (interval != null && interval.IsNaN)
      {
        return DOMDatastore.SetErrorInfo(node, APointObject, "invalid evaluation_range", "{75C06959-A5C4-44B6-953E-93161EF153DB}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
      }

      // The sign is only written as an attribute; the value is never multiplied by it.
      var sign = ATaskNode.GetOption("sign", "").TryConvertToGearLeadSlopeSign(GearLeadSlopeSign.material_oriented);
      var format = ATaskNode.GetOption("format", "");

      // Determine regression ...
      var regression = rangeRegression.Regression;

      // The slope modification is removed for the value and added back after storing it. The
      // documented regression therefore still contains it.
      if (!ATaskNode.GetOption("ignore_slope", false))
      {
        regression -= rangeRegression.Definition.SlopeModification.Regression;
      }

      // Calc reference end position
      var point1 = new TVector2D(referenceInterval.Start, CommonMath.PolynomValue(referenceInterval.Start, regression));
      var point2 = new TVector2D(referenceInterval.End, CommonMath.PolynomValue(referenceInterval.End, regression));

      // The straight line through both end values yields the same rise as the polynomial. It
      // replaces the regression, so the stored regression is this line.
      regression = CommonMath.CalculateLine(point1, point2);

      var result = CommonMath.PolynomValue(referenceInterval.End, regression) - CommonMath.PolynomValue(referenceInterval.Start, regression);

      if (format == "degree")
      {
        // In degree format the projection is ignored, and the rise over the reference length
        // becomes an angle.
        result = CommonMath.RadToDeg(CommonMath.NormalizeAngle(Math.Atan2(result, referenceInterval.Length), true));
      }
      else if (interval != null)
      {
        // Example: a rise of 0.006 over a reference length of 20, projected to a face width of 40,
        // gives 0.012.
        result = result / referenceInterval.Length * interval.Length;
      }

      if (result.IsInfinityOrNaN())
      {
        return DOMDatastore.SetErrorInfo(node, APointObject, "failed calculation", "{F392AFB4-EF12-4EF5-BA28-4E771198DC83}", ATaskNode, WorkpieceResult.EvaluationError);
      }

      node.SetAttributeValue("value", result, false);

      // documentation
      if (!ATaskNode.GetOption("ignore_slope", false))
      {
        regression += rangeRegression.Definition.SlopeModification.Regression;
      }

      regression.Store(node.AddElement("regression").SetAttributeValue("zu", referenceInterval.Start).SetAttributeValue("zo", referenceInterval.End));

      node.AddElement("reference").SetAttributeValue("zu", referenceInterval.Start).SetAttributeValue("zo", referenceInterval.End);

      node.AddElement("projection").SetAttributeValue("length", interval?.Length ?? referenceInterval.Length);

      node.SetAttributeValue("sign", sign.ConvertToString());

      if (format == "degree")
      {
        node.SetValue("@angle", "degree");
      }

      if (rangeRegression.Definition.SlopeModification.Value != 0d && !ATaskNode.GetOption("ignore_slope", false))
      {
        node.AddElement("info")
          .SetAttributeValue("type", "CHbeta")
          .SetAttributeValue("zu", rangeRegression.Definition.SlopeModification.Interval.Start)
          .SetAttributeValue("zo", rangeRegression.Definition.SlopeModification.Interval.End)
          .SetAttributeValue("value", rangeRegression.Definition.SlopeModification.Value)
          .SetAttributeValue("sign", rangeRegression.Definition.SlopeModification.SlopeSign.ConvertToString());
      }

      return WorkpieceResult.NoError;
    }

    public static WorkpieceResult DoCalculate_ffhelix(TCommonRootObject APointObject, TRangeRegressions<TLeadRangeDefinition> ARangeRegressions, MSXML2.IXMLDOMNode ATaskNode, string AFeatureType = "ffhelix")
    {
      var node = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, AFeatureType));

      if (node == null)
      {
        return WorkpieceResult.NoError;
      }

      var result = double.NaN;
      var optionNodes = ATaskNode.GetNodes("option[@name='range']");

      // Runs at least once. Without any 'range' option the null option node makes every parameter
      // use the base regression defaults.
      for (var i = 0; i < Math.Max(1, optionNodes.Count); i++)
      {
        var optionNode = i < optionNodes.Count ? optionNodes[i] : null;

        var range_name = optionNode.GetParameter("regression", "");

        var rangeRegression = range_name.IsNullOrEmpty() ? ARangeRegressions.Find(item => ((TRangeSwatch)item.Definition).Type == RangeSpecific.Base) : ARangeRegressions.Find(item => ((TRangeSwatch)item.Definition).Name == range_name);

        if (rangeRegression == null || rangeRegression.Regression.IsNaN)
        {
          // A single missing regression aborts the whole feature, even if other ranges succeeded.
          return DOMDatastore.SetErrorInfo(node, APointObject, "invalid evaluation_main_range", "{4A38D446-090D-4124-A7B2-27D7DA7F406D}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
        }

        var material_surface = GalreriaCommon.GetParameterHeightIntervall(optionNode, "material", rangeRegression.Definition.Z);

        var nonmaterial_surface = GalreriaCommon.GetParameterHeightIntervall(optionNode, "non_material", rangeRegression.Definition.Z_Extension);

        if (material_surface.IsNaN || nonmaterial_surface.IsNaN)
        {
          return DOMDatastore.SetErrorInfo(node, APointObject, "invalid evaluation_range", "{1CE97010-FB74-47F6-8C46-66328F5AE40D}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
        }

        var points = ARangeRegressions.Points;

        points = DoExcludePoints(ATaskNode, points);

        var inv_length = GalreriaCommon.DoCalculateFormdeviation(points, material_surface, nonmaterial_surface, rangeRegression.Regression, out var ffHMin, out var ffHMax) ? Math.Abs(ffHMin - ffHMax) : double.NaN;

        // The result keeps the largest deviation over all ranges, and a NaN range does not erase
        // earlier ones.
        result = result.MaxIgnoreNaN(inv_length);
      }

      if (result.IsInfinityOrNaN())
      {
        return DOMDatastore.SetErrorInfo(node, APointObject, "failed calculation", "{40C6A9A6-3CF8-4F16-9DA9-5D33480051DB}", ATaskNode, WorkpieceResult.EvaluationError);
      }

      node.SetAttributeValue("value", result, false);

      return WorkpieceResult.NoError;
    }
  }
}
