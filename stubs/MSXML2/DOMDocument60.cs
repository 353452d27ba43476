// Stand-in for Microsoft's MSXML 6 (msxml6.dll, a Windows COM library that is not on this machine):
// DOMDocument60 and the nodes, node lists and attribute maps behind the MSXML2 interfaces, working on System.Xml.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml;

namespace MSXML2
{
	public class DOMNode : IXMLDOMNode
	{
		// one wrapper per System.Xml node, so that a node always answers as the same object
		private static readonly ConditionalWeakTable<XmlNode, DOMNode> _Wrappers = new ConditionalWeakTable<XmlNode, DOMNode>();

		internal readonly XmlNode Node;

		protected DOMNode(XmlNode ANode)
		{
			Node = ANode;
		}

		protected void Register()
		{
			_Wrappers.Add(Node, this);
		}

		internal static IXMLDOMNode Wrap(XmlNode ANode)
		{
			return ANode == null ? null : _Wrappers.GetValue(ANode, n =>
				n is XmlElement ? new DOMElement(n) :
				n is XmlAttribute ? new DOMAttribute(n) :
				n is XmlProcessingInstruction || n is XmlDeclaration ? new DOMProcessingInstruction(n) :
				new DOMNode(n));
		}

		internal static string ToText(object AValue)
		{
			return Convert.ToString(AValue, CultureInfo.InvariantCulture);
		}

		// a node of another document is imported, as MSXML inserts it
		private XmlNode Own(IXMLDOMNode ANode)
		{
			XmlNode node = ((DOMNode)ANode).Node;
			XmlDocument doc = Node as XmlDocument ?? Node.OwnerDocument;
			return node.OwnerDocument == doc ? node : doc.ImportNode(node, true);
		}

		public string nodeName => Node.Name;

		public object nodeValue
		{
			get => Node.Value;
			set => Node.Value = ToText(value);
		}

		public DOMNodeType nodeType => Node.NodeType == XmlNodeType.XmlDeclaration ? DOMNodeType.NODE_PROCESSING_INSTRUCTION
			: Node.NodeType == XmlNodeType.Whitespace || Node.NodeType == XmlNodeType.SignificantWhitespace ? DOMNodeType.NODE_TEXT
			: (DOMNodeType)Node.NodeType;

		public IXMLDOMNode parentNode => Wrap(Node.ParentNode);

		public IXMLDOMNode firstChild => Wrap(Node.FirstChild);

		public IXMLDOMNodeList childNodes => new DOMNodeList(Node.ChildNodes);

		public IXMLDOMNamedNodeMap attributes => Node.Attributes == null ? null : new DOMNamedNodeMap(Node.Attributes);

		public IXMLDOMDocument ownerDocument => (IXMLDOMDocument)Wrap(Node.OwnerDocument);

		/// <summary>
		/// Every node answers with its inner text as a string, and a set value is stored as
		/// invariant-culture text; MSXML gives and takes a typed value where the node has a data
		/// type.
		/// </summary>
		public object nodeTypedValue
		{
			get => Node.InnerText;
			set => Node.InnerText = ToText(value);
		}

		public string xml => Node.OuterXml;

		public IXMLDOMNode replaceChild(IXMLDOMNode newChild, IXMLDOMNode oldChild)
		{
			return Wrap(Node.ReplaceChild(Own(newChild), ((DOMNode)oldChild).Node));
		}

		public IXMLDOMNode removeChild(IXMLDOMNode childNode)
		{
			return Wrap(Node.RemoveChild(((DOMNode)childNode).Node));
		}

		public IXMLDOMNode appendChild(IXMLDOMNode newChild)
		{
			return Wrap(Node.AppendChild(Own(newChild)));
		}

		public bool hasChildNodes()
		{
			return Node.HasChildNodes;
		}

		public IXMLDOMNode cloneNode(bool deep)
		{
			return Wrap(Node.CloneNode(deep));
		}

		public IXMLDOMNodeList selectNodes(string queryString)
		{
			XmlNodeList nodes = Node.SelectNodes(queryString);
			_ = nodes.Count; // evaluated at once: the list holds what matched when it was asked
			return new DOMNodeList(nodes);
		}

		public IXMLDOMNode selectSingleNode(string queryString)
		{
			return Wrap(Node.SelectSingleNode(queryString));
		}
	}

	public class DOMElement : DOMNode, IXMLDOMElement
	{
		internal DOMElement(XmlNode ANode) : base(ANode)
		{
		}

		private XmlElement Element => (XmlElement)Node;

		public void setAttribute(string name, object value)
		{
			Element.SetAttribute(name, ToText(value));
		}

		public void removeAttribute(string name)
		{
			Element.RemoveAttribute(name);
		}

		public IXMLDOMAttribute getAttributeNode(string name)
		{
			return (IXMLDOMAttribute)Wrap(Element.GetAttributeNode(name));
		}

		public IXMLDOMAttribute setAttributeNode(IXMLDOMAttribute DOMAttribute)
		{
			return (IXMLDOMAttribute)Wrap(Element.SetAttributeNode((XmlAttribute)((DOMNode)DOMAttribute).Node));
		}

		public IXMLDOMAttribute removeAttributeNode(IXMLDOMAttribute DOMAttribute)
		{
			return (IXMLDOMAttribute)Wrap(Element.RemoveAttributeNode((XmlAttribute)((DOMNode)DOMAttribute).Node));
		}
	}

	public class DOMAttribute : DOMNode, IXMLDOMAttribute
	{
		internal DOMAttribute(XmlNode ANode) : base(ANode)
		{
		}

		public string name => Node.Name;
	}

	public class DOMProcessingInstruction : DOMNode, IXMLDOMProcessingInstruction
	{
		internal DOMProcessingInstruction(XmlNode ANode) : base(ANode)
		{
		}
	}

	public class DOMDocument60 : DOMNode, IXMLDOMDocument3
	{
		public DOMDocument60() : base(new XmlDocument())
		{
			Register();
		}

		private XmlDocument Document => (XmlDocument)Node;

		public IXMLDOMElement documentElement
		{
			get => (IXMLDOMElement)Wrap(Document.DocumentElement);
			set
			{
				if (Document.DocumentElement == null)
					appendChild(value);
				else
					replaceChild(value, documentElement);
			}
		}

		public IXMLDOMNode createNode(object type, string name, string namespaceURI)
		{
			return Wrap(Document.CreateNode((XmlNodeType)Convert.ToInt32(type), name, namespaceURI ?? string.Empty));
		}

		public IXMLDOMProcessingInstruction createProcessingInstruction(string target, string data)
		{
			if (target != "xml")
				return (IXMLDOMProcessingInstruction)Wrap(Document.CreateProcessingInstruction(target, data));
			string Pseudo(string AName) => Regex.Match(data, AName + @"\s*=\s*['""]([^'""]*)").Groups[1].Value;
			return (IXMLDOMProcessingInstruction)Wrap(Document.CreateXmlDeclaration(Pseudo("version"), Pseudo("encoding"), Pseudo("standalone")));
		}

		public IXMLDOMNode importNode(IXMLDOMNode node, bool deep)
		{
			return Wrap(Document.ImportNode(((DOMNode)node).Node, deep));
		}

		// a document that fails to load is left empty and answers false, as MSXML does
		public bool load(object xmlSource)
		{
			// The source is always read through its text form as a path or URL, so a stream or
			// byte array ends in false here; MSXML's load also reads such streams and arrays.
			return Read(() => Document.Load(ToText(xmlSource)));
		}

		public bool loadXML(string bstrXML)
		{
			return Read(() => Document.LoadXml(bstrXML));
		}

		private bool Read(Action ALoad)
		{
			try
			{
				ALoad();
				return true;
			}
			catch (Exception)
			{
				Document.RemoveAll();
				return false;
			}
		}
	}

	/// <summary>
	/// Adds nothing to DOMDocument60 and takes no locks, unlike MSXML's free-threaded document,
	/// which is built for use from several threads at once.
	/// </summary>
	public class FreeThreadedDOMDocument60 : DOMDocument60
	{
	}

	internal class DOMNodeList : IXMLDOMNodeList
	{
		private readonly XmlNodeList _Nodes;

		internal DOMNodeList(XmlNodeList ANodes)
		{
			_Nodes = ANodes;
		}

		public IXMLDOMNode this[int index] => DOMNode.Wrap(_Nodes[index]);

		public int length => _Nodes.Count;

		public IEnumerator GetEnumerator()
		{
			return _Nodes.Cast<XmlNode>().Select(DOMNode.Wrap).GetEnumerator();
		}
	}

	internal class DOMNamedNodeMap : IXMLDOMNamedNodeMap
	{
		private readonly XmlAttributeCollection _Attributes;

		internal DOMNamedNodeMap(XmlAttributeCollection AAttributes)
		{
			_Attributes = AAttributes;
		}

		public IXMLDOMNode this[int index] => index >= 0 && index < length ? DOMNode.Wrap(_Attributes[index]) : null;

		public int length => _Attributes.Count;

		public IXMLDOMNode getNamedItem(string name)
		{
			return DOMNode.Wrap(_Attributes.GetNamedItem(name));
		}

		public IXMLDOMNode removeNamedItem(string name)
		{
			return DOMNode.Wrap(_Attributes.RemoveNamedItem(name));
		}

		public IXMLDOMNode getQualifiedItem(string baseName, string namespaceURI)
		{
			return DOMNode.Wrap(_Attributes.GetNamedItem(baseName, namespaceURI ?? string.Empty));
		}

		public IXMLDOMNode removeQualifiedItem(string baseName, string namespaceURI)
		{
			return DOMNode.Wrap(_Attributes.RemoveNamedItem(baseName, namespaceURI ?? string.Empty));
		}

		public IEnumerator GetEnumerator()
		{
			return _Attributes.Cast<XmlNode>().Select(DOMNode.Wrap).GetEnumerator();
		}
	}
}
