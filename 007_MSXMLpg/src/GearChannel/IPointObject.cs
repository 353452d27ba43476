/*
 * Declares a COM interface, identified by its GUID, whose single DataStoreNode property gets or
 * sets an MSXML element through dispatch id 1.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MSXML2;

namespace GearChannel;

[Guid("AF48121B-3262-4CB0-B4AE-142D4C722307")]
[ComImport]
[TypeIdentifier]
public interface IPointObject
{
    [DispId(1)]
    IXMLDOMElement DataStoreNode { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1)] [return: MarshalAs(UnmanagedType.Interface)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1)] [param: In] [param: MarshalAs(UnmanagedType.Interface)] set; }
}
