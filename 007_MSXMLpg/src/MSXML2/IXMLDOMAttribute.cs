/*
 * Declares the MSXML attribute interface with a read-only nodeName string and a nodeTypedValue
 * variant that can be read and set. Each member carries the dispatch id of its COM counterpart.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MSXML2;

[Guid("2933BF85-7B36-11D2-B20E-00C04F983E60")]
[TypeIdentifier]
[ComImport]
public interface IXMLDOMAttribute : IXMLDOMNode
{
    [DispId(2)]
    string nodeName { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2)] [return: MarshalAs(UnmanagedType.BStr)] get; }

    [DispId(25)]
    object nodeTypedValue { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(25)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(25)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }
}
