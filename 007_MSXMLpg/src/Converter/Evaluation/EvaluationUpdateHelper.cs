/*
 * Extension methods that translate task and range settings from an old XML evaluation description,
 * read through MSXML DOM nodes, into values for a new one. Some build XPath selectors or map
 * names: ref paths with link and pitch pair conditions, part-object types, sign options and
 * tolerance types. Others read option and range nodes and return parameter lists keyed by name,
 * for material ranges and relief settings. Others write shape elements under a target node.
 * GetRange is the shared range reader behind ModifyMaterialRanges and ConvertRangesToMaterial, and
 * UpdateEntriesToShapes feeds its sorted tolerance points into MakeShapeFromList; no state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
  /// <summary>
  /// Helper functions needed for adaption of evaluation part.
  /// </summary>
  [SuppressMessage("Microsoft.MaintainabilityRules",
    "SA1400:AccessModifierMustBeDeclared", Justification = "Callable only in same namespace.")]
  [SuppressMessage("Microsoft.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleClass",
    Justification = "Some helper classes are saved in same file.")]
  internal static class EvaluationUpdateHelper
  {
    #region internal metods

    /// <summary>
    /// Returns one XPath per ref path of the old task, each narrowed by link and pitch pair
    /// conditions added through AddCondition, so the caller can select the matching result nodes.
    /// </summary>
    internal static List<string> GetRefPaths(this IXMLDOMNode AOldTask)
    {
      List<string> ret = AOldTask.GetStringValues("ref[@path]/@path");
      // Without any ref path, "*" is used so that one unrestricted path still carries the
      // conditions below.
      if (ret.Count == 0)
      {
        ret.Add("*");
      }

      // Link and pitch_pair_id come from the first ref carrying them, or are empty when there is
      // none.
      string link = AOldTask.GetValue("ref[@link]/@link", string.Empty);
      string pitchPairId = AOldTask.GetValue("ref[@pitch_pair_id]/@pitch_pair_id", string.Empty);
      // For task types ending in "aoi", the task's own link attribute wins, and the ref link is
      // kept only when that attribute is absent.
      if (AOldTask.GetAttributeValue("type").EndsWith("aoi"))
      {
        link = AOldTask.GetAttributeValue("link", link);
      }

      bool isCoincide = false;
      // With a pitch pair id, the link is looked up among the sibling tasks of the old task. A
      // task counts as enabled when enabled='yes' or when it has no enabled attribute.
      if (!string.IsNullOrWhiteSpace(pitchPairId))
      {
        IXMLDOMNode oldPart = AOldTask.GetParentNode();
        IXMLDOMNode pitchPairOption =
          oldPart.GetNode("task[@type='define pitch pairs' and (@enabled='yes' or not(@enabled))]/pair[@id='" +
          pitchPairId + "']");
        link = pitchPairOption.GetAttributeValue("link");

        // Without a matching pair definition, the link comes from an enabled collect pitch task
        // using that pair id, or else from a collect axialpitch task, taking the ref link first
        // and then the option link.
        if (pitchPairOption == null)
        {
          IXMLDOMNode pairNode =
            oldPart.GetNode("task[@type='collect pitch' and (@enabled='yes' or not(@enabled)) and (*/@pitch_pair_id='" +
            pitchPairId + "')]");

          if (pairNode == null)
          {
            pairNode =
              oldPart.GetNode(
                "task[@type='collect axialpitch' and (@enabled='yes' or not(@enabled)) and (*/@pitch_pair_id='" +
                pitchPairId + "')]");
          }

          link = pairNode.GetValue("ref[@link]/@link", pairNode.GetValue("option[@link]/@link", string.Empty));
        }

        // A pitch pair that resolves to no link means the result nodes must be the ones without a
        // link attribute.
        isCoincide = string.IsNullOrWhiteSpace(link);
      }

      List<string> retPaths = new List<string>();
      foreach (string path in ret)
      {
        string retPath = path;
        // Example: path "p", pitch pair "3" and link "L" give "p" with @link='L' and
        // (@pitch_pair_id='3' or not(@pitch_pair_id)). With pair "3" and no link, the conditions
        // are not(@link) and the pitch pair condition. A path that already names @link gets no
        // link condition in that case.
        if (isCoincide && !path.Contains("@link"))
        {
          retPath = retPath.AddCondition("not(@link)");
        }
        else if (!string.IsNullOrWhiteSpace(link))
        {
          retPath = retPath.AddCondition("@link='" + link + "'");
        }

        if (!string.IsNullOrWhiteSpace(pitchPairId))
        {
          // Nodes without any pitch_pair_id stay selectable, so results stored without a pair
          // still match.
          retPath = retPath.AddCondition("(@pitch_pair_id='" + pitchPairId + "' or not(@pitch_pair_id))");
        }

        retPaths.Add(retPath);
      }

      return retPaths;
    }

    /// <summary>
    /// True when GetActiveNode finds an option with exactly this name. The name is placed in the
    /// XPath as given.
    /// </summary>
    internal static bool HasOption(this IXMLDOMNode AOldTask, string AOptionName)
    {
      return AOldTask.GetActiveNode("option[@name='" + AOptionName + "']") != null;
    }

    /// <summary>
    /// Resolution order: the option link, then the ref link, then the link of the pair named by the
    /// pid attribute or the ref pitch_pair_id in a sibling "define pitch pairs" task, and finally
    /// ADefault. Unlike GetRefPaths, this lookup does not filter on enabled.
    /// </summary>
    internal static string GetLinkFromTask(this IXMLDOMNode AOldTask, string ADefault)
    {
      string link = AOldTask.GetValue("option/@link", AOldTask.GetValue("ref/@link"));
      if (string.IsNullOrWhiteSpace(link))
      {
        string pitchPairId = AOldTask.GetAttributeValue("pid", AOldTask.GetValue("ref/@pitch_pair_id"));
        if (!string.IsNullOrWhiteSpace(pitchPairId))
        {
          link = AOldTask.GetValue("../task[@type='define pitch pairs']/pair[@id='" + pitchPairId + "']/@link");
        }
      }

      if (string.IsNullOrWhiteSpace(link))
      {
        link = ADefault;
      }

      return link;
    }

    /// <summary>
    /// Maps a new part-object type name to the old one. Names not listed are returned unchanged.
    /// </summary>
    internal static string ConvertToOldPOType(this string ANewPOType)
    {
      switch (ANewPOType)
      {
        // pp -> gear: also for xx_welem plans
        case "pitch_pair":
        case "axial_pitch_pair":
        case "worm":  // rotor part in CL pinion
        case "rotor":  // hob tooth
          return "gear";

        case "axial_pitch":
          return "pitch";

        case "transverse_segment":
          return "transverse_section";

        case "helix":
          // Returns an alternation of two names instead of a single name, for callers that match
          // either.
          return "(helix_circle|helix)";
      }

      return ANewPOType;
    }

    /// <summary>
    /// The options are checked in a fixed order and later ones overwrite earlier ones, so axial
    /// beats normal and normal beats transverse when several are set. ADefault applies only when
    /// none is present.
    /// </summary>
    internal static string ConvertDeviationDirection(
      this IXMLDOMNode AOldTask, TDeviationDirection ADefault = TDeviationDirection.Transverse)
    {
      TDeviationDirection dir = ADefault;
      if (AOldTask.HasOption("transverse direction"))
      {
        dir = TDeviationDirection.Transverse;
      }

      if (AOldTask.HasOption("normal direction"))
      {
        dir = TDeviationDirection.Normal;
      }

      if (AOldTask.HasOption("axial direction"))
      {
        dir = TDeviationDirection.Axial;
      }

      return dir.ConvertToString();
    }

    /// <summary>
    /// Collects the range names (every ref range, or just ARangeName when given) and picks a mode
    /// from the task. Each range then widens two intervals through ModifyMaterialRanges. The result
    /// holds "material" and "non_material" only for intervals whose IsNaN is false.
    /// </summary>
    internal static SortedList<string, object> ConvertRangesToMaterial(
      this IXMLDOMNode ANewTask, IXMLDOMNode AOldTask, string ARangeName = "")
    {
      SortedList<string, object> materialRange = new SortedList<string, object>();
      List<string> ranges = new List<string>();
      if (string.IsNullOrWhiteSpace(ARangeName))
      {
        ranges.AddRange(AOldTask.GetStringValues("ref[@range]/@range"));
      }
      else
      {
        ranges.Add(ARangeName);
      }

      // "ffalpha" is the mode for every task type not tested below. The "total range" option
      // overrides any type-based mode because it is checked last.
      string mode = "ffalpha";
      if (AOldTask.GetAttributeValue("type") == "calculate Falpha" ||
          AOldTask.GetAttributeValue("type") == "calculate signedFalpha")
      {
        mode = "Falpha";
      }

      if (AOldTask.GetAttributeValue("type") == "calculate Fbeta")
      {
        mode = "Fbeta";
      }

      if (AOldTask.HasOption("total range"))
      {
        mode = "total range";
      }

      NamedInterval nonMaterial = new NamedInterval();
      NamedInterval material = new NamedInterval();

      foreach (string range in ranges)
      {
        ModifyMaterialRanges(ANewTask, AOldTask, range, mode, ref nonMaterial, ref material);
      }

      if (!material.IsNaN)
      {
        materialRange.Add("material", material);
      }

      if (!nonMaterial.IsNaN)
      {
        materialRange.Add("non_material", nonMaterial);
      }

      return materialRange;
    }

    /// <summary>
    /// Builds the relief settings for one relief direction of the old task. The range type is the
    /// name of the parent of AObjectTasksNode, and only "profile" and "lead" are accepted. The
    /// result can hold a "main" and a "relief" sub-list plus amount_start and amount_end. When the
    /// main or relief range is missing, the result holds only an "ERROR" entry.
    /// </summary>
    internal static SortedList<string, object> GetReliefParameters(
      this IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, string AReliefDirection)
    {
      string rangeType = AObjectTasksNode.GetParentNode().GetNodeName();
      SortedList<string, object> reliefParams = new SortedList<string, object>();
      string reliefEndName;
      // Maps the direction to the attribute that holds the far end of the relief range: tip to da,
      // root to df, top to zo, bottom to zu. Any other value throws.
      switch (AReliefDirection)
      {
        case "tip":
          reliefEndName = "da";
          break;
        case "root":
          reliefEndName = "df";
          break;
        case "top":
          reliefEndName = "zo";
          break;
        case "bottom":
          reliefEndName = "zu";
          break;
        default:
          throw new IndexOutOfRangeException("Relief direction " + AReliefDirection + " does not exist!");
      }

      NamedInterval measurementRange;
      NamedInterval referenceRange;
      NamedInterval evalRange;
      // A NaN amount bound is treated as unset and is not written to the result.
      NamedInterval range = new NamedInterval("amount_start", double.NaN, "amount_end", double.NaN);

      switch (rangeType)
      {
        case "profile":
          referenceRange = new NamedInterval("da", double.NaN, "df", double.NaN);
          measurementRange = new NamedInterval("da", double.NaN, "df", double.NaN);
          evalRange = new NamedInterval("dna", double.NaN, "dnf", double.NaN);
          break;
        case "lead":
          referenceRange = new NamedInterval("zu", double.NaN, "zo", double.NaN);
          measurementRange = new NamedInterval("zu", double.NaN, "zo", double.NaN);
          evalRange = new NamedInterval("znu", double.NaN, "zno", double.NaN);
          break;
        default:
          throw new IndexOutOfRangeException("Relief not defined for " + rangeType + "!");
      }

      bool slopeBased = AOldTask.GetActiveNode("option[@calculate='slope based']") != null;
      bool slopeBasedRelief = AOldTask.GetActiveNode("option[@calculate='slope based relief']") != null;
      IXMLDOMNode mainRangeNode = AObjectTasksNode.GetRangeNodeByName(AOldTask, "main");
      IXMLDOMNode reliefRangeNode = AObjectTasksNode.GetRangeNodeByName(AOldTask, AReliefDirection);

      if (mainRangeNode == null || reliefRangeNode == null)
      {
        reliefParams.AddValue("ERROR", "invalid ranges");
        return reliefParams;
      }

      // The reference range takes the evaluation bounds of the main range (dna/dnf or znu/zno) but
      // keeps the names da/df or zu/zo. A reference_range node then overrides each bound it
      // carries.
      referenceRange.Start = mainRangeNode.GetValue(evalRange.StartName, double.NaN);
      referenceRange.End = mainRangeNode.GetValue(evalRange.EndName, double.NaN);

      IXMLDOMNode refNode = AOldTask.GetNode("reference_range");
      if (refNode != null)
      {
        referenceRange.Start = refNode.GetAttributeValue(referenceRange.StartName, referenceRange.Start);
        referenceRange.End = refNode.GetAttributeValue(referenceRange.EndName, referenceRange.End);
      }

      // The measurement range is the evaluation span of the relief range itself. It is only used
      // when the slope based relief option is set.
      measurementRange.Start = reliefRangeNode.GetValue(evalRange.StartName, double.NaN);
      measurementRange.End = reliefRangeNode.GetValue(evalRange.EndName, double.NaN);

      range.Start = AOldTask.GetValue("option/@reference", double.NaN);
      // The calculation mode is the calculate value of the first active option other than the two
      // slope based ones, and defaults to "regression".
      string priorMode = AOldTask.GetActiveNode(
        "option[@calculate and not(@calculate='slope based') and not(@calculate='slope based relief')]")
        .GetAttributeValue("calculate", "regression");

      switch (priorMode)
      {
        // "absolute" writes no mode and drops the amount reference.
        case "absolute":
          priorMode = string.Empty;
          range.Start = double.NaN;
          break;

        // "relative" sets both amount bounds to the relief range's end value, for example its da
        // for a tip relief.
        case "relative":
          priorMode = string.Empty;
          range.End = reliefRangeNode.GetValue(reliefEndName, double.NaN);
          range.Start = range.End;
          break;

        // For a profile this mode goes into the relief section as "last_measuring_point". For a
        // lead it becomes a plain regression in the main section.
        case "with measuring points":
          if (rangeType == "profile")
          {
            priorMode = "last_measuring_point";
          }
          else
          {
            priorMode = "regression";
          }

          break;

        // For a profile, slope_ajar is written to the main section, and amount_end takes the
        // relief end value. Lead ranges fall back to regression.
        case "slope ajar":
          if (rangeType == "profile")
          {
            priorMode = "slope_ajar";
            range.End = reliefRangeNode.GetValue(reliefEndName, double.NaN);
          }
          else
          {
            priorMode = "regression";
          }

          break;

        // Any other calculate value is passed through unchanged as the main mode.
        default:
          break;
      }

      SortedList<string, object> mainReliefParams = new SortedList<string, object>();
      // last_measuring_point belongs only to the relief section, so it is kept out of the main
      // one.
      if (!string.IsNullOrWhiteSpace(priorMode) && priorMode != "last_measuring_point")
      {
        mainReliefParams.AddValue("mode", priorMode);
      }

      if (slopeBased)
      {
        mainReliefParams.AddValue("reference", referenceRange);
      }

      // Sub-lists are added only when something was put in them, so an empty section never
      // appears.
      if (!mainReliefParams.IsNullOrEmpty())
      {
        reliefParams.AddValue("main", mainReliefParams);
      }

      SortedList<string, object> reliefSectionParams = new SortedList<string, object>();
      if (priorMode == "last_measuring_point")
      {
        reliefSectionParams.AddValue("mode", priorMode);
      }

      // slope_ajar makes the relief section use the main regression.
      if (priorMode == "slope_ajar")
      {
        reliefSectionParams.AddValue("regression", "main");
      }

      if (slopeBasedRelief)
      {
        reliefSectionParams.AddValue("reference", measurementRange);
      }

      if (!reliefSectionParams.IsNullOrEmpty())
      {
        reliefParams.AddValue("relief", reliefSectionParams);
      }

      if (!double.IsNaN(range.Start))
      {
        reliefParams.AddValue(range.StartName, range.Start);
      }

      if (!double.IsNaN(range.End))
      {
        reliefParams.AddValue(range.EndName, range.End);
      }

      return reliefParams;
    }

    /// <summary>
    /// Copies each line and parabola of ASourceNode into ATargetNode and turns each point's percent
    /// reference into an absolute position. The start and end come from the source's parent:
    /// diameters for a profile, heights for a lead. Example: start 40, end 60 and reference 25 give
    /// 40 + 20 * 25 / 100 = 45. For any other ASpecific, the bounds stay NaN and the attribute is
    /// named "reference". A null argument returns the target unchanged.
    /// </summary>
    internal static IXMLDOMNode UpdateShape(
      this IXMLDOMNode ATargetNode, IXMLDOMNode ASourceNode, string ASpecific)
    {
      if (ATargetNode == null || ASourceNode == null)
      {
        return ATargetNode;
      }

      string deltaIdentifier;
      double referenceStart = double.NaN;
      double referenceEnd = double.NaN;

      switch (ASpecific)
      {
        case "profile":
          deltaIdentifier = "d";
          referenceStart = ASourceNode.GetParentNode().GetValue("start_diameter", double.NaN);
          referenceEnd = ASourceNode.GetParentNode().GetValue("end_diameter", double.NaN);
          break;
        case "lead":
          deltaIdentifier = "z";
          referenceStart = ASourceNode.GetParentNode().GetValue("start_height", double.NaN);
          referenceEnd = ASourceNode.GetParentNode().GetValue("end_height", double.NaN);
          break;
        default:
          deltaIdentifier = "reference";
          break;
      }

      foreach (IXMLDOMNode node in ASourceNode.GetNodes("line|parabola"))
      {
        IXMLDOMElement child = ATargetNode.AddElement(node.GetNodeName());
        child.TransferValue(node, "@crowning_shift");
        foreach (IXMLDOMNode point in node.GetNodes("point[@reference]"))
        {
          double diameter = point.GetAttributeValue("reference", double.NaN);
          diameter = referenceStart + ((referenceEnd - referenceStart) * diameter) / 100;
          child.AddElement("point")
            .SetAttributeValue(deltaIdentifier, diameter, false)
            .TransferValue(point, "@value");
        }
      }

      return ATargetNode;
    }

    /// <summary>
    /// Turns the tolerance entries of ASourceNode into upper and lower tolerance shapes under
    /// ATargetNode. The bounds are read from ASourceNode itself, not from its parent as UpdateShape
    /// does. Returns false, writing nothing, when an argument is null, the bounds are equal, two
    /// entries share a position, or no tolerance value is found.
    /// </summary>
    internal static bool UpdateEntriesToShapes(
      this IXMLDOMNode ATargetNode, IXMLDOMNode ASourceNode, string ASpecific)
    {
      if (ATargetNode == null || ASourceNode == null)
      {
        return false;
      }

      string deltaIdentifier;
      double referenceStart = double.NaN;
      double referenceEnd = double.NaN;

      switch (ASpecific)
      {
        case "profile":
          deltaIdentifier = "d";
          referenceStart = ASourceNode.GetValue("start_diameter", double.NaN);
          referenceEnd = ASourceNode.GetValue("end_diameter", double.NaN);
          break;
        case "lead":
          deltaIdentifier = "z";
          referenceStart = ASourceNode.GetValue("start_height", double.NaN);
          referenceEnd = ASourceNode.GetValue("end_height", double.NaN);
          break;
        default:
          deltaIdentifier = "reference";
          break;
      }

      // it is not possible to create deviation without any delta diameter or height
      if (CommonMath.IsEqual(referenceStart, referenceEnd))
      {
        return false;
      }

      SortedList<double, double> lowerTolerance = new SortedList<double, double>();
      SortedList<double, double> upperTolerance = new SortedList<double, double>();
      foreach (IXMLDOMNode node in ASourceNode.GetNodes("entry"))
      {
        double refRes = node.GetValue("reference", double.NaN);
        // Same percent-to-absolute conversion as in UpdateShape. Example: start 10, end 30 and
        // reference 50 give 20.
        refRes = referenceStart + ((referenceEnd - referenceStart) * refRes) / 100;

        // Entries whose position cannot be computed, such as a missing reference, are skipped
        // without failing the call.
        if (double.IsNaN(refRes))
        {
          continue;
        }

        // A repeated position cannot be stored in the sorted lists, so the whole conversion fails.
        // Nothing has been written to the target yet at this point.
        if (lowerTolerance.ContainsKey(refRes) || upperTolerance.ContainsKey(refRes))
        {
          return false;
        }

        double lowTolRes = node.GetValue("lower_tolerance", double.NaN);
        double upTolRes = node.GetValue("upper_tolerance", double.NaN);

        if (!double.IsNaN(lowTolRes))
        {
          lowerTolerance.Add(refRes, lowTolRes);
        }

        if (!double.IsNaN(upTolRes))
        {
          upperTolerance.Add(refRes, upTolRes);
        }
      }

      // continue only if something ist found to write a shape from
      if (lowerTolerance.Count <= 0 && upperTolerance.Count <= 0)
      {
        return false;
      }

      // write upper shape
      ATargetNode.MakeShapeFromList("upper_tolerance", upperTolerance, deltaIdentifier);

      // write lower shape
      ATargetNode.MakeShapeFromList("lower_tolerance", lowerTolerance, deltaIdentifier);
      // Both shapes are written before returning true, even when one list is empty. A list with
      // fewer than two points yields a shape element without lines.
      return true;
    }

    internal static IXMLDOMNode MakeShapeFromList(
      this IXMLDOMNode ATargetNode, string ANodetype, SortedList<double, double> ASourceList, string AReference)
    {
      IXMLDOMElement retNode = ATargetNode.AddElement("shape");
      retNode.SetAttributeValue("type", ANodetype);

      for (int i = 0; i < ASourceList.Count - 1; i++)
      {
        IXMLDOMElement newNode = retNode.AddElement("line");
        for (int j = i; j < i + 2; j++)
        {
          newNode.AddElement("point")
                    .SetAttributeValue(AReference, ASourceList.ElementAt(j).Key, false)
                    .SetAttributeValue("value", ASourceList.ElementAt(j).Value, false);
        }
      }

      return retNode;
    }

    /// <summary>
    /// True only when the named range exists, is marked specific="relief", and is enabled. A
    /// missing enabled attribute counts as enabled.
    /// </summary>
    internal static bool CheckForRelief(
      this IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, string AReliefDirection)
    {
      IXMLDOMNode rangeNode = AObjectTasksNode.GetRangeNodeByName(AOldTask, AReliefDirection);
      if (rangeNode == null || rangeNode.GetAttributeValue("specific") != "relief")
      {
        return false;
      }

      return rangeNode.GetAttributeValue("enabled", true);
    }

    /// <summary>
    /// True when the main range exists, its regression is not "linear", and it is enabled. A
    /// missing enabled attribute counts as enabled.
    /// </summary>
    internal static bool CheckForCrowning(this IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask)
    {
      IXMLDOMNode rangeNode = AObjectTasksNode.GetRangeNodeByName(AOldTask, "main");
      if (rangeNode == null || rangeNode.GetAttributeValue("regression") == "linear")
      {
        return false;
      }

      return rangeNode.GetAttributeValue("enabled", true);
    }

    /// <summary>
    /// Finds the named active range in the old ranges node that matches the new task's object. The
    /// object node two levels above the new task gives the range type, direction and link, and its
    /// first match under the old task's grandparent is used. A missing range yields new
    /// NamedInterval().
    /// </summary>
    internal static NamedInterval GetRange(
      this IXMLDOMNode ANewTask, IXMLDOMNode AOldTask, string ARangeName, bool AExtension = false)
    {
      IXMLDOMNode objectTypes = ANewTask.GetNode("../..");
      string rangeType = objectTypes.GetNodeName();
      string rangeDir = objectTypes.GetAttributeValue("direction");
      string rangeLink = objectTypes.GetAttributeValue("link");
      IXMLDOMNode oldObjectNode = AOldTask.GetNode("../..");
      IXMLDOMNode rangeNode = oldObjectNode == null
        ? null
        : EvaluationNodeHandler.GetMatchingObjectNodes(
          oldObjectNode, "ranges", rangeDir, rangeLink, rangeType)?.FirstOrDefault();
      IXMLDOMNode range = rangeNode?.GetActiveNode("range" +
                                                   "[@name='" + ARangeName + "']");
      if (range == null)
      {
        return new NamedInterval();
      }

      // Whatever their names say, the first pair holds the extension attribute names and the
      // second pair holds the evaluation attribute names. For range types other than profile and
      // lead, both pairs stay "start" and "end".
      string profileStartName = "start";
      string profileEndName = "end";
      string leadStartName = "start";
      string leadEndName = "end";

      double start = double.NaN;
      double end = double.NaN;
      switch (rangeType)
      {
        case "profile":
          profileStartName = "df";
          profileEndName = "da";
          leadStartName = "dnf";
          leadEndName = "dna";
          break;
        case "lead":
          profileStartName = "zu";
          profileEndName = "zo";
          leadStartName = "znu";
          leadEndName = "zno";
          break;
      }

      // preferred values maybe assigned as "extensions"
      // eg. all range tasks except crowning do give extension attributes
      if (AExtension)
      {
        start = range.GetValue(profileStartName, double.NaN);
        end = range.GetValue(profileEndName, double.NaN);
      }

      // Extension bounds are used only when both are present; otherwise the evaluation bounds are
      // returned. Either way the interval carries the extension names. Example: a profile range
      // with df=30, da=50, dnf=32 and dna=48 gives (df 30, da 50) with AExtension set and (df 32,
      // da 48) without.
      if (AExtension && !double.IsNaN(start) && !double.IsNaN(end))
      {
        return new NamedInterval(profileStartName, start, profileEndName, end);
      }

      start = range.GetValue(leadStartName, double.NaN);
      end = range.GetValue(leadEndName, double.NaN);
      return new NamedInterval(profileStartName, start, profileEndName, end);
    }

    // xsd files of X5 3.1 and higher cannot deal with prefixed values
    internal static string UpdateSignOption(this string ASignOption)
    {
      // Strings that do not start with "sign" give an empty result. Otherwise the first five
      // characters, "sign" plus one following character, are dropped. The known norm names are
      // then expanded, and both spellings of material oriented become one; other values pass
      // through unchanged.
      string extract = string.Empty;
      if (ASignOption.StartsWith("sign"))
      {
        extract = ASignOption.Substring(5); // extract value after sign char
      }

      switch (extract)
      {
        case "DIN3960":
          extract = "DIN 3960:1987-03";
          break;
        case "DIN-GON":
          extract = "DIN 3960:1987-03/GON";
          break;
        case "VDI2612":
          extract = "VDI 2612:2000-05";
          break;
        case "material_oriented":
        case "materialoriented":
          extract = "material_oriented";
          break;
      }

      return extract;
    }

    /// <summary>
    /// Returns the name of the first feature of the given type, or the type itself when the feature
    /// has no name attribute.
    /// </summary>
    internal static string GetPitchFeatureName(this IXMLDOMNode AOldTask, string AFeatureType)
    {
      IList<IXMLDOMNode> featureNodes = AOldTask.GetNodes("feature[@type='" + AFeatureType + "']");
      return featureNodes?.FirstOrDefault().GetAttributeValue("name", AFeatureType);
    }

    // some abbreviations had been changed since old Invo-Files
    // this method is to prevent errors in involute
    internal static string GetFeatureToleranceType(this string AFeatureName)
    {
      // Matching is case sensitive, so pairs such as "fp" and "Fp" are listed separately. The
      // listed names are "plain", the fH names are "symmetric", and every other name falls back to
      // "normal".
      switch (AFeatureName)
      {
        case "Falpha":
        case "ffbeta":
        case "fCbeta":
        case "Falpha_average_right":
        case "ffalpha_average_left":
        case "ffbeta_average_right":
        case "Falpha_average_left":
        case "Fbeta_average_right":
        case "ffbeta_average_left":
        case "Falpha_mean_right":
        case "ffalpha_mean_left":
        case "ffbeta_mean_right":
        case "Falpha_mean_left":
        case "variation_fHbeta":
        case "Fbeta_mean_right":
        case "ffbeta_mean_left":
        case "Fbeta_average_left":
        case "ffalpha_mean_right":
        case "Fbeta":
        case "FHF3A":
        case "fptzA":
        case "FptzA":
        case "Steps":
        case "Fbeta_mean_left":
        case "Fe":
        case "Fp":
        case "fp":
        case "Fr":
        case "fu":
        case "Rs":
        case "Va":
        case "RD":
        case "Fi":
        case "fi":
        case "fk":
        case "fl":
        case "Rw":
        case "ffalpha":
        case "fCalpha":
        case "H1alpha":
        case "ffalphaCa":
        case "ffalphaCf":
        case "ffalpha_average_right":
        case "ffbetaCo":
        case "ffbetaCu":
        case "Undercut":
        case "FfN":
        case "FtN":
        case "fuN":
        case "FfS":
        case "FHF":
        case "fps":
        case "F_s":
        case "fpx":
        case "Frx":
        case "Fpk":
        case "frk":
        case "frp":
        case "fum":
        case "RsB":
        case "RsC":
        case "RsD":
        case "FrD":
        case "fcD":
        case "fxD":
        case "FfSA":
        case "FHF3":
        case "FHFA":
        case "fptz":
        case "Fptz":
        case "Fpx3":
        case "RMrK":
        case "RMdK":
        case "RMdR":
        case "RM3R":
          return "plain";

        case "fHbeta":
        case "fHalpha_average_left":
        case "fHbeta_average_right":
        case "fHbeta_average_left":
        case "fHalpha_mean_left":
        case "fHbeta_mean_right":
        case "fHbeta_mean_left":
        case "fHalpha_mean_right":
        case "fHalpha":
        case "fHalpha_average_right":
          return "symmetric";

        default:
          return "normal";
      }
    }

    #endregion internal metods

    /// <summary>
    /// Widens ANonmaterialInterval and AMaterialInterval with one range, using its extended bounds
    /// (AExtension true) and its evaluation bounds. isInside holds when the evaluation span lies
    /// within the extended one. Any NaN bound makes the comparison false, so such a range counts as
    /// not inside.
    /// </summary>
    private static void ModifyMaterialRanges(
      this IXMLDOMNode ANewTask, IXMLDOMNode AOldTask, string ARange, string AMode,
      ref NamedInterval ANonmaterialInterval, ref NamedInterval AMaterialInterval)
    {
      NamedInterval extendedRange = ANewTask.GetRange(AOldTask, ARange, true);
      NamedInterval evaluationRange = ANewTask.GetRange(AOldTask, ARange, false);
      // Example: extended (30, 50) and evaluation (32, 48) are inside. Evaluation (28, 48) is not,
      // and leaves a material part of (30, 48).
      bool isInside = evaluationRange.Start >= extendedRange.Start && evaluationRange.End <= extendedRange.End;

      switch (AMode)
      {
        // For Fbeta and total range, the full extended span always counts as non-material.
        case "Fbeta":
        case "total range":
          ANonmaterialInterval.Expand(extendedRange, true);
          break;

        case "Falpha":
          switch (ARange)
          {
            // For Falpha's main range, the non-material interval takes the evaluation span and
            // also the extended bound named da, whichever end that is.
            case "main":
              ANonmaterialInterval.Expand(evaluationRange, true);
              if (extendedRange.StartName == "da")
              {
                ANonmaterialInterval.Expand(extendedRange.Start);
              }
              else if (extendedRange.EndName == "da")
              {
                ANonmaterialInterval.Expand(extendedRange.End);
              }

              break;

            // A root range adds nothing to the non-material interval in Falpha mode.
            case "root":
              break;

            default:
              ANonmaterialInterval.Expand(extendedRange, true);
              break;
          }

          break;

        default:
          // In ffalpha mode, the extended span is non-material only when the evaluation span
          // sticks out of it.
          if (!isInside)
          {
            ANonmaterialInterval.Expand(extendedRange, true);
          }

          break;
      }

      // Fbeta never adds a material part. The other modes add the overlap of the two spans, the
      // larger start and the smaller end, when the evaluation span is not inside.
      if (isInside || AMode == "Fbeta")
      {
        return;
      }

      NamedInterval materialPart = new NamedInterval(
        evaluationRange.StartName, Math.Max(evaluationRange.Start, extendedRange.Start),
        evaluationRange.EndName, Math.Min(evaluationRange.End, extendedRange.End));
      AMaterialInterval.Expand(materialPart, true);
    }
  }
}
