/*
 * Wraps an XmlNode as a content provider whose Value is the node's value. It answers no parameter
 * requests.
 */
using System.Xml;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{

  public class TXmlProvider : IContentProvider
  {
    private XmlNode _Source;

    public static implicit operator XmlNode( TXmlProvider ASourceProvider )
    {
      // A null provider converts to a null XmlNode.
      return ASourceProvider == null ? null : ASourceProvider._Source;
    }

    public XmlNode Source => _Source;

    public TXmlProvider( XmlNode ASource )
    {
      _Source = ASource;
    }

    public object Value => _Source.GetValue( ".", null );

    public object Request( string AParameter )
    {
      return null;
    }

  }

}
