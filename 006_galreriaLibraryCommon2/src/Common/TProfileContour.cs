/*
 * Supplies the profile variant of a contour, which reads segment points through the base
 * DoGetPoints using the key "d".
 */
using System.Collections.Generic;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class TProfileContour : TContour
  {
    protected override IList<TVector2D> DoGetPoints(IXMLDOMNode ASegmentNode)
    {
      return DoGetPoints(ASegmentNode, @"d");
    }
  }
}
