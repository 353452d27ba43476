/*
 * Declares part of the MSXML2 COM interop surface: the document members used to read and extend a
 * DOM document's top-level nodes, and the node-type codes the channel compares against.
 */
namespace MSXML2
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Security;

    public partial interface IXMLDOMDocument3 : IXMLDOMDocument2
    {
        /// <summary>
        /// The DispId values are the automation dispatch identifiers through which the COM object
        /// exposes these members.
        /// </summary>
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

    }

    /// <summary>
    /// The values follow the W3C DOM nodeType numbering; for example, a processing instruction such
    /// as the XML declaration is 7.
    /// </summary>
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
