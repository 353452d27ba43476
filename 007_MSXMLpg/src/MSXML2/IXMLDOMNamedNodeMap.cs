/*
 * Declares the MSXML collection of a node's attributes, offering a count, index access, and lookup
 * or removal by name or by base name plus namespace URI. Deriving from IEnumerable lets foreach
 * walk the attributes.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MSXML2;

[Guid("2933BF83-7B36-11D2-B20E-00C04F983E60")]
[ComImport]
public interface IXMLDOMNamedNodeMap : IEnumerable
{
    [DispId(74)]
    int length { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(74)] get; }

    /// <summary>
    /// The custom marshaler wraps the COM enumerator returned under dispatch id -4 as a .NET
    /// IEnumerator, which is what makes foreach possible.
    /// </summary>
    [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(-4)]
    new IEnumerator GetEnumerator();

    [DispId(0)]
    [IndexerName("item")]
    IXMLDOMNode this[[In] int index] { get; }

    [DispId(83)]
    IXMLDOMNode getNamedItem([In] string name);

    [DispId(86)]
    IXMLDOMNode removeNamedItem([In] string name);

    [DispId(87)]
    IXMLDOMNode getQualifiedItem([In] string baseName, [In] string namespaceURI);

    [DispId(88)]
    IXMLDOMNode removeQualifiedItem([In] string baseName, [In] string namespaceURI);
}
