/*
 * Extends IXMLDOMDocument2 with importNode, which brings a node from another document into this
 * one and copies its subtree when deep is true.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MSXML2;

[Guid("2933BF96-7B36-11D2-B20E-00C04F983E60")]
[TypeIdentifier]
[ComImport]
public interface IXMLDOMDocument3 : IXMLDOMDocument2
{
    [return: MarshalAs(UnmanagedType.Interface)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(209)]
    IXMLDOMNode importNode([In] [MarshalAs(UnmanagedType.Interface)] IXMLDOMNode node, [In] bool deep);
}
