/*
 * Makes a design shape built from an XML node use TProfileContour as its contour type.
 */
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class TProfileDesignShape : TDesignShape
  {
    public TProfileDesignShape(IXMLDOMNode ADesignShapeNode)
      : base(ADesignShapeNode)
    {
    }

    protected override TContour CreateContour()
    {
      return new TProfileContour();
    }
  }
}
