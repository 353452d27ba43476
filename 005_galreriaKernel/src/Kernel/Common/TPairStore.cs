/*
 * Groups up to two point-result objects so that callers can query them as one unit: their shared
 * position, their common link and a common result attribute. Either object may be null, and each
 * query falls back to the other object, or to NaN or an empty string when nothing usable remains.
 * DeterminedAttributes starts empty and is filled by callers.
 */
using System.Collections.Generic;

using Zenlelio.DortaRa.InvoluteNX.Common;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  internal class TPairStore<PointObjectType, PointResultType>
    where PointObjectType : TCommonRootPointResultsObject<PointResultType>
    where PointResultType : IFitPoint
  {

    public PointObjectType Po1 { get; private set; }
    public PointObjectType Po2 { get; private set; }
    public Dictionary<string, string> DeterminedAttributes;

    public TPairStore(PointObjectType APo1, PointObjectType APo2)
    {
      Po1 = APo1;
      Po2 = APo2;
      DeterminedAttributes = new Dictionary<string, string>();
    }

    public bool Contains(int AID)
    {
      // Matches on either member's ID; null members are skipped.
      if (Po1 != null && Po1.ID == AID)
        return true;
      if (Po2 != null && Po2.ID == AID)
        return true;

      return false;
    }

    public virtual double GetPosition()
    {
      double z1 = double.NaN;
      double z2 = double.NaN;

      if (Po1 != null)
      {
        z1 = Po1.ResultsNode.GetValue("z00", double.NaN);
      }
      if (Po2 != null)
      {
        z2 = Po2.ResultsNode.GetValue("z00", double.NaN);
      }
      // Both z00 values present: their mean, e.g. 10 and 14 give 12; otherwise the one that is
      // present, or NaN if neither is.
      if (!double.IsNaN(z1) && !double.IsNaN(z2))
      {
        return (z1 + z2) / 2.0;
      }
      if (!double.IsNaN(z1)) return z1;
      if (!double.IsNaN(z2)) return z2;

      return double.NaN;
    }

    public string GetCommenLinkInfo()
    {
      // A single present object gives its link; two objects give a link only when theirs are
      // equal, otherwise the result is empty.
      if (Po1 != null && Po2 == null)
      {
        return Po1.Link;
      }
      if (Po1 == null && Po2 != null)
      {
        return Po2.Link;
      }
      if (Po1 != null && Po2 != null && Po1.Link == Po2.Link)
      {
        return Po1.Link;
      }
      return string.Empty;
    }

    internal string GetCommonResultNodeInfo(string AAttributeName)
    {
      if (Po1 == null && Po2 == null)
      {
        return string.Empty;
      }
      else if (Po1 != null && Po2 == null)
      {
        return Po1.ResultsNode.GetAttributeValue(AAttributeName, "");
      }
      else if (Po1 == null && Po2 != null)
      {
        return Po2.ResultsNode.GetAttributeValue(AAttributeName, "");
      }

      // A missing attribute reads as an empty string, so it counts as equal only to another
      // missing or empty attribute; values that differ give an empty result.
      string att1 = Po1.ResultsNode.GetAttributeValue(AAttributeName, "");
      string att2 = Po2.ResultsNode.GetAttributeValue(AAttributeName, "");

      if (att1 == att2)
      {
        return Po1.ResultsNode.GetAttributeValue(AAttributeName, "");
      }

      return string.Empty;
    }
  }
}
