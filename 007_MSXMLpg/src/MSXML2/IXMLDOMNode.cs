/*
 * Declares MSXML node members for reaching the parent, children, attributes and owner document,
 * for appending, removing and testing children, and for query selection. Each member carries the
 * dispatch id of its COM counterpart.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MSXML2;

[TypeIdentifier]
[Guid("2933BF80-7B36-11D2-B20E-00C04F983E60")]
[ComImport]
public interface IXMLDOMNode
{
    [DispId(6)]
    IXMLDOMNode parentNode { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(6)] [return: MarshalAs(UnmanagedType.Interface)] get; }

    [DispId(7)]
    IXMLDOMNodeList childNodes { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(7)] [return: MarshalAs(UnmanagedType.Interface)] get; }

    [DispId(12)]
    IXMLDOMNamedNodeMap attributes { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(12)] [return: MarshalAs(UnmanagedType.Interface)] get; }

    /// <summary>
    /// Detaches childNode from this node and returns the removed node, which the caller can append
    /// elsewhere.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(15)]
    IXMLDOMNode removeChild([In] [MarshalAs(UnmanagedType.Interface)] IXMLDOMNode childNode);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(16)]
    IXMLDOMNode appendChild([In] [MarshalAs(UnmanagedType.Interface)] IXMLDOMNode newChild);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(17)]
    bool hasChildNodes();

    [DispId(18)]
    IXMLDOMDocument ownerDocument { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(18)] [return: MarshalAs(UnmanagedType.Interface)] get; }

    /// <summary>
    /// Evaluates queryString as an XPath-style query with this node as context. It returns every
    /// match as a node list, which is empty rather than null when nothing matches.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Interface)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(29)]
    IXMLDOMNodeList selectNodes([In] [MarshalAs(UnmanagedType.BStr)] string queryString);
}
