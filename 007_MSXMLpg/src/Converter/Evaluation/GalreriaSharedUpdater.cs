using System;
using System.Linq;
using System.Collections.Generic;

using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
  /// <summary>
  /// Class which handles all InvoluteNX export tasks
  /// 
  /// This class won't write any nodes in other places like nominals or so
  /// </summary>
#if GALRERIA4
  public
#endif
  class GalreriaSharedUpdater
  {
    /// <summary>
    /// method to create a dummy InvoluteNX task for task types which are not implemented
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateTaskDummy(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
    {
      IXMLDOMNode lTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate FEATURE");
      if (lTask == null)
      {
        return;
      }

      string lFeatureID = "FEATURE";
      string lTolerance = AOldTask.GetValue("option/@rename", lFeatureID);
      EvaluationNodeHandler.CreateFeatureNode(lTask, AToleranceNode, lFeatureID, lTolerance, null, AQualityUpdater);

      lTask.GetNodeExt("TODO[@message='implement task " + AOldTask.GetAttributeValue("type", "ist zu") + "!']", true).SetAttributeValue("task", "not implemented");
      lTask.SetAttributeValue("comment", "Dummy-Task");
    }

    /// <summary>
    /// method to create the InvoluteNX tasks of type relief
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateTaskRelief(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
    {
      ///read section (profile, lead) and reference (tip, root, top, bottom)
      string lSpecific = AOldTask.GetAttributeValue("specific");
      string lRange = AOldTask.GetValue("ref[@range and not(@range='main')]/@range");
      bool lNegativeMaterial = AOldTask.GetValue("option/@materialside") == "negative";

      string lSide;
      string lShortSide;
      switch (lSpecific + lRange)
      {
        case "profiletip":
          lSide = "tip";
          lShortSide = "a";
          break;
        case "profileroot":
          lSide = "root";
          lShortSide = "f";
          break;
        case "leadtop":
          lSide = "top";
          lShortSide = "o";
          break;
        case "leadbottom":
          lSide = "bottom";
          lShortSide = "u";
          break;
        default:
          return;
      } //end of switch

      if (!EvaluationUpdateHelper.CheckForRelief(AObjectTasksNode, AOldTask, lSide))
      {
        return;
      }

      string lIDRelief = "C" + lShortSide;
      IXMLDOMNode lTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate " + lIDRelief);
      string lXPathTolerance;
      if (lTask == null)
      {
        return;
      }

      lXPathTolerance = AOldTask.GetValue("option/@name", lIDRelief);
      EvaluationNodeHandler.CreateFeatureNode(lTask, AToleranceNode, lIDRelief, lXPathTolerance, null, AQualityUpdater);
      EvaluationNodeHandler.CreateFeatureNode(lTask, AToleranceNode, "L" + lIDRelief, "L" + lXPathTolerance, null, AQualityUpdater);
      //Write Relief Parameters
      lTask.CreateOptionNode("relief_definition", EvaluationUpdateHelper.GetReliefParameters(AObjectTasksNode, AOldTask, lSide));
      if (lNegativeMaterial)
      {
        lTask.CreateOptionNode("materialside", "negative");
      }

      switch (lSpecific)
      {
        case "profile":
          GalreriaProfileUpdater.UpdateTaskffalpha(AObjectTasksNode, AOldTask, AToleranceNode, AQualityUpdater);
          break;

        case "lead":
          GalreriaLeadUpdater.UpdateTaskffbeta(AObjectTasksNode, AOldTask, AToleranceNode, AQualityUpdater);
          break;

        default:
          return;
      }
    }

    /// <summary>
    /// method to create the InvoluteNX tasks of type calculate rotor axis
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateTaskCalculateRotorAxis(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater)
    {
      IXMLDOMNode lOptions = AObjectTasksNode.GetParentNode().GetNodeExt("options", true);
      lOptions.CreateOptionNode("fitting", "axis");
    }

    /// <summary>
    /// method to create the InvoluteNX tasks of type fullness
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateTaskFullness(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
    {
      IXMLDOMNode lTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate fullness");
      if (lTask == null)
      {
        return;
      }
      string lPP = AObjectTasksNode.GetParentNode().GetNodeName();

      string lFFUID;
      string lFirstPoint;
      string lLastPoint;

      switch (lPP)
      {
        case "profile":
          lFFUID = "ffualpha";
          lFirstPoint = "df";
          lLastPoint = "da";
          break;
        case "lead":
          lFFUID = "ffubeta";
          lFirstPoint = "zu";
          lLastPoint = "zo";
          break;
        default:
          return;
      }

      string lTolerance = AOldTask.GetValue("option/@rename", lFFUID);
      EvaluationNodeHandler.CreateFeatureNode(lTask, AToleranceNode, lFFUID, lTolerance, null, AQualityUpdater);

      double lWindow = EvaluationNodeHandler.GetActiveNode(AOldTask, "option[@fullness_size]").GetAttributeValue("fullness_size", double.NaN);
      var lReference = new NamedInterval(lFirstPoint, AOldTask.GetValue(lFirstPoint, double.NaN), lLastPoint, AOldTask.GetValue(lLastPoint, double.NaN));

      if (!double.IsNaN(lWindow))
      {
        lTask.CreateOptionNode("window_size", lWindow);
      }
      if (!lReference.IsNaN)
      {
        lTask.CreateOptionNode("reference", lReference);
      }
    }

    /// <summary>
    /// method to create the InvoluteNX tasks of type hollow
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateTaskHollow(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
    {
      IXMLDOMNode lTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate hollowness");
      if (lTask == null)
      {
        return;
      }
      string lPP = AObjectTasksNode.GetParentNode().GetNodeName();

      string lFHOID;
      string lFirstPoint;
      string lLastPoint;

      switch (lPP)
      {
        case "profile":
          lFHOID = "fhoalpha";
          lFirstPoint = "df";
          lLastPoint = "da";
          break;
        case "lead":
          lFHOID = "fhobeta";
          lFirstPoint = "zu";
          lLastPoint = "zo";
          break;
        default:
          return;
      }

      string lTolerance = AOldTask.GetValue("option/@rename", lFHOID);
      EvaluationNodeHandler.CreateFeatureNode(lTask, AToleranceNode, lFHOID, lTolerance, null, AQualityUpdater);

      double lWindow = EvaluationNodeHandler.GetActiveNode(AOldTask, "option[@hollow_size]").GetAttributeValue("hollow_size", double.NaN);
      var lReference = new NamedInterval(lFirstPoint, AOldTask.GetValue(lFirstPoint, double.NaN), lLastPoint, AOldTask.GetValue(lLastPoint, double.NaN));

      if (!double.IsNaN(lWindow))
      {
        lTask.CreateOptionNode("window_size", lWindow);
      }
      if (!lReference.IsNaN)
      {
        lTask.CreateOptionNode("reference", lReference);
      }
    }

    #region UpdateTransform
    /// <summary>
    /// method to create the InvoluteNX tasks of type transform measurement points
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateTransformMeasuringPoints(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
    {
      IXMLDOMNode lOptions = AObjectTasksNode.GetParentNode().GetNodeExt("options", true);
      string lReferencePath = AOldTask.GetValue("ref/@base", "axis");
      switch (lReferencePath)
      {
        case "involute_side_fit":
          lReferencePath = "gauge[not(@link)]";
          break;
        case "runout_axis":
          lReferencePath = "axis[not(@link)]";
          break;
        default:
            //nop
          break;
      } //end of switch
      lOptions.CreateOptionNode("transformation", lReferencePath);
    }

    /// <summary>
    /// method to create the InvoluteNX tasks of type transform collect circle
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateCollectCircleTransform(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
    {
      IXMLDOMNode lOldSubTask;
      IXMLDOMNode lXmlObjectPath = AObjectTasksNode.GetParentNode();
      string lCylinderSection = AOldTask.GetValue("ref/@link");
      if (lXmlObjectPath.GetAttributeValue("link") != lCylinderSection)
      {
        return;
      }

      lOldSubTask = AOldTask.GetParentNode().GetNode("task[@type='transform measuring_points' and (ref/@path='transverse_section') and not(ref/@path='circle')]");

      if (lOldSubTask != null)
      {
        UpdateTransformMeasuringPoints(AObjectTasksNode, lOldSubTask, AToleranceNode, null);
      }
    }
    #endregion UpdateTransform

    /// <summary>
    /// method to create the InvoluteNX tasks of type transform calculate_deviations
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateCalculateDeviations(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
    {
      IXMLDOMNode lOptions = AObjectTasksNode.GetParentNode().GetNodeExt("options", true);
      lOptions.CreateOptionNode("deviation_direction", EvaluationUpdateHelper.ConvertDeviationDirection(AOldTask, TDeviationDirection.Normal));
      if (EvaluationUpdateHelper.HasOption(AOldTask, "correction to equidistant points"))
      {
        lOptions.CreateOptionNode("correction", "to equidistant points");
      }
    }

    /// <summary>
    /// method to create the InvoluteNX tasks of type define: fit_compatibility (if exist)
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateDefineFitCompatibility(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
    {
      IXMLDOMNode lOptions = AObjectTasksNode.GetParentNode().GetNodeExt("options", true);
      if (EvaluationUpdateHelper.HasOption(AOldTask, "best_fit"))
      {
        lOptions.CreateOptionNode("fit_compatibility", "best_fit");
      }
    }

    /// <summary>
    /// method to create the InvoluteNX tasks of type define: filter
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateDefineFilter(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
    {
      IXMLDOMNode lObjectPath = AObjectTasksNode.GetParentNode();
      double lWTL = AOldTask.GetValue("ref[@wtl]/@wtl", double.NaN);
      bool lSharpBend = EvaluationUpdateHelper.HasOption(AOldTask, "nominal point mask");
      bool lSharpOuterBend = EvaluationUpdateHelper.HasOption(AOldTask, "consider an outside sharp bend");
      bool lContactPath = EvaluationUpdateHelper.HasOption(AOldTask, "contact path");
      bool lFilterSpike = EvaluationUpdateHelper.HasOption(AOldTask, "fitted reference involute")
                       || EvaluationUpdateHelper.HasOption(AOldTask, "fitted reference lead")
                       || EvaluationUpdateHelper.HasOption(AOldTask, "periodic filtering");

      if (lObjectPath.GetNodeName() == "profile" && AOldTask.ownerDocument.GetValue("//nominals/basic_data/helix_angle", double.NaN) >= 45)
      {
        lContactPath = true; //old profile filters near 45 degree ignore curve_path
      }
      string lBasis = AOldTask.GetOption("basis", lContactPath ? "contact_path" : "curve_path");


      SortedList<string, object> lNewFilterOptions = new SortedList<string, object>();
      if (!double.IsNaN(lWTL))
      {
        lNewFilterOptions.Add("wtl", lWTL);
      }
      if (lSharpOuterBend)
      {
        lNewFilterOptions.Add("consider_outside_sharp_bend", lSharpOuterBend);
      }
      if (!string.IsNullOrWhiteSpace(lBasis))
      {
        lNewFilterOptions.Add("basis", lBasis);
      }

      IXMLDOMNode lSortAndFilter = lObjectPath.GetNodeExt("options/option[@name='sort_and_filter']", true);
      IXMLDOMNode lOption;
      if (lObjectPath.GetNodeName() == "section_composite_flank")
      {
        //check if we have a composite flank -> filter only from lead and profile not from whole flank
        IXMLDOMNode lComposite = AOldTask.GetParentNode().GetNode("task[@type='collect flanks' and not(@link)]");
        if (lComposite != null)
        {
          if (!EvaluationUpdateHelper.HasOption(lComposite, "use filtered points"))
          {
            return;
          }
          if (lObjectPath.GetAttributeValue("link", "").IsNullOrEmpty())
          {
            lSortAndFilter.CreateParameterNode("individual_filter", true);
            return;
          }
        }
        // no collecting of flanks existing in old taskobject
        if (EvaluationUpdateHelper.HasOption(AOldTask, "individual_filter"))
        {
          lSortAndFilter.CreateParameterNode("individual_filter", true);
          return;
        }

        IXMLDOMNode lXmlProfileSection = AOldTask.GetNode("parameter[@name='profile_section']");
        if (lXmlProfileSection != null)
        {
          lSortAndFilter.AddCloneChild(lXmlProfileSection);
        }

        IXMLDOMNode lXmlLeadSection = AOldTask.GetNode("parameter[@name='lead_section']");
        if (lXmlLeadSection != null)
        {
          lSortAndFilter.AddCloneChild(lXmlLeadSection);
        }
      }
      else //lpFilter
      {
        lOption = lSortAndFilter.CreateOptionNode("filter", lNewFilterOptions);
        if (lFilterSpike && AOldTask.GetAttributeValue("enabled", true))
        {
          lSortAndFilter.CreateOptionNode("sort_mode", "reference");
        }
        lOption.TransferValue(AOldTask, "@enabled");

        if (!lWTL.IsDoubleFinite())
        {
          lOption.SetAttributeValue("enabled", false);
        }

        if (lSharpBend)
        {
          AObjectTasksNode.GetParentNode().GetNode("options").CreateOptionNode("condition", "gauss_with_nominal_point_mask_synthetic");
        }
      }
    }

    /// <summary>
    /// method to create the InvoluteNX tasks of type calculate: rotorbestfit
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateTaskCalculateRotorBestfit(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
    {
      IXMLDOMNode lOptions = AObjectTasksNode.GetParentNode().GetNodeExt("options", true);
      if (!EvaluationUpdateHelper.HasOption(AOldTask, "correction to nominal points"))
      {
        return;
      }
      if (lOptions.GetOptionNode("condition") != null)
      {
        return;
      }
      lOptions.CreateOptionNode("condition", "gauss_with_nominal_weight");
    }

    /// <summary>
    /// method to create the InvoluteNX tasks of type transform sort_measure_points
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateSortMeasuringPoints(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
    {
      AObjectTasksNode.GetParentNode().GetNodeExt("options/option[@name='sort_and_filter']", true);
    }

    /// <summary>
    /// method to create the InvoluteNX tasks of type transform eliminate outliers
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateEliminateOutliers(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
    {
      IXMLDOMNode lObjectPath = AObjectTasksNode.GetParentNode();
      double lOutlierFactor = AOldTask.GetValue("ref/@factor", double.NaN);
      int lOutlierSize = AOldTask.GetValue("ref/@peakwidth", -1);
      int lExtraElimination = AOldTask.GetValue("ref/@extra_elimination", -1);
      bool lEliminationInside = AOldTask.GetValue("ref/@elimination_inside", false);
      NamedInterval lOutlierRangeDiameter = new NamedInterval("df", AOldTask.GetValue("ref/@df", double.NaN),
                                                         "da", AOldTask.GetValue("ref/@da", double.NaN));
      NamedInterval lOutlierRangeZ = new NamedInterval("zu", AOldTask.GetValue("ref/@zu", double.NaN),
                                                       "zo", AOldTask.GetValue("ref/@zo", double.NaN));

       SortedList<string, object> lNewFilterOptions = new SortedList<string, object>();
      if (!double.IsNaN(lOutlierFactor))
      {
        lNewFilterOptions.Add("factor", lOutlierFactor);
      }
      if (lOutlierSize > 0)
      {
        lNewFilterOptions.Add("peakwidth", lOutlierSize);
      }
      if (lExtraElimination > 0)
      {
        lNewFilterOptions.Add("extra_elimination", lExtraElimination);
      }
      if (lEliminationInside)
      {
        lNewFilterOptions.Add("elimination_inside", lEliminationInside);
      }

      if (!lOutlierRangeDiameter.IsNaN)
      {
        lNewFilterOptions.Add("range", lOutlierRangeDiameter);
      }
      else if (!lOutlierRangeZ.IsNaN)
      {
        lNewFilterOptions.Add("range", lOutlierRangeZ);
      }

      IXMLDOMNode lSortAndFilter = lObjectPath.GetNodeExt("options/option[@name='sort_and_filter']", true);
      IXMLDOMNode lOption;
      if (lObjectPath.GetNodeName() == "section_composite_flank")
      {
        //check if we have a composite flank -> filter only from lead and profile

        if (!EvaluationUpdateHelper.HasOption(AOldTask.GetParentNode().GetNode("task[@type='collect flanks']"), "use filtered points"))
        {
          return;
        }

        string lXMLPath = AOldTask.GetValue("ref/@path", "");
        string lSection = lXMLPath.Contains("profile") ? "profile_section" : (lXMLPath.Contains("lead") ? "lead_section" : "");
        lSortAndFilter = lSortAndFilter.GetNodeExt("parameter[@name='" + lSection + "']", true).SetAttributeValue("name", lSection);
        lOption = lSortAndFilter.CreateParameterNode("eliminate_outliers", lNewFilterOptions);

      }
      else //lpFilter
      {
        lOption = lSortAndFilter.CreateOptionNode("eliminate_outliers", lNewFilterOptions);
      }

      lOption.TransferValue(AOldTask, "@enabled");
    }

    /// <summary>
    /// method to create the InvoluteNX tasks of type kChart
    /// </summary>
    /// <param name="AObjectTasksNode">node containing all tasks of calculation node</param>
    /// <param name="AOldTask">the xml node of current task in input document</param>
    /// <param name="AToleranceNode">the xml node of current tolerance definition</param>
    /// <param name="AQualityUpdater">instance of evaluation object which handles tolerances</param>
    internal static void UpdateTaskKChart(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
    {
      IXMLDOMNode lTask = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate kchart_overrun");
      if (lTask == null)
      {
        return;
      }

      string lFeatureID = "kchart_overrun";
      string lTolerance = AOldTask.GetValue("option/@rename", lFeatureID);
      EvaluationNodeHandler.CreateFeatureNode(lTask, AToleranceNode, lFeatureID, lTolerance, null, AQualityUpdater);

      if (!WriteKChartDefinition(AObjectTasksNode.GetParentNode(), AToleranceNode))
      {
        lTask.SetAttributeValue("enabled", false);
      }
    }

      
    private static bool WriteKChartDefinition(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AToleranceNode)
    {
      IXMLDOMNode lOptions;
      IXMLDOMElement lKChart;
      bool lResult = false;

      string lPP = AObjectTasksNode.GetNodeName();

      foreach (IXMLDOMNode lKChartDefintion in AToleranceNode.GetNodes("kchart"))
      {
        if (lKChartDefintion.GetAttributeValue("enabled", true))
        {
          lOptions = AObjectTasksNode.GetNodeExt("options", true);
          lOptions = lOptions.AddElement("option").SetAttributeValue("name", "kchart");
          lKChart = lOptions.AddElement("kchart");
          lKChart.TransferValue(lKChartDefintion, "@alignment");
          lKChart.TransferValue(lKChartDefintion, "@offset");
          lKChart.TransferValue(lKChartDefintion, "zero_point/@d");
          lKChart.TransferValue(lKChartDefintion, "zero_point/@z");
          lKChart.TransferValue(lKChartDefintion, "zero_point/@f", "zero_point/@value");

          lKChart.TransferValue(lKChartDefintion, "range/@enabled");
          lKChart.TransferValue(lKChartDefintion, "range/dna", "range/@da");
          lKChart.TransferValue(lKChartDefintion, "range/dnf", "range/@df");
          lKChart.TransferValue(lKChartDefintion, "range/zno", "range/@zo");
          lKChart.TransferValue(lKChartDefintion, "range/znu", "range/@zu");
          if ((lKChartDefintion.GetNode("entry") == null) || !EvaluationUpdateHelper.UpdateEntriesToShapes(lKChart, lKChartDefintion, lPP))
          {
            lKChart.AddElement("shape").UpdateShape(lKChartDefintion.GetNode("upper_tolerance"), lPP).SetAttributeValue("type", "upper_tolerance");
            lKChart.AddElement("shape").UpdateShape(lKChartDefintion.GetNode("lower_tolerance"), lPP).SetAttributeValue("type", "lower_tolerance");
          }

          lResult = true;
        }
      }

      return lResult;
    }
  } //end of class GalreriaSharedUpdater
}
