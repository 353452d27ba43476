/*
 * Exposes an XML root node and selects nodes by an XPath string.
 */
using System.Xml;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface IRootNodeElement
  {
    XmlNode RootNode { get; }
    XmlNodeList SelectNodes(string AXPath);
  }
}
