/*
 * Grades the measurement results in a workpiece's XML datastore against tolerance intervals and
 * warning levels. The "grade" command reaches TolerateWorkpiece, which resets the shared run state
 * and passes each child of a results node to TolerateObject. TolerateObject first clears or
 * re-reads each feature's earlier marks, then grades features that carry a single value and
 * features that carry a list of values. A failure is written as ooT (level 0) or as a warning
 * level, and the lowest failed level is kept in _GlobalLevel so it can be copied to global_result
 * at the end. The "get title" command writes a localized channel title into the info document
 * instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.ChannelTolerance
{
  [Guid("56B488B4-BDEC-46bc-A98D-9F79B8401123")]
  [ClassInterface(ClassInterfaceType.None)]
  [AutomationProxy(true)]
  [ComVisible(true)]
  public class CoChannelToleranceNX : TCommonRootChannel
  {
    public const string DefaultChannelName = "galreriaChannelTolerance";

    /// <summary>
    /// Lowest failed level seen in the current grading run; int.MaxValue means nothing has failed
    /// yet.
    /// </summary>
    private int _GlobalLevel;
    /// <summary>
    /// Set when any graded result carries an error attribute; later written to global_result as
    /// ooT_error "incomplete".
    /// </summary>
    private bool _WithError;

    /// <summary>
    /// Tries each level in the order GetWarningLevels returns and stops at the first failing one.
    /// Only when every level passes is ooT set to false. A missing tolerance or value returns
    /// without writing ooT at all.
    /// </summary>
    private void TolerateSingleResult(IXMLDOMNode AFeatureResult)
    {
      //  prepare needed nodes
      IXMLDOMNode mtnode = DOMDatastore.GetTaskNodeByResultNode(AFeatureResult);
      if (mtnode == null) return;
      IXMLDOMNode fnode = DOMDatastore.GetFeatureNodeByResultNode(AFeatureResult);
      if ((fnode == null) || !fnode.GetAttributeValue("enabled", true)) return;
      //  compute limits
     List<int> levels = GetWarningLevels(fnode);
      bool allInTolerance = true;
      TInterval tolerance;
      bool conversed;
      foreach (int level in levels)
      {
        if (!DOMDatastore.GetTolerances(fnode, out tolerance, out conversed, true, level))
          return;
        // The error check runs inside the loop but returns on its first pass, so it acts once,
        // after the tolerance lookup for the first level.
        if (!string.IsNullOrEmpty(AFeatureResult.GetAttributeValue("error", string.Empty)))
        {
          AFeatureResult.SetAttributeValue("ooT_error", "error");
          _WithError = true;
          return;
        }
        double actualValue = AFeatureResult.GetValue("@value", double.NaN);
        if (double.IsNaN(actualValue))
          return;
        //  --- Toleranz- und „Grenzwert“-prüfung
        bool inLimits = !CheckTolerance(tolerance, conversed, actualValue);
        if (!inLimits)
          continue;
        SetResultFailed(AFeatureResult, level);
        allInTolerance = false;
        break;
      }
      if (allInTolerance)
        AFeatureResult.SetAttributeValue("ooT", false);
    }

    /// <summary>
    /// Grades each value node and then the feature itself. Value nodes are marked with
    /// AUpdateGlobal false, so they never change _GlobalLevel.
    /// </summary>
    private void TolerateArrayResult(IXMLDOMNode AFeatureResult)
    {
      //  prepare needed nodes
      IXMLDOMNode mtnode = DOMDatastore.GetTaskNodeByResultNode(AFeatureResult);
      if (mtnode == null) return;
      IXMLDOMNode fnode = DOMDatastore.GetFeatureNodeByResultNode(AFeatureResult);
      if ((fnode == null) || !fnode.GetAttributeValue("enabled", true)) return;
      //  check, whether tolerances exist
      bool gradeOnlyCharacteristicValues = DOMDatastore.GetOption(fnode, "grade_only_characteristic_values", false);
      // When values/@tolerance is false, failing values are not marked, but they still count
      // toward marking the feature.
      bool hasTolerance = AFeatureResult.GetValue("values/@tolerance", true);
      //  compute limits
      List<int> levels = GetWarningLevels(fnode);
      // Set to true as soon as any value fails a level and never reset, so after the first failing
      // level every later level also reaches the feature-level check.
      bool allInTolerance = false;
      foreach (int level in levels)
      {
        bool conversed;
        var tolerance = GetToleranceForValues(fnode, out conversed, level);
        if (tolerance.IsNaN)
          return;
        //  go through values
        if (!string.IsNullOrEmpty(AFeatureResult.GetAttributeValue("error", string.Empty)))
        {
          AFeatureResult.SetAttributeValue("ooT_error", "error");
          _WithError = true;
          return;
        }
        IList<IXMLDOMNode> nlist = AFeatureResult.GetNodes("values/value");
        for (int i = 0; i < nlist.Count; ++i)
        {
          IXMLDOMNode nvalue = nlist[i];
          // With the grade_only_characteristic_values option set, only value nodes that carry a
          // characteristic attribute are graded.
          if (gradeOnlyCharacteristicValues && !nvalue.HasAttribute("characteristic"))
            continue;
          //  get value
          double actualValue = nvalue.GetValue(".", double.NaN);
          if (double.IsNaN(actualValue))
            continue;
          //  --- Toleranz- und „Grenzwert“-prüfung
          if (CheckTolerance(tolerance, conversed, actualValue))
            continue;
          // The warning/ooT checks keep the mark from the first failing level. For example, a
          // value marked with warning 1 is not overwritten at a later level.
          if (hasTolerance && !nvalue.HasAttribute("warning") && !nvalue.GetAttributeValue("ooT", false))
              SetResultFailed(nvalue, level, false);
          allInTolerance = true;
        }
        // Features that also have a value attribute were already graded by TolerateSingleResult,
        // so no feature-level mark is added here.
        if (AFeatureResult.HasAttribute("value"))
          continue;
        if (allInTolerance && !AFeatureResult.HasAttribute("warning") && !AFeatureResult.GetAttributeValue("ooT", false))
          SetResultFailed(AFeatureResult, level);
      }
    }

    private TInterval GetToleranceForValues(IXMLDOMNode ATaskFeatureNode, out bool AConversed, int AWarningLevel = 0)
    {
      TInterval tolerance;
      if (!DOMDatastore.GetTolerances(ATaskFeatureNode, out tolerance, out AConversed, true, AWarningLevel))
        return TInterval.NaN;
      return tolerance;
    }

    /// <summary>
    /// Level 0 (hard tolerance) is always present. Positive levels from enabled warning children
    /// are added once each, and a missing level attribute reads as -1 and is skipped.
    /// </summary>
    private List<int> GetWarningLevels(IXMLDOMNode ATaskFeatureNode)
    {
      var result = new List<int> { 0 };
      IList<IXMLDOMNode> warnings = ATaskFeatureNode.GetNodes("warning");
      foreach (var levelNode in warnings)
      {
        if (!levelNode.GetAttributeValue("enabled", true))
          continue;
        int level = levelNode.GetAttributeValue("level", -1);
        if ((level > 0) && !result.Contains(level))
          result.Add(level);
      }
      result.SortAscending(f => f, false);
      return result;
    }

    /// <summary>
    /// If one result fails at warning 2 and another at level 0, _GlobalLevel ends at 0, so
    /// global_result gets ooT instead of a warning.
    /// </summary>
    private void SetResultFailed(IXMLDOMNode AResultNode, int AWarningLevel, bool AUpdateGlobal = true)
    {
      if (AWarningLevel == 0)
        AResultNode.SetAttributeValue("ooT", true);
      else
        AResultNode.SetAttributeValue("warning", AWarningLevel);
      if (AUpdateGlobal && (_GlobalLevel > AWarningLevel))
        _GlobalLevel = AWarningLevel;
    }

    /// <summary>
    /// Preparation has to run before grading so that the "already marked" checks in
    /// TolerateArrayResult only see marks from this run.
    /// </summary>
    private void TolerateObject(IXMLDOMNode AResultsNode)
    {
      //  first prepare feature nodes (clean up from possible previous activities to preserve multiple executions)
      IList<IXMLDOMNode> nlistFeatures = AResultsNode.GetNodes("feature");
      for (int i = 0; i < nlistFeatures.Count; ++i)
        PrepareToleration(nlistFeatures[i]);
      //  go through single results
      IList<IXMLDOMNode> nlistsingle = AResultsNode.GetNodes("feature[@tid and @value]");
      for (int i = 0; i < nlistsingle.Count; ++i)
        TolerateSingleResult(nlistsingle[i]);
      IList<IXMLDOMNode> nlistarray = AResultsNode.GetNodes("feature[@tid and values]");
      for (int i = 0; i < nlistarray.Count; ++i)
        TolerateArrayResult(nlistarray[i]);
    }

    private void PrepareToleration(IXMLDOMNode AFeatureNode)
    {
      // For these feature types, existing ooT/warning marks are kept and replayed through
      // SetResultFailed so they count toward the global level. All other types have their marks
      // removed so that grading can be repeated.
      switch (AFeatureNode.GetAttributeValue("type", ""))
      {
        case "waviness":
        case "kchart_overrun":
        case "kchart_overrun_dyn":
        case "k":
          if (AFeatureNode.GetAttributeValue("ooT", false))
          {
            SetResultFailed(AFeatureNode, 0);
          }
          else
          {
            int warning = AFeatureNode.GetAttributeValue("warning", -1);
            if (warning > 0)
              SetResultFailed(AFeatureNode, warning);
          }
          break;
        default:
          AFeatureNode.DeleteAttribute("ooT");
          AFeatureNode.DeleteAttribute("warning");
          break;
      }
    }

    private ChannelResult TolerateWorkpiece(IStructureNX AStructure)
    {
      if ((AStructure == null) || (AStructure.DataStore == null))
        return ChannelResult.CommandFailed_InvalidInformationDoc;
      // Reset on every run because the same channel instance can grade several times.
      _GlobalLevel = int.MaxValue;
      _WithError = false;
      IList<IXMLDOMNode> nlistObjects = AStructure.DataStore.GetNodes("//results/*");
      for (int i = 0; i < nlistObjects.Count; ++i)
        TolerateObject(nlistObjects[i]);
      //  write/update global_result/@ooT
      IXMLDOMNode globalNode = AStructure.DataStore.GetNode("//results/" + AStructure.ModuleName).GetNodeExt("global_result", true);
      // Writes the lowest failed level to global_result as ooT or as a warning number. If nothing
      // failed, ooT is set to false.
      if (_GlobalLevel < int.MaxValue)
        SetResultFailed(globalNode, _GlobalLevel);
      else
        globalNode.SetAttributeValue("ooT", false);
      if (_WithError)
        globalNode.SetAttributeValue("ooT_error", "incomplete");
      return ChannelResult.NoError;
    }

    /// <summary>
    /// With AConversed false, a value inside the interval passes. With AConversed true, the XOR
    /// flips this, so a value inside the interval fails and one outside it passes.
    /// </summary>
    private bool CheckTolerance(TInterval ATolerance, bool AConversed, double AValue)
    {
      return (ATolerance.IsIncluding(AValue) ^ AConversed);
    }

    public CoChannelToleranceNX() : base(CoChannelToleranceNX.DefaultChannelName)
    {
      _GlobalLevel = int.MaxValue;
      _WithError = false;
    }

    protected override void DoPrepareCommand(ref string ACommandType, ref string ACommandName, ref string ACommandParameter)
    {
      // Lower-casing here lets DoExecuteCommand match "grade", "get" and "title" regardless of the
      // caller's casing.
      ACommandType = ACommandType.ToLowerInvariant();
      ACommandParameter = ACommandParameter.ToLowerInvariant();
    }

    protected override ChannelResult DoExecuteCommand(string ACommandType, string ACommandParameter, IStructureNX AStructure, IXMLDOMDocument3 AInfo, ICallbackNX ACallback)
    {
      switch (ACommandType)
      {
        case "grade":
          return TolerateWorkpiece(AStructure);
        case "get" when ACommandParameter == "title":
          AInfo.SetValue($"channelinfo/channel[@name='{Name}']/command[@name='get title']/title", Services.GetService<TLanguageContext>("UI-Language").GetString(260101, "InvoluteNX tolerance"));
          return ChannelResult.NoError;
        default:
          return ChannelResult.UnknownCommand;
      }
    }

  }
}
