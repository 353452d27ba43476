/*
 * Declares the MSXML node list as an IEnumerable. Its single GetEnumerator, under dispatch id -4,
 * is marshaled from the COM enumerator so foreach can iterate the nodes.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MSXML2;

[DefaultMember("item")]
[TypeIdentifier]
[Guid("2933BF82-7B36-11D2-B20E-00C04F983E60")]
[ComImport]
public interface IXMLDOMNodeList : IEnumerable
{
    [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(-4)]
    new IEnumerator GetEnumerator();
}
