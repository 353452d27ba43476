#pragma warning disable 1591

namespace MSXML2
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport()]
    [Guid("2933BF96-7B36-11D2-B20E-00C04F983E60")]
    public partial interface IXMLDOMDocument3 : IXMLDOMDocument2
    {
        // Gets or sets the root element of the document.
        [DispId(40)]
        new IXMLDOMElement documentElement
        {
            // Member order in a ComImport interface fixes its vtable slots. Reordering or
            // inserting members changes which native method a call reaches.
            [DispId(40)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(40)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: MarshalAsAttribute(UnmanagedType.Interface)]
            [param: In()]
            set;
        }

        // Loads a document from XML in either a string or IStream.
        [DispId(58)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        bool load(
            // A variant that is either (a) an IStream 
            // interface to an XML document, (b) an 
            // Object whose type has an associated URL 
            // moniker that can be bound to the IStream 
            // interface to an XML document or (c) a 
            // String that points to a file. 
            // 
            // If the Object is type (a) then the XML 
            // document is loaded from the current 
            // position of the stream and then the stream 
            // is advanced to the end of the XML data. If 
            // this method fails then the position of the 
            // stream is undefined.
            //
            // If the Object is type (b) then the load 
            // method will open the special type of 
            // asynchronous read stream that URL monikers 
            // must provided in their implementation of the 
            // IMoniker::BindToStorage method. The 
            // instance of XML is then read from this 
            // stream.
            //
            // If the String is type (c) then the load 
            // method will resolve the file reference and 
            // give it similar treatment to the URL moniker
            // described above.
            [In()]
            [MarshalAsAttribute(UnmanagedType.Struct)]
            object xmlSource);

        // Loads XML from a string.
        [DispId(63)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        bool loadXML(
            // The input string that contains the XML
            [In()]
            [MarshalAsAttribute(UnmanagedType.BStr)]
            string bstrXML);

        // Imports a node from another document to this document. The source 
        // node remains unchanged; a new node is created and any descendants
        // are optionally copied.
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        [DispId(209)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        IXMLDOMNode importNode(
            // Node to import. Can be any valid node type except those 
            // node types directly derived from the source document and
            // those nodes already present in the destination document.
            [In()]
            [MarshalAsAttribute(UnmanagedType.Interface)]
            IXMLDOMNode node,
            // If deep is true, all the node's descendants 
            // are also imported.
            [In()]
            bool deep);
    }

    // Represents an element.
    [ComImport()]
    [Guid("2933BF86-7B36-11D2-B20E-00C04F983E60")]
    public interface IXMLDOMElement : IXMLDOMNode
    {

        // Gets the name of the element.
        [DispId(2)]
        new string nodeName
        {
            // Redeclared with new so it has a slot in this interface's own layout. The runtime
            // does not take slots from the base interface for calls made through this one.
            [DispId(2)]
            [return: MarshalAsAttribute(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        // Gets the parent of the current node.
        [DispId(6)]
        new IXMLDOMNode parentNode
        {
            [DispId(6)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        // Removes a child node from the list of children.
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        [DispId(15)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        new IXMLDOMNode removeChild(
            // The child node to remove.
            [In()]
            [MarshalAsAttribute(UnmanagedType.Interface)]
            IXMLDOMNode childNode);

        // Creates or changes an attribute.
        [DispId(100)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void setAttribute(
            // Name of the property to create or change.
            [In()]
            [MarshalAsAttribute(UnmanagedType.BStr)]
            string name,
            // Value to set the property to.
            [In()]
            [MarshalAsAttribute(UnmanagedType.Struct)]
            object value);

        // Removes an attribute by name.
        [DispId(101)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void removeAttribute(
            // Name of the attribute to remove.
            [In()]
            [MarshalAsAttribute(UnmanagedType.BStr)]
            string name);

        // Gets the attribute node of the given name.
        [DispId(102)]
        IXMLDOMAttribute getAttributeNode([In()] string name);

        // Adds a new attribute node to the attributes collection on an element.
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        [DispId(103)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        IXMLDOMAttribute setAttributeNode(
            // The attribute node to add to the attributes collection of
            // the element to which this method is being applied.
            [In()]
            [MarshalAsAttribute(UnmanagedType.Interface)]
            IXMLDOMAttribute DOMAttribute);

        // Removes an attribute node from the element to which this method is applied.
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        [DispId(104)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        IXMLDOMAttribute removeAttributeNode(
            // The attribute node to be removed from the element.
            [In()]
            [MarshalAsAttribute(UnmanagedType.Interface)]
            IXMLDOMAttribute DOMAttribute);
    }

    // Represents a single node in the document tree.
    [ComImport()]
    [Guid("2933BF80-7B36-11D2-B20E-00C04F983E60")]
    public interface IXMLDOMNode
    {

        // Gets the name of the node.
        [DispId(2)]
        string nodeName
        {
            // Member order here fixes vtable slots as well. Strings cross as BSTR and object
            // values as VARIANT.
            [DispId(2)]
            [return: MarshalAsAttribute(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        // Gets or sets the value of the node.
        [DispId(3)]
        object nodeValue
        {
            [DispId(3)]
            [return: MarshalAsAttribute(UnmanagedType.Struct)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(3)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: MarshalAsAttribute(UnmanagedType.Struct)]
            [param: In()]
            set;
        }

        // Gets the type of the node.
        [DispId(4)]
        DOMNodeType nodeType
        {
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        // Gets the parent of the node.
        [DispId(6)]
        IXMLDOMNode parentNode
        {
            [DispId(6)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        // Gets a list of child nodes of the node.
        [DispId(7)]
        IXMLDOMNodeList childNodes
        {
            // The returned list reflects later removals, which is why the extension loops delete
            // from the end.
            [DispId(7)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        // Gets this node's attributes (if any) in the Document.
        [DispId(12)]
        IXMLDOMNamedNodeMap attributes
        {
            // Null for node types that cannot carry attributes, such as text or comments. The
            // extension readers check for this.
            [DispId(12)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        // Replaces the child node oldChild with newChild.
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        [DispId(14)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        IXMLDOMNode replaceChild(
            // New child node. If the node is an attribute node and the parent 
            // node is an element ned, only a single attribute node of the same 
            // name is allowed as a child of a given element node.
            [In()]
            [MarshalAsAttribute(UnmanagedType.Interface)]
            IXMLDOMNode newChild,
            // Node to replace.
            [In()]
            [MarshalAsAttribute(UnmanagedType.Interface)]
            IXMLDOMNode oldChild);

        // Removes a child node from the list of children.
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        [DispId(15)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        IXMLDOMNode removeChild(
            // The child node to remove.
            [In()]
            [MarshalAsAttribute(UnmanagedType.Interface)]
            IXMLDOMNode childNode);

        // Adds a child node to the end of the list of children for this node. 
        // For insertion anywhere other than the end, use insertBefore.
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        [DispId(16)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        IXMLDOMNode appendChild(
            // New child node.
            [In()]
            [MarshalAsAttribute(UnmanagedType.Interface)]
            IXMLDOMNode newChild);

        // Tests whether the current node has child nodes.
        [DispId(17)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        bool hasChildNodes();

        // Gets the root node, or document, that node belongs to.
        [DispId(18)]
        IXMLDOMDocument ownerDocument
        {
            // Null for the document node itself. GetOwnerDocument and AddElement rely on this.
            [DispId(18)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        // Returns a duplicate of this node, (optionally) including its entire subtree.
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        [DispId(19)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        IXMLDOMNode cloneNode(
            // If deep is TRUE, the subtree under this node is also cloned; 
            // otherwise, the clone only includes a copy of the node itself.
            [In()]
            bool deep);

        // Gets or sets the typed value of the node.
        [DispId(25)]
        object nodeTypedValue
        {
            // For untyped nodes the typed value is the text, which ConvertVariant then turns into
            // the requested type.
            [DispId(25)]
            [return: MarshalAsAttribute(UnmanagedType.Struct)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(25)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: MarshalAsAttribute(UnmanagedType.Struct)]
            [param: In()]
            set;
        }

        // Gets the XML representation of the node and all its descendants.
        [DispId(27)]
        string xml
        {
            [DispId(27)]
            [return: MarshalAsAttribute(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        // Finds the list of nodes that match expression relative to this node.
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        [DispId(29)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        IXMLDOMNodeList selectNodes(
            // A query string representing the pattern to match.
            [In()]
            [MarshalAsAttribute(UnmanagedType.BStr)]
            string queryString);

        // Finds the list of nodes that match expression relative to this node.
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        [DispId(30)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        IXMLDOMNode selectSingleNode(
            // A query string representing the pattern to match.
            [In()]
            [MarshalAsAttribute(UnmanagedType.BStr)]
            string queryString);
    }

    // Represents an ordered collection of nodes.
    [ComImport()]
    [Guid("2933BF82-7B36-11D2-B20E-00C04F983E60")]
    public interface IXMLDOMNodeList : System.Collections.IEnumerable
    {

        /// <summary>
        /// DispId 0 makes the indexer the default member, exposed to COM as item.
        /// </summary>
        [DispId(0)]
        [IndexerName("item")]
        IXMLDOMNode this[
        [In()] int index
        ]
        {
            [DispId(0)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        [DispId(74)]
        int length
        {
            [DispId(74)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        ///Enum _NewEnum
        ///</summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(-4)]
        [return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
    }

    // Represents the top level of the XML source.
    [ComImport()]
    [Guid("2933BF81-7B36-11D2-B20E-00C04F983E60")]
    public interface IXMLDOMDocument : IXMLDOMNode
    {
        // Gets or sets the root element of the document.
        [DispId(38)]
        IXMLDOMElement documentElement { get; set; }

        // Creates a node of the given type, name and namespace.
        [DispId(54)]
        IXMLDOMNode createNode([In()] object type, [In()] string name, [In()] string namespaceURI);
    }

    /// <summary>
    /// Declares no members of its own here. It exists so IXMLDOMDocument3 can derive from it and so
    /// casts can query its interface id.
    /// </summary>
    [ComImport()]
    [Guid("2933BF95-7B36-11D2-B20E-00C04F983E60")]
    public interface IXMLDOMDocument2 : IXMLDOMDocument
    {
    }

    // Represents a processing instruction.
    [ComImport()]
    [Guid("2933BF89-7B36-11D2-B20E-00C04F983E60")]
    public interface IXMLDOMProcessingInstruction : IXMLDOMNode
    {
    }

}
