/*
 * Declares the MSXML element interface, exposing appendChild, which adds newChild as the last
 * child and returns the appended node.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MSXML2;

[ComImport]
[Guid("2933BF86-7B36-11D2-B20E-00C04F983E60")]
[TypeIdentifier]
public interface IXMLDOMElement : IXMLDOMNode
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(16)]
    IXMLDOMNode appendChild([In] [MarshalAs(UnmanagedType.Interface)] IXMLDOMNode newChild);
}
