/*
 * Builds a deduplicated list of gear quality standards from a tree of tolerance nodes and writes
 * it as a standard list in the nominal XML. CollectQualityStandards walks the tolerance tree and
 * reads each node's standard name and allowance, inheriting them from ancestors where needed. Each
 * entry is then enriched with matching nominal values from the old data node, such as fit,
 * processing or a reference diameter. Two entries count as the same standard only when their names
 * and all enriched values agree. Collecting must run before CreateQualityStandardsNode or
 * GetQualityId, because both only read the shared _Standards list, which starts empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;


namespace Zenlelio.DortaRa.InvoluteNX.Converter
{
  public class QualityUpdater
  {
    /// <summary>
    /// Distinct standards in the order they were found; the first gets id "common" and later ones
    /// get their list index.
    /// </summary>
    private readonly List<QualityStandard> _Standards;
    /// <summary>
    /// May be null, in which case standards carry only name and allowance.
    /// </summary>
    private readonly IXMLDOMNode _DataNode;

    /// <summary>
    /// Maps legacy standard keys to full names by exact, case-sensitive key; "JIS_A" maps to an
    /// empty name, so tolerances using it are skipped as having no standard.
    /// </summary>
    internal readonly Dictionary<String, String> _QualityTranslation = new Dictionary<String, String>
    {
      { "DIN_3965-86",           "DIN 3965:1986-08" },
      { "AGMA_2009.98",          "ANSI AGMA 2009-A98:1998-12" },
      { "AGMA_390.03a",          "AGMA 390.03a:1980-03" },
      { "JIS_B1704",             "JIS B 1704:1978-09" },
      { "JIS_A",                 "" },
      { "DIN_3962",              "DIN 3962:1978-08" },
      { "Agma_2000-A88",         "ANSI AGMA 2000-A88:1988-03" },
      { "JIS_B1702",             "JIS B 1702:1976-11" },
      { "ISO_1328",              "ISO 1328-1:1995-02" },
      { "DIN_3974",              "DIN 3974:1995-11" },
      { "RENAULT_01-33-001",     "RENAULT 01-33-001-G:1996-05" },
      { "ANSI_B92.1-1996",       "ANSI B92.1:1996-07" },
      { "DIN_5480",              "DIN 5480:2006-03" },
      { "DIN_ISO_286",           "DIN ISO 286:1990-11" },
      { "AGMA_2015",             "ANSI AGMA 2015-1-A01:2002-08" },
      { "DIN_3968",              "DIN 3968:1960-09" },
      { "CAT_1E4157_A",          "CAT 1E4157A:2010-08" },
      { "CAT_1E4157_B",          "CAT 1E4157B:2010-08" },
      { "CAT_1E4157_C",          "CAT 1E4157C:2010-08" },
      { "CAT_1E4157_D",          "CAT 1E4157D:2010-08" },
      { "CAT_1E4157_FLYWHEEL",   "CAT 1E4157FlyWheel:2010-08" },
      { "ISO_4468",              "ISO 4468:2009-06" },
      { "AGMA_1102_A03",         "ANSI AGMA 1102-A03:2003-12" },
    };

    /// <summary>
    /// Rebuilds and enriches the node's standard the same way collection did, so it finds the
    /// stored id only if collection already ran on an equivalent node; otherwise it returns false
    /// and AID stays empty.
    /// </summary>
    internal bool GetQualityId(IXMLDOMNode AToleranceNode, out String AID)
    {
      AID = String.Empty;
      QualityStandard sta;

      if (ReadQualityStandard(AToleranceNode, out sta)
          && GetExistingStandard(sta, out sta))
      {
        AID = sta.id;
        return true;
      }

      return false;
    }

    internal bool CollectQualityStandards(IXMLDOMNode AToleranceNode)
    {
      // A null node is the only case that returns false directly; a false from a child makes the
      // whole result false.
      if (AToleranceNode == null)
        return false;

      // A disabled node is skipped together with its whole subtree but still counts as success.
      if (!AToleranceNode.GetAttributeValue("enabled", true))
        return true;

      // S0057353: Bearbeitungsverfahren und Qualitätsklasse getrennt führen "CAT 1E4157 / 1E2028" und "DIN 3974 / CAT 1E2028:2008/04(ab Nov. 2011 obsolete)"
      QualityStandard sta;

      if (ReadQualityStandard(AToleranceNode, out sta))
        AddToStandards(sta);

      bool res = true;
      // Options aus der TooledEvaluation in der Toleranz enthalten keine Qualitätsangaben.
      if (AToleranceNode.hasChildNodes() && AToleranceNode.GetNode("upper_tolerance") == null)
      {
        foreach (IXMLDOMNode nod in AToleranceNode.GetNodes("*"))
        {
          res &= CollectQualityStandards(nod);
        }
      }

      return res;
    }

    internal IXMLDOMNode CreateQualityStandardsNode(IXMLDOMNode ANominalsNode)
    {
      // Every collected standard goes under one new quality_standards element.
      IXMLDOMElement nod = ANominalsNode.AddElement("quality_standards");

      foreach (QualityStandard sta in _Standards)
      {
        CreateQualityStandardNode(nod, sta);
      }

      return nod;
    }

    private IXMLDOMNode CreateQualityStandardNode(IXMLDOMNode AParentNode,
                                                  QualityStandard AStandard)
    {
      IXMLDOMElement nod = AParentNode.AddElement("standard");
      ((IXMLDOMNode)nod).SetAttributeValue("id", AStandard.id);
      ((IXMLDOMNode)nod).SetAttributeValue("name", AStandard.name);
      // Enriched values become extra attributes, for example allowance="h" or
      // processing="hobbing".
      foreach (KeyValuePair<String, String> add in AStandard.additionals)
      {
        ((IXMLDOMNode)nod).SetAttributeValue(add.Key, add.Value);
      }

      return nod;
    }


    private bool ReadQualityStandard(IXMLDOMNode AToleranceNode, out QualityStandard AStandard)
    {
      // The name may come from an ancestor, because GetToleranceAttribute walks upward.
      String nam = GetToleranceAttribute(AToleranceNode, "quality_standard", "", out _);
      nam = TranslateStandard(nam);
      String all = GetToleranceAttribute(AToleranceNode, "allowance", "", out _);

      // The deviationSeries attribute is used only when allowance is missing or blank.
      if (String.IsNullOrWhiteSpace(all))
        all = GetToleranceAttribute(AToleranceNode, "deviationSeries", "", out _);

      AStandard = new QualityStandard { id          = nam,
                                        name        = nam,
                                        additionals = new List<KeyValuePair<String, String>>() };

      if (!String.IsNullOrWhiteSpace(all))
        AStandard.additionals.Add(new KeyValuePair<String, String>("allowance", all));

      // The standard is still returned through the out parameter, but false tells callers to
      // ignore it.
      if (String.IsNullOrWhiteSpace(nam))
        return false;

      return true;
    }

    /// <summary>
    /// Looks for the attribute on the node, then on each parent, and stops before the document's
    /// root element, which is never checked unless it is the starting node. ABackSteps counts the
    /// levels climbed, so an attribute found on the grandparent gives 2. If nothing is found,
    /// ADefault is returned.
    /// </summary>
    internal String GetToleranceAttribute(IXMLDOMNode AToleranceNode,
                                                 String AAttributeName,
                                                 String ADefault,
                                         out Int32 ABackSteps)
    {
      String att = ADefault;
      IXMLDOMNode nod = AToleranceNode;
      IXMLDOMNode rot = AToleranceNode?.ownerDocument.GetNode("/*");

      ABackSteps = 0;

      // die ganzen Toleranzdaten liegen unter der Root in einem Fillet (kann aber auch anders aufgebaut sein)
      do
      {
        if (nod.HasAttribute(AAttributeName))
        {
          att = nod.GetAttributeValue(AAttributeName, ADefault);
          break;
        }
        ABackSteps++;
        nod = nod.GetParentNode();
      }
      while (nod != null && nod != rot);

      return att;
    }

    private QualityStandard AddToStandards(QualityStandard AStandard)
    {
      QualityStandard erg;

      // gleiche vorhandenen Norm in <data> suchen
      if (!GetExistingStandard(AStandard, out erg))
      {
        // Ids follow the list length: the first entry gets "common", the second "1", the third
        // "2".
        erg.id = _Standards.Count != 0 ? _Standards.Count.ToString()
                                       : "common";
        _Standards.Add(erg);
      }

      return erg;
    }

    private Boolean GetExistingStandard(QualityStandard AStandard, out QualityStandard AResult)
    {
      // Only standards with the same name are compared further.
      IEnumerable<QualityStandard> stas = _Standards.Where(std => std.name == AStandard.name);
      Boolean same = false;

      // CollectNominalData appends to the caller's additionals list itself, so a freshly read
      // standard should pass through here only once.
      AResult = CollectNominalData(AStandard);
      foreach (QualityStandard sta in stas)
      {
        // A match needs the same number of values and, for each stored key, an entry with that key
        // and an equal value; the stored entry, with its id, then replaces the result.
        if (sta.additionals.Count == AResult.additionals.Count)
        {
          same = true;
          foreach (KeyValuePair<String, String> attribute in sta.additionals)
          {
            KeyValuePair<String, String>? add = AResult.additionals.Where(kvp => kvp.Key == attribute.Key).FirstOrDefault();

            if (add != null && add?.Value == attribute.Value)
              continue;

            same = false;
            break;
          }

          if (same)
          {
            AResult = sta;
            break;
          }
        }
      }

      return same;
    }

    private QualityStandard CollectNominalData(QualityStandard AStandard)
    {
      if (_DataNode == null)
        return AStandard;

      QualityStandard erg = AStandard;

      // The standard name is placed inside a quoted XPath predicate, so this picks child elements
      // tagged with exactly that standard.
      IList<IXMLDOMNode> nodes = _DataNode.GetNodes("*[@quality_standard=\"" + AStandard.name + "\"]");

      // Some standards also need one untagged data element, such as a reference or tolerance
      // diameter or post-processing data.
      switch (AStandard.name)
      {
        case "DIN 5480:2006-03":
          nodes.Add(_DataNode.GetNode("dB_DIN5480"));
          break;
        case "ANSI AGMA 2009-A98:1998-12":
        case "ANSI AGMA 2009-B01:2001-10":
        case "CAT 1E4157FlyWheel:2010-08":
        case "ANSI AGMA 2015-1-A01:2002-08":
        case "CAT 1E4157A:2010-08":
        case "CAT 1E4157B:2010-08":
        case "CAT 1E4157C:2010-08":
        case "CAT 1E4157D:2010-08":
        case "JIS B 1704:2010-03":
        case "ISO 17485:2006-06":
          nodes.Add(_DataNode.GetNode("tolerance_diameter"));
          break;
        case "DIN 3974:1995-11":
          nodes.Add(_DataNode.GetNode("dm1"));
          break;
        case "CAT 1E2028:2008-04":
        case "CAT 1E2028:2015-12":
          nodes.Add(_DataNode.GetNode("PostProcess|post_processing"));
          break;
      }

      // An untagged fit or processing element is used only when no element tagged for this
      // standard supplied one.
      if (nodes.Where(n => n.GetNodeName() == "fit").IsNullOrEmpty())
        nodes.Add(_DataNode.GetNode("fit[not(@quality_standard)]"));

      if (nodes.Where(n => n.GetNodeName()?.ToLower() == "productionprocess" ||
                           n.GetNodeName()?.ToLower() == "processing").IsNullOrEmpty())
        nodes.Add(_DataNode.GetNode("(ProductionProcess|processing)[not(@quality_standard)]"));

      // Lookups that found nothing add null, which is filtered out here; every value is lowercased
      // before translation.
      foreach (IXMLDOMNode nod in nodes.Where(n => n != null))
      {
        String att = nod.GetNodeName();
        String val = nod.GetValue(".", "")
                        .ToLower();

        // Element names become attribute keys; for example ProductionProcess with text "1" gives
        // ("processing", "hobbing"), and dm1 gives "reference_diameter".
        switch (att.ToLower())
        {
          case "fit":
            val = TranslateFitValue(val);
            break;
          case "productionprocess":
          case "processing":
            att = "processing";
            val = TranslateProcessingValue(val);
            break;
          case "postprocessing":
          case "postprocess":
            att = "post_processing";
            break;
          case "dm1":
          case "db_din5480":
            att = "reference_diameter";
            break;
          default:
            att = att.ToLower();
            break;
        }
        erg.additionals.Add(new KeyValuePair<string, string>(att, val));
      }

      return erg;
    }

    private String TranslateFitValue(String AValue)
    {
      // Codes 0 to 2 become fit names; any other value passes through unchanged.
      switch (AValue)
      {
        case "0":
          return "fillet_root_side";
        case "1":
          return "flat_root_side";
        case "2":
          return "flat_root_diameter";
        default:
          return AValue;
      }
    }

    private String TranslateProcessingValue(String AValue)
    {
      // Codes 0 to 3 become process names; any other value passes through unchanged.
      switch (AValue)
      {
        case "0":
          return "broaching";
        case "1":
          return "hobbing";
        case "2":
          return "shaping";
        case "3":
          return "cold_rolling";
        default:
          return AValue;
      }
    }

    // Achtung: Bei Änderung auch den QualityTranslationXslAdapter.xslt anpassen
    private String TranslateStandard(String AStandardName)
    {
      // Names not in the table are kept as they are, so names that are already full pass through.
      if (_QualityTranslation.TryGetValue(AStandardName, out String erg))
      {
        return erg;
      }

      return AStandardName;
    }


    /// <summary>
    /// This is a value type, but copies share the same additionals list, so adding to one copy's
    /// list changes the other as well.
    /// </summary>
    private struct QualityStandard
    {
      internal String                           id;
      internal String                           name;
      internal List<KeyValuePair<String, String>> additionals;
    }

    public QualityUpdater(IXMLDOMNode AOldNominalDataNode)
    {
      _Standards = new List<QualityStandard>();
      // The old nominal data node supplies the extra values that distinguish standards which share
      // a name.
      _DataNode  = AOldNominalDataNode;
    }
  }
}
