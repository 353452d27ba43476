namespace MSXML2
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Security;

    [Guid("2933BF96-7B36-11D2-B20E-00C04F983E60"), TypeIdentifier]
    [CompilerGenerated]
    [ComImport, DefaultMember("item")]
    public interface IXMLDOMDocument3 : IXMLDOMDocument2
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(8)]
        IXMLDOMNode firstChild { [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(8)] get; }

        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x10)]
        IXMLDOMNode appendChild([In, MarshalAs(UnmanagedType.Interface)] IXMLDOMNode newChild);
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x2e)]
        IXMLDOMProcessingInstruction createProcessingInstruction([In, MarshalAs(UnmanagedType.BStr)] string target, [In, MarshalAs(UnmanagedType.BStr)] string data);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x3a)]
        bool load([In, MarshalAs(UnmanagedType.Struct)] object xmlSource);
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0xd1)]
        IXMLDOMNode importNode([In, MarshalAs(UnmanagedType.Interface)] IXMLDOMNode node, [In] bool deep);
    }

    [Guid("2933BF80-7B36-11D2-B20E-00C04F983E60"), TypeIdentifier]
    [CompilerGenerated]
    [ComImport, DefaultMember("item")]
    public interface IXMLDOMNode
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        DOMNodeType nodeType { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(4)] get; }

        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(14)]
        IXMLDOMNode replaceChild([In, MarshalAs(UnmanagedType.Interface)] IXMLDOMNode newChild, [In, MarshalAs(UnmanagedType.Interface)] IXMLDOMNode oldChild);
    }

    [TypeIdentifier("F5078F18-C551-11D3-89B9-0000F81FE221", "MSXML2.DOMNodeType")]
    public enum DOMNodeType
    {
        NODE_ATTRIBUTE = 2,
        NODE_CDATA_SECTION = 4,
        NODE_COMMENT = 8,
        NODE_DOCUMENT = 9,
        NODE_DOCUMENT_FRAGMENT = 11,
        NODE_DOCUMENT_TYPE = 10,
        NODE_ELEMENT = 1,
        NODE_ENTITY = 6,
        NODE_ENTITY_REFERENCE = 5,
        NODE_INVALID = 0,
        NODE_NOTATION = 12,
        NODE_PROCESSING_INSTRUCTION = 7,
        NODE_TEXT = 3
    }
}
