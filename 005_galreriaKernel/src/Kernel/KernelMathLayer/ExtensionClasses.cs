/*
 * Extension helpers for arrays of TPointResult measured along a curve: they read outlier and
 * filter settings from MSXML nodes, flag outliers and gaps, run a Gauss or Knick filter and write
 * counts back into a result node. DoFilterAndOutlier is the main path: it reads the wavelength,
 * derives a gap threshold, calls OutlierElimination and then MarkGaps, and afterwards filters and
 * corrects only points not flagged Invalid, Outlier or Temp. The status flags on the points are
 * the shared state, so later steps see what earlier steps marked. The remaining helpers read
 * diameter and height intervals, measure deviations from a polynomial, find the nearest point by X
 * and compare measuring point lists.
 */
using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
  public static class GalreriaCommon
  {

    /// <summary>
    /// Reads factor (NaN if absent), extra_elimination (0), peakwidth (12) and elimination_inside
    /// (false). When elimination_inside is on, points are first flagged Outlier by interval before
    /// MarkOutlier runs. The returned count is whatever MarkOutlier reports.
    /// </summary>
    public static int OutlierElimination(this TPointResult[] APoints, IXMLDOMNode outlierParamNode)
    {
      double factor = DOMDatastore.GetParameter(outlierParamNode, "factor", double.NaN); 
      int addElimination = DOMDatastore.GetParameter(outlierParamNode, "extra_elimination", 0);
      int peakWidth = DOMDatastore.GetParameter(outlierParamNode, "peakwidth", 12);
      bool useEliminationInside = DOMDatastore.GetParameter(outlierParamNode, "elimination_inside", false);

      if(useEliminationInside)
      {
        TInterval diaInterval;
        TInterval heightInterval;
        // Both intervals come from the same range/interval node; either may be NaN when its bounds
        // are missing.
        diaInterval = DOMDatastore.Get_DiameterInterval(DOMDatastore.GetParameterNode(outlierParamNode, "range").GetNode("interval"));
        heightInterval = DOMDatastore.Get_HeightInterval(DOMDatastore.GetParameterNode(outlierParamNode, "range").GetNode("interval"));

        // With no interval given, every point already carrying the Temp flag becomes an Outlier;
        // with an interval given, Temp is not consulted here.
        if(diaInterval.IsNaN && heightInterval.IsNaN)
        {

          foreach(TPointResult Item in APoints)
          {
            if(Item.Status.TestOneFlag(StatusMask.Temp))
            {
              Item.SetFlags(StatusMask.Outlier);
            }
          }

        }
        else
        {
          // Tests nominal Z. If both intervals are set, a point outside either one is flagged.
          if(!heightInterval.IsNaN)
          {
            foreach(TPointResult Item in APoints)
            {
              if(!Item.NominalXYZ.Z.IsInInterval(heightInterval))
              {
                Item.SetFlags(StatusMask.Outlier);
              }
            }
          }

          if(!diaInterval.IsNaN)
          {
            foreach(TPointResult Item in APoints)
            {
              // The diameter is twice the nominal radius, e.g. radius 25 gives 50, which is
              // checked against the interval.
              if ((2.0 * Item.NominalXYZ.Radius).IsInInterval(diaInterval) == false)
              {
                Item.SetFlags(StatusMask.Outlier);
              }
            }
          }
        }
      }
      return APoints.MarkOutlier(factor, peakWidth, addElimination, useEliminationInside); // do the elimination
    }

    /// <summary>
    /// Fewer than 3 points returns null and changes nothing. The order matters: outliers and gaps
    /// are flagged before the filter, so the filter's point selection sees those flags.
    /// </summary>
    public static TErrorInfo DoFilterAndOutlier(this TPointResult[] APoints, IXMLDOMNode AFilterNode, IXMLDOMNode AOutlierNode, IXMLDOMNode AFilterResultNode, double APeriodicLength = 0)
    {
      int AMeasuredPointsCount = APoints.Length;
      if(AMeasuredPointsCount < 3) return null;

      TErrorInfo ErrorInfo = null;

      double lmbda = double.NaN;
      // 0 means no filter, 1 Gauss and 3 Knick; any other value makes the switch below do nothing.
      long filterAlgorithmIndicator = 0;

      if(AFilterNode != null)
      {

        lmbda = AFilterNode.GetValue("parameter[@name='wtl']/@value", double.NaN);
        filterAlgorithmIndicator = 1; // standard-Gauß filter algorithm

        if(AFilterNode.GetValue("parameter[@name='consider_outside_sharp_bend']/@value", false)) filterAlgorithmIndicator = 3;

        // An invalid wtl records an error but does not stop the method: lmbda becomes NaN, so
        // filtering is skipped and the gap threshold uses the density formula.
        if(lmbda <= 0.0 || lmbda.IsInfinityOrNaN())
        {
          ErrorInfo = new TErrorInfo(" invalid value: '" + lmbda.ToString() + "' on " + "filter.wtl ", "{7F8F0D08-03AA-40C0-9493-129EA52AC50C}");
          lmbda = double.NaN;
        }

      }

      double gapThreshold = AFilterNode.GetValue("parameter[@name='gap_threshold']/@value", double.NaN);
      if(gapThreshold.IsNaN())
      {
        // Average spacing is span divided by count, e.g. span 100 over 50 points gives 2. With
        // lmbda 2.5, 0.6*2.5 = 1.5 is below 2*2 = 4, so the threshold becomes 4.
        double averageDistance = (APoints[AMeasuredPointsCount - 1].CurveLengthPos - APoints[0].CurveLengthPos) / AMeasuredPointsCount;
        if(lmbda > 0.0)
        {
          gapThreshold = 0.6 * lmbda;
          if(gapThreshold < 2.0 * averageDistance) gapThreshold = 2.0 * averageDistance;
        }
        else
        {
          // Without a wavelength, the threshold is six times the spacing: span 100 over 51 points
          // gives 100/50*6 = 12. Beyond 1000 points, the spacing is computed as span/999.
          gapThreshold = (APoints[AMeasuredPointsCount - 1].CurveLengthPos - APoints[0].CurveLengthPos) / (Math.Min(1000, AMeasuredPointsCount) - 1) * 10 * 0.6;
        }
      }

      // Without an outlier node, neither outliers nor gaps are marked here. Counts are written to
      // the result node only when nonzero.
      if(AOutlierNode != null)
      {
        int outliers = OutlierElimination(APoints, AOutlierNode);
        int gaps = APoints.MarkGaps(gapThreshold);

        if(outliers > 0) AFilterResultNode.SetValue("outliers", outliers);
        if(gaps != 0) AFilterResultNode.SetValue("filter_holes", gaps);

      }

      if(lmbda.IsNaN() == false)
      {
        // The wavelength is stored only when it was valid.
        AFilterResultNode.SetValue("wtl", lmbda);

        // just work with points which are measured and not hard an soft outlyers
        IEnumerable<TPointResult> EH = APoints.Where(item => item.Status.TestOneFlag((StatusMask)(
          StatusMask.Invalid
          | StatusMask.Outlier
          | StatusMask.Temp)) == false);

        // EH is a deferred LINQ query, so it is evaluated after the filter runs and uses the flags
        // as they are at that moment.
        switch (filterAlgorithmIndicator)
        {
          case 1: // Gauss
            // Each kept point is then moved along its nominal direction by F − FN, e.g. F 0.012
            // and FN 0.010 shift it by 0.002.
            ErrorInfo = APoints.GaussFilter(lmbda, APeriodicLength);

            //tangential deviation
            foreach(TPointResult Item in EH) Item.XYZ += (Item.F - Item.FN) * Item.NominalUVW;
            break;

          case 3: // Knick-Filter
            ErrorInfo = APoints.KnickFilter(lmbda);

            // After KnickFilter, the index of each point flagged EdgePoint is appended, as a
            // double, in an edge_index element.
            for(int i=0;i<APoints.Length;i++)
            {
              if(APoints[i].Status.TestOneFlag(StatusMask.EdgePoint))
              {
                AFilterResultNode.AddElement("edge_index").SetValue((double)i);
              }
            }

            // Same shift along the nominal direction as in the Gauss case.
            foreach(TPointResult Item in EH) Item.XYZ += (Item.F - Item.FN) * Item.NominalUVW; 
            break;
        }
      }

      return ErrorInfo;

    }

    /// <summary>
    /// Uses the same wavelength check and gap threshold rule as DoFilterAndOutlier, but only marks
    /// gaps, with no outlier elimination or filtering.
    /// </summary>
    public static TErrorInfo DoMarkGaps(this TPointResult[] APoints, IXMLDOMNode AFilterNode, IXMLDOMNode AFilterResultNode)
    {
      int AMeasuredPointsCount = APoints.Length;
      if(AMeasuredPointsCount < 3) return null;

      TErrorInfo ErrorInfo = null;

      double lmbda = double.NaN;
      if(AFilterNode != null)
      {
        lmbda = AFilterNode.GetValue("parameter[@name='wtl']/@value", double.NaN);
        if(lmbda <= 0.0 || lmbda.IsInfinityOrNaN())
        {
          ErrorInfo = new TErrorInfo(" invalid value: '" + lmbda.ToString() + "' on " + "filter.wtl ", "{7F8F0D08-03AA-40C0-9493-129EA52AC50C}");

          lmbda = double.NaN;
        }
      }

      double gapThreshold = AFilterNode.GetValue("parameter[@name='gap_threshold']/@value", double.NaN);
      if(gapThreshold.IsNaN())
      {
        double averageDistance = (APoints[AMeasuredPointsCount - 1].CurveLengthPos - APoints[0].CurveLengthPos) / AMeasuredPointsCount;
        if(lmbda > 0.0)
        {
          gapThreshold = 0.6 * lmbda;
          if(gapThreshold < 2.0 * averageDistance) gapThreshold = 2.0 * averageDistance;
        }
        else
        {
          gapThreshold = (APoints[AMeasuredPointsCount - 1].CurveLengthPos - APoints[0].CurveLengthPos) / (Math.Min(1000, AMeasuredPointsCount) - 1) * 10 * 0.6;
        }
      }
      // Integer division, e.g. 23 points allow 4 gaps. With more gaps than that, detection is
      // rejected: the Gap flags are cleared and this error replaces any wtl error, yet
      // filter_holes still receives the count.
      int Pad = AMeasuredPointsCount / 5;
      int gaps = APoints.MarkGaps(gapThreshold);
      if(gaps > Pad)
      {
        ErrorInfo = new TErrorInfo("Keine Lückenerkennung wegen zu geringer Punktdichte", "{3647731B-70FD-46A3-877E-F982855246AB}");
        APoints.ClearFlags(StatusMask.Gap);
      }
      if(gaps != 0)
      {
        AFilterResultNode.SetValue("filter_holes", gaps);
      }

      return ErrorInfo;

    }

    /// <summary>
    /// get a diameter interval option.
    /// </summary>
    /// <param name="ATaskNode">program</param>
    /// <param name="AOptionName">option name</param>
    /// <param name="ADefaultInterval">default value of interval</param>
    /// <returns>new interval</returns>
    public static TInterval GetOptionDiameterInterval(this IXMLDOMNode ATaskNode, string AOptionName, TInterval ADefaultInterval)
    {
      // The default is used only when the option is absent. Otherwise df and da become the bounds,
      // and a missing attribute gives a NaN bound.
      IXMLDOMNode OptionNode = DOMDatastore.GetOptionNode(ATaskNode, AOptionName);
      if(OptionNode == null) return ADefaultInterval;
      IXMLDOMNode eintervall = OptionNode.GetNode("interval");
      return new TInterval(eintervall.GetAttributeValue("df", double.NaN), eintervall.GetAttributeValue("da", double.NaN));
    }

    /// <summary>
    /// get a height interval option.
    /// </summary>
    /// <param name="ATaskNode">program</param>
    /// <param name="AOptionName">option name</param>
    /// <param name="ADefaultInterval">default value of interval</param>
    /// <returns>new interval</returns>
    public static TInterval GetOptionHeightInterval(this IXMLDOMNode ATaskNode, string AOptionName, TInterval ADefaultInterval)
    {
      IXMLDOMNode OptionNode = DOMDatastore.GetOptionNode(ATaskNode, AOptionName);
      if(OptionNode == null) return ADefaultInterval;
      IXMLDOMNode eintervall = OptionNode.GetNode("interval");
      // zu and zo are the lower and upper height bounds.
      return new TInterval(eintervall.GetAttributeValue("zu", double.NaN), eintervall.GetAttributeValue("zo", double.NaN));
    }

    /// <summary>
    /// get a height interval parameter.
    /// </summary>
    /// <param name="AOptionNode">parent option node</param>
    /// <param name="AParameterName">parameter name</param>
    /// <param name="ADefaultInterval">default interval</param>
    /// <returns>default interval if not found</returns>
    public static TInterval GetParameterHeightIntervall(this IXMLDOMNode AOptionNode, string AParameterName, TInterval ADefaultInterval)
    {
      // Same as the height option, but looked up as a parameter of the given option node.
      IXMLDOMNode ParameterNode = DOMDatastore.GetParameterNode(AOptionNode, AParameterName);
      if (ParameterNode == null) return ADefaultInterval;
      IXMLDOMNode intervalNode = ParameterNode.GetNode("interval");
      return new TInterval(intervalNode.GetAttributeValue("zu", double.NaN), intervalNode.GetAttributeValue("zo", double.NaN));
    }

    /// <summary>
    /// The value multiplies the residual, so one routine handles indentation in either direction.
    /// </summary>
    internal enum Indentation { Hollowness = -1, Fullness = 1 };

    /// <summary>
    /// The residual is Y minus the polynomial in X with coefficients AContour. The maximum is taken
    /// over points in the nonmaterial range and the minimum over the material range; a point in
    /// both ranges counts for both. Returns true only when both values were found.
    /// </summary>
    internal static bool DoCalculateFormdeviation(
        TVector2D[] APoints,
        TInterval ARangeMaterial,
        TInterval ARangeNonmaterial,
        TVector3D AContour,
        out double AFMax,
        out double AFMin)
    {
      AFMax = double.NegativeInfinity;
      AFMin = +double.PositiveInfinity;
      for(int i = 0;i<APoints.Length;i++)
      {
        TVector2D APoint = APoints[i];
        double value = APoint[1] - CommonMath.PolynomValue(APoint[0], AContour); // Pn(y)

        // calculate AFMax
        if(true == ARangeNonmaterial.IsIncluding(APoint[0])) AFMax = Math.Max(AFMax, value);

        // calculate AFMin
        if (true == ARangeMaterial.IsIncluding(APoint[0])) AFMin = Math.Min(AFMin, value);
      }
      // A starting infinity left untouched, because no point fell in the range, becomes NaN and
      // makes the sum NaN.
      AFMax = AFMax.InfinityToNaN();
      AFMin = AFMin.InfinityToNaN();

      return (!(AFMin + AFMax).IsNaN());
    }

    /// <summary>
    /// Inside the window interval, runs of positive signed residuals are tracked. Once a run spans
    /// at least AWindowSize in X from its first point, its running maximum counts. For example,
    /// with a size of 2 and a run starting at x=10, values count from x=12 on. A non-positive
    /// residual resets the run; points outside the interval neither extend it nor reset it.
    /// </summary>
    internal static double DoCalculateIndentation(
        GalreriaCommon.Indentation AIndentation,
        TVector2D[] APoints,
        TInterval AWindowInterval, 
        double AWindowSize,
        TVector3D ARegression)
    {
      double F = double.NegativeInfinity;
      int wmax_index = -1;
      double wmax = double.NegativeInfinity;
      for(int i = 0;i<APoints.Length;i++)
      {
        TVector2D APoint = APoints[i];
        if (AWindowInterval.IsIncluding(APoint.X))
        {
          double wert = ((APoint.Y - CommonMath.PolynomValue(APoint.X, ARegression)) * (int)AIndentation);
          if(wert>0.0)
          {
            if(wmax_index<0) wmax_index = i;  // enter it here.
            if(wert > wmax) wmax = wert;      // remember it 
            if (Math.Abs(APoint.X - APoints[wmax_index].X) >= AWindowSize) // is the window gone over the maximum?
            {
              F = Math.Max(wmax, F);          // compare if is it really bigger?
            }
          }
          else
          {
            wmax = double.NegativeInfinity;    // new window? 
            wmax_index = -1;
          }
        }
      }
      // No run reached the window size.
      if (CommonMath.IsDoubleFinite(F) == false) return double.NaN;
      return F;
    }

    /// <summary>
    /// The strict comparison keeps the first of two equally near points. An empty array returns
    /// TVector2D.NaN.
    /// </summary>
    public static TVector2D FindPointNearPosition(TVector2D[] APoints, double APointAtX)
    {
      double nearestDistance = double.PositiveInfinity;
      TVector2D nearestPoint = TVector2D.NaN;
      for (int i = 0; i < APoints.Length; i++)
      {
        TVector2D AMeasPoint  = APoints[i];
        double diff = Math.Abs(APointAtX - AMeasPoint.X);
        if(diff < nearestDistance)
        {
          nearestDistance = diff;
          nearestPoint = AMeasPoint;
        }
      }
      return nearestPoint;
    }

    /// <summary>
    /// Null on either side gives false. Count() enumerates both sequences once before the pairwise
    /// comparison, which is order-sensitive: XYZ must pass IsEqualTo and the radii must be exactly
    /// equal.
    /// </summary>
    public static bool AreMeasuringPointsEqual(IEnumerable<TMeasuringPoint> AMeasuringPoints1, IEnumerable<TMeasuringPoint> AMeasuringPoints2)
    {
      if ((AMeasuringPoints1 == null) || (AMeasuringPoints2 == null)) return false;

      if (AMeasuringPoints1.Count() != AMeasuringPoints2.Count()) return false;

      IEnumerator<TMeasuringPoint> Meas2 = AMeasuringPoints2.GetEnumerator();
      foreach (TMeasuringPoint item in AMeasuringPoints1)
      {
        if (!Meas2.MoveNext()) return false;
        TMeasuringPoint Point2 = Meas2.Current;
        if (!item.XYZ.IsEqualTo(Point2.XYZ)) return false;
        if (item.TasterRadius != Point2.TasterRadius) return false;
      }
      return true;
    }

    /// <summary>
    /// An empty sequence returns true. A radius matches when it is exactly equal or differs by less
    /// than 1E-30.
    /// </summary>
    public static bool HasSameTasterRadius(this IEnumerable<TMeasuringPoint> AMeasuringPoints, double ATasterRadius)
    {
      foreach (TMeasuringPoint item in AMeasuringPoints)
      {
        if ((item.TasterRadius != ATasterRadius) && !(Math.Abs(item.TasterRadius - ATasterRadius) < 1E-30)) return false;
      }
      return true;
    }


  }
}
