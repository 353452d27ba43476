/*
 * Wraps the MSXML COM DOM with extension methods for creating, converting, copying, querying and
 * editing nodes and attributes. Documents are moved between MSXML and System.Xml by serializing
 * one side's markup and parsing it on the other, except ConvertToXmlExt, which copies nodes
 * itself. Reads go through XPath selection and parse values with the invariant culture, falling
 * back to a caller default. Writes format numbers invariantly and store booleans as "yes"/"no".
 * SetValue relies on GetNodeExt to build a missing element or attribute path before writing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml;

using MSXML2;

// ReSharper disable once CheckNamespace
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// With DebuggerStepThrough, the debugger steps over these helpers instead of into them.
	/// </summary>
	[DebuggerStepThrough]
	public static class DOMDocumentExtension
	{
		// create XML document instance
		public static IXMLDOMDocument3 CreateDocument()
		{
			var DOMDoc = new DOMDocument60();
			return DOMDoc;
		}
		
		public static System.Xml.XmlDocument ConvertToXml(this IXMLDOMDocument ADocument)
		{
			var doc = new System.Xml.XmlDocument();
			// A null return from LoadXmlEx is treated as success; any other return makes the
			// method return null.
			return doc.LoadXmlEx(ADocument.xml) == null ? doc : null;
		}

		public static System.Xml.XmlDocument ConvertToXmlExt(this IXMLDOMDocument ADocument, IList<IXMLDOMNode> AIgnoreSubNodesOf)
		{
			var doc = new System.Xml.XmlDocument();

			// Recursively rebuilds a node inside doc. Element, text and comment nodes are copied.
			// Any other type returns null, and the caller loop below skips it.
			System.Xml.XmlNode CopyNode(IXMLDOMNode ASourceNode)
			{
				System.Xml.XmlNode DestNode;
				switch (ASourceNode.nodeType)
				{
					case DOMNodeType.NODE_ELEMENT:
						DestNode = doc?.CreateNode(System.Xml.XmlNodeType.Element, ASourceNode.nodeName, null);
						if (ASourceNode.attributes != null)
						{
							foreach (IXMLDOMNode attribNode in ASourceNode.attributes)
							{
								// Attributes are copied by name and value only; element and
								// attribute namespaces are passed as null, so only the qualified
								// name survives.
								DestNode.SetAttributeValue(attribNode.nodeName, attribNode.nodeValue as string);
							}
						}
						// A node in AIgnoreSubNodesOf keeps its own attributes, but none of its
						// children are copied.
						if (!AIgnoreSubNodesOf.Contains(ASourceNode))
						{
							for (int i = 0; i < ASourceNode.childNodes.length; i++)
							{
								var node = CopyNode(ASourceNode.childNodes[i]);
								if (node != null)
								{
									DestNode.AppendChild(node);
								}
							}
						}
						break;
					case DOMNodeType.NODE_TEXT:
						DestNode = doc?.CreateNode(System.Xml.XmlNodeType.Text, ASourceNode.nodeName, null);
						DestNode.Value = ASourceNode.nodeTypedValue as string;
						break;
					case DOMNodeType.NODE_COMMENT:
						DestNode = doc?.CreateNode(System.Xml.XmlNodeType.Comment, ASourceNode.nodeName, null);
						DestNode.Value = ASourceNode.nodeTypedValue as string;
						break;
					default:
						//Schema Unknown
						return null;
				}
				return DestNode;
			}
			// documentElement is an element, so the root copy goes through the element branch.
			doc.AppendChild(CopyNode(ADocument.documentElement));
			return doc;
		}

		public static System.Xml.XmlNode ConvertToXmlNode(this IXMLDOMNode ANode)
		{
			if (ANode == null)
			{
				return null;
			}

			var xmlDoc = new System.Xml.XmlDocument();
			// After a successful parse, the node's markup is the document's root, so the "*"
			// lookup returns that root element.
			return xmlDoc.LoadXmlEx(ANode.xml) == null ? xmlDoc.GetNode("*") : null;
		}

		public static IXMLDOMDocument MakeCopy(this IXMLDOMDocument ASourceDocument)
		{
			try
			{
				var DestDoc = new DOMDocument60();
				// The copy is a full round trip through the source's markup. A failed load or any
				// exception yields null.
				if (DestDoc.loadXML(ASourceDocument.xml))
				{
					return DestDoc;
				}
			}

			catch (Exception)
			{
			}
			return null;
		}

		public static IXMLDOMNode ImportNode(this IXMLDOMDocument ADocument, IXMLDOMNode ANode, bool ADeep)
		{
			if (ADocument is IXMLDOMDocument3 doc3)
			{
				// A clone made by the fallback below still belongs to the source node's document,
				// unlike a node from importNode.
				return doc3.importNode(ANode, ADeep);
			}
			//because .Net Framework 3 does not know method importNode (link to setup-package user for Windows Installer is broken)
			//MSXML502 is unknown
			return ANode.cloneNode(ADeep);
		}

		public static IXMLDOMDocument3 ConvertToInterface(this System.Xml.XmlDocument ADocument)
		{
			if (ADocument == null)
			{
				return null;
			}
			var ComDocument = CreateDocument();
			// Returns null when the MSXML parser rejects the markup that System.Xml produced.
			return ComDocument.loadXML(ADocument.OuterXml) ? ComDocument : null;
		}

		public static IXMLDOMNode MakeMsXMLCopy(this XmlNode ASource)
		{
			if (ASource == null)
				return null;

			string data = ASource.OuterXml;

			DOMDocument60 tempDoc = new DOMDocument60();
			// The load result is not checked; if parsing fails, documentElement is null and that
			// null is returned.
			tempDoc.loadXML(data);

			return tempDoc.documentElement;
		}

		public static IXMLDOMDocument3 GetOwnerDocument(this IXMLDOMNode ANode)
		{
			if (ANode == null)
				return null;
			IXMLDOMDocument3 data = ANode.ownerDocument as IXMLDOMDocument3;
			// In the DOM, a document node has no ownerDocument, so the node itself is used as the
			// document.
			if (data == null && ANode.nodeType == DOMNodeType.NODE_DOCUMENT)
			{
				data = ANode as IXMLDOMDocument3;
			}
			return data;
		}

		public static IXMLDOMNode Clear(this IXMLDOMNode ANode)
		{
			if (ANode != null)
			{
				// childNodes is indexed from the end, so removing a child never shifts the index
				// of a child still to be visited.
				for (int i = ANode.childNodes.length - 1; i >= 0; i--)
				{
					ANode.removeChild(ANode.childNodes[i]);
				}
			}
			return ANode;
		}

		public static IXMLDOMNode ClearAttributes(this IXMLDOMNode ANode)
		{
			if (ANode != null)
			{
				// Same back-to-front order as Clear. Each attribute is removed by its own name.
				for (int i = ANode.attributes.length - 1; i >= 0; i--)
				{
					string data = ANode.attributes[i].nodeName;
					ANode.attributes.removeNamedItem(data);
				}
			}

			return ANode;
		}

		public static bool Remove(this IXMLDOMNode ANode)
		{
			if (ANode?.parentNode == null)
				return false;
			ANode.parentNode.removeChild(ANode);
			return true;
		}

		public static IXMLDOMNode AddCloneChild(this IXMLDOMNode AParentNode, IXMLDOMNode ANode)
		{
			if (AParentNode == null || ANode == null)
				return null;
			// A deep clone is appended, so ANode stays where it was.
			return AParentNode.appendChild(ANode.cloneNode(true));
		}

		public static bool Contains(this IXMLDOMNodeList AList, IXMLDOMNode ANode)
		{
			int end = AList.length - 1;
			for (int i = 0; i <= end; i++)
			{
				// Matches by reference equality, not by comparing content.
				if (ANode == AList[i])
					return true;
			}
			return false;
		}

		#region Attributes

		public static bool HasAttribute(this IXMLDOMNode ANode, string AAttributeName)
		{
			if (ANode == null || ANode.attributes == null)
			{
				return false;
			}

			return ANode.attributes.getNamedItem(AAttributeName) != null;
		}

		public static string GetAttributeValue(this IXMLDOMNode ANode, string AAttributeName, string ADefault = "", XMLDOMNamespace ANamespace = null)
		{
			if (ANode == null || ANode.attributes == null)
				return ADefault;

			// With no namespace, the URI is null and the attribute is looked up by plain name. A
			// failed conversion returns ADefault.
			var attrNode = ANode.attributes.getQualifiedItem(AAttributeName, ANamespace?.Uri);
			if (attrNode == null)
				return ADefault;
			var result = Utilities.ConvertVariant<string>(attrNode.nodeTypedValue, "", out bool converted);
			return converted ? (string)result : ADefault;
		}

		public static double GetAttributeValue(this IXMLDOMNode ANode, string AAttributeName, double ADefault)
		{
			if (ANode == null || ANode.attributes == null)
				return ADefault;

			var attrNode = ANode.attributes.getNamedItem(AAttributeName);

			// Parsed with invariant culture and NumberStyles.Float, so "1e3" gives 1000 and "1,5"
			// gives ADefault.
			return attrNode == null ? ADefault :
				double.TryParse(Utilities.ConvertVariant<string>(attrNode.nodeTypedValue, "", out bool converted), NumberStyles.Float, CultureInfo.InvariantCulture, out double resultAsDouble) ? resultAsDouble : ADefault;
		}

		public static int GetAttributeValue(this IXMLDOMNode ANode, string AAttributeName, int ADefault)
		{
			if (ANode == null || ANode.attributes == null)
				return ADefault;

			var attrNode = ANode.attributes.getNamedItem(AAttributeName);

			// NumberStyles.Float lets int.TryParse accept "5.0" as 5, while "5.5" or an
			// out-of-range value falls back to ADefault.
			return attrNode == null ? ADefault :
				int.TryParse(Utilities.ConvertVariant<string>(attrNode.nodeTypedValue, "", out bool converted), NumberStyles.Float, CultureInfo.InvariantCulture, out int resultAsInt) ? resultAsInt : ADefault;
		}

		public static bool GetAttributeValue(this IXMLDOMNode ANode, string AAttributeName, bool ADefault)
		{
			if (ANode == null || ANode.attributes == null)
				return ADefault;

			var attrNode = ANode.attributes.getNamedItem(AAttributeName);

			// ADefault is also handed to ConvertVariant as its fallback value.
			return attrNode == null ? ADefault : (bool)Utilities.ConvertVariant<bool>(attrNode.nodeTypedValue, ADefault, out bool converted);
		}

		public static IXMLDOMNode SetAttributeValue(this IXMLDOMNode ANode, string AAttributeName, string AValue = "", XMLDOMNamespace ANamespace = null)
		{
			// kein Namespace
			if (ANamespace == null)
			{
				// A null value removes the attribute and an empty string sets it. On a node that
				// is not an element, both do nothing.
				if (AValue == null)
				{
					(ANode as IXMLDOMElement)?.removeAttribute(AAttributeName);
				}
				else
				{
					(ANode as IXMLDOMElement)?.setAttribute(AAttributeName, AValue);
				}
				return ANode;
			}

			// mit Namespace
			if (AValue == null)
			{
				// In namespace mode the attribute is matched by local name plus namespace URI.
				ANode?.attributes?.removeQualifiedItem(AAttributeName, ANamespace.Uri);

				return ANode;
			}

			var XMLNodeAttribute = ANode?.attributes.getQualifiedItem(AAttributeName, ANamespace.Uri);
			if (XMLNodeAttribute == null)
			{
				// Attribut neu anlegen
				var XMLNodeAttr = ANode?.ownerDocument.createNode(
					DOMNodeType.NODE_ATTRIBUTE,
					 ANamespace.Prefix + ":" + AAttributeName,
					 ANamespace.Uri) as IXMLDOMAttribute;
				(ANode as IXMLDOMElement)?.setAttributeNode(XMLNodeAttr);
				XMLNodeAttribute = XMLNodeAttr;
			}
			if (XMLNodeAttribute != null)
			{
				// The value is written after the attribute exists, whether it was found or just
				// created.
				XMLNodeAttribute.nodeValue = AValue;
			}
			return ANode;
		}

		public static IXMLDOMNode SetAttributeValue(this IXMLDOMNode ANode, string AAttributeName, bool AValue)
		{
			return ANode.SetAttributeValue(AAttributeName, AValue ? "yes" : "no");
		}

		public static IXMLDOMNode SetAttributeValue(this IXMLDOMNode ANode, string AAttributeName, double AValue, bool immutable = false )
		{
			// NaN cannot be written as a number, so it removes the attribute instead.
			if (double.IsNaN(AValue))
			{
				(ANode as IXMLDOMElement)?.removeAttribute(AAttributeName);
				return ANode;
			}

			// The immutable form keeps at most 8 fractional digits, so 1.123456789 becomes
			// "1.12345679". The other form keeps up to 15, and 2.0 becomes "2" in both.
			if (immutable)
				return ANode.SetAttributeValue(AAttributeName, AValue.ToString("0.########", CultureInfo.InvariantCulture));
			else
				return ANode.SetAttributeValue(AAttributeName, AValue.ToString("0.###############", CultureInfo.InvariantCulture));
		}

		public static IXMLDOMNode SetAttributeValue(this IXMLDOMNode ANode, string AAttributeName, int AValue)
		{
			return ANode.SetAttributeValue(AAttributeName, AValue.ToString(CultureInfo.InvariantCulture));
		}

		public static IXMLDOMNode SetAttributeValue(this IXMLDOMNode ANode, string AAttributeName, long AValue)
		{
			return ANode.SetAttributeValue(AAttributeName, AValue.ToString(CultureInfo.InvariantCulture));
		}

		#endregion

		public static IXMLDOMNode TransferValue(this IXMLDOMNode ANode, IXMLDOMNode ASourceNode, string ASourceXPath, string ATargetXPath = null, string ADefault = null)
		{
			string aTargetXPath = ATargetXPath ?? ASourceXPath;
			// When the source path is missing, GetValue returns ADefault, so with the default null
			// nothing is written and ANode is returned unchanged.
			string v = ASourceNode.GetValue(ASourceXPath, ADefault);
			// The write returns the target node created or found by SetValue, not ANode.
			return v == null ? ANode : ANode.SetValue(aTargetXPath, v);
		}

		public static List<string> GetStringValues(this IXMLDOMNode ANode, string AXPath)
		{
			List<string> result = new List<string>();

			if (ANode != null)
			{
				IXMLDOMNodeList nodeList = ANode.selectNodes(AXPath);
				for (int i = 0; i < nodeList.length; i++)
				{
					IXMLDOMNode Node = nodeList[i];
					// A node whose value cannot be converted is left out, so the list can be
					// shorter than the match count.
					var value = Utilities.ConvertVariant<string>(Node.nodeTypedValue, "", out bool converted);
					if (converted)
						result.Add(value);
				}
			}

			return result;
		}

		// get value of child node from selected node
		// return ADefault if child node doesnt exist
		public static string GetValue(this IXMLDOMNode ANode, string AXPath, string ADefault = "")
		{
			try
			{
				if (ANode != null)
				{
					var n = ANode.selectSingleNode(AXPath);
					if (n != null)
						return Utilities.ConvertVariant<string>(n.nodeTypedValue, ADefault, out bool converted);
				}
			}

			catch (System.Xml.XPath.XPathException)
			{
				// Only XPathException is caught here; any other exception from selectSingleNode
				// reaches the caller.
				return ADefault;
			}
			return ADefault;
		}

		// get value of the selected node
		// return ADefault if node doesnt exist
		public static string GetValue2(this IXMLDOMNode ANode, string ADefault = "")
		{
			return ANode == null ? ADefault : Utilities.ConvertVariant<string>(ANode.nodeTypedValue, ADefault, out bool converted);
		}

		public static bool GetValue(this IXMLDOMNode ANode, string AXPath, bool ADefault)
		{
			// Only "yes" or "no", in any letter case, is recognized; "true", "1" or a missing node
			// gives ADefault.
			return GetValue(ANode, AXPath, "").ToLowerInvariant() == "yes" ? true : GetValue(ANode, AXPath, "").ToLowerInvariant() == "no" ? false : ADefault;
		}

		public static bool GetValue2(this IXMLDOMNode ANode, bool ADefault)
		{
			return GetValue2(ANode, "").ToLowerInvariant() == "yes" ? true : GetValue2(ANode, "").ToLowerInvariant() == "no" ? false : ADefault;
		}

		public static double GetValue(this IXMLDOMNode ANode, string AXPath, double ADefault)
		{
			// A missing node yields "", which fails the parse and returns ADefault.
			if (double.TryParse(ANode.GetValue(AXPath, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
				return result;
			return ADefault;
		}

		public static double GetValue2(this IXMLDOMNode ANode, double ADefault)
		{
			if (double.TryParse(ANode.GetValue2(""), NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
				return result;
			return ADefault;
		}

		public static int GetValue(this IXMLDOMNode ANode, string AXPath, int ADefault)
		{
			// NumberStyles.Integer rejects decimals, so "5.0" gives ADefault here, unlike the
			// attribute reader above.
			if (int.TryParse(ANode.GetValue(AXPath, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
				return result;
			return ADefault;
		}

		public static int GetValue2(this IXMLDOMNode ANode, int ADefault)
		{
			if (int.TryParse(ANode.GetValue2(""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
				return result;
			return ADefault;
		}

		public static uint GetValue(this IXMLDOMNode ANode, string AXPath, uint ADefault)
		{
			if (uint.TryParse(ANode.GetValue(AXPath, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
				return result;
			return ADefault;
		}

		// set value for child node from selected node
		// create child node if doesnt exist
		public static IXMLDOMNode SetValue(this IXMLDOMNode ANode, string AXPath, string AValue)
		{
			if (ANode != null)
			{
				// GetNodeExt creates the whole path when it is missing but keeps existing
				// children. The returned node, not ANode, is what this method returns.
				IXMLDOMNode n = ANode.GetNodeExt(AXPath, true, false);
				if (n != null)
				{
					// Assigning nodeTypedValue replaces the node's text content.
					n.nodeTypedValue = AValue;
					return n;
				}
			}
			return null;
		}

		public static IXMLDOMNode SetValue(this IXMLDOMNode ANode, string AValue)
		{
			if (ANode != null)
				ANode.nodeTypedValue = AValue;
			return ANode;
		}

		public static IXMLDOMNode SetValue(this IXMLDOMNode ANode, string AXPath, bool AValue)
		{
			return ANode.SetValue(AXPath, AValue ? "yes" : "no");
		}

		public static IXMLDOMNode SetValue(this IXMLDOMNode ANode, string AXPath, double AValue)
		{
			// NaN returns null without touching the document. It does not remove anything.
			if (double.IsNaN(AValue))
				return null;
			return ANode.SetValue(AXPath, AValue.ToString("0.###############", CultureInfo.InvariantCulture));
		}

		public static IXMLDOMNode SetValue(this IXMLDOMNode ANode, double AValue)
		{
			if (double.IsNaN(AValue))
				return null;
			return ANode.SetValue(AValue.ToString("0.###############", CultureInfo.InvariantCulture));
		}

		public static IXMLDOMNode SetValue(this IXMLDOMNode ANode, string AXPath, int AValue)
		{
			return ANode.SetValue(AXPath, AValue.ToString(CultureInfo.InvariantCulture));
		}

		// get all nodes defined with AXPath 
		// from ARoot
		public static IList<IXMLDOMNode> GetNodes(this IXMLDOMNode ARoot, string AXPath)
		{
			List<IXMLDOMNode> result = new List<IXMLDOMNode>();
			if (ARoot != null)
			{
				// The results are copied into a List, so later edits to the tree do not change
				// what the caller iterates.
				IXMLDOMNodeList nodeList = ARoot.selectNodes(AXPath);
				// ReSharper disable once UseIndexedProperty
				for (int i = 0; i < nodeList.length; i++)
					result.Add(nodeList[i]);
			}
			return result;
		}

		// Filter all IXMLDOMNodes with enabled Attribute set to true and return them
		public static IEnumerable<IXMLDOMNode> WhereIsEnabled(this IEnumerable<IXMLDOMNode> ASource)
		{
			// A missing "enabled" attribute counts as enabled because the default is true. The
			// query runs lazily when enumerated.
			return from xmlDOMNode in ASource where DOMDocumentExtension.GetAttributeValue(xmlDOMNode, "enabled", true) select xmlDOMNode;
		}

		public static IXMLDOMNode WhereIsEnabled(this IXMLDOMNode ASource)
		{
			return DOMDocumentExtension.GetAttributeValue(ASource, "enabled", true) ? ASource : null;
		}

		// get node defined with AXPath 
		// from ARoot
		public static IXMLDOMNode GetNode(this IXMLDOMNode ANode, string AXPath)
		{
			if (ANode == null)
				return null;
			return ANode.selectSingleNode(AXPath);
		}

		// add element to root
		public static IXMLDOMElement AddElement(this IXMLDOMNode ARoot, string AName, XMLDOMNamespace ANamespace = null)
		{
			if (ARoot == null)
				return null;

			var node = ARoot.ownerDocument;
			// A document node has no ownerDocument, so ARoot itself is used to create the element.
			if (node == null && ARoot.nodeType == DOMNodeType.NODE_DOCUMENT)
			{
				node = ARoot as IXMLDOMDocument;
			}
			IXMLDOMElement elem;
			if (ANamespace == null)
				elem = node?.createNode(DOMNodeType.NODE_ELEMENT, AName, null) as IXMLDOMElement;
			else
			{
				// Namespace mode builds a "prefix:name" element in the given URI.
				elem = node?.createNode(DOMNodeType.NODE_ELEMENT, ANamespace.Prefix + ":" + AName, ANamespace.Uri)
				as IXMLDOMElement;
			}

			// If no element could be created, nothing is appended and null is returned.
			if (elem != null)
				ARoot.appendChild(elem);
			return elem;
		}

		// if node exists return the node 
		// otherwise if right params create xpath and return last part
		// otherwise return null
		// set AClear true to remove childs of last part
		public static IXMLDOMNode GetNodeExt(this IXMLDOMNode ANode, string AXPath, bool createIfMissing = false, bool removeIfPresent = false)
		{
			if (ANode == null)
				return null;
			IXMLDOMNode result = ANode.selectSingleNode(AXPath);
			// An existing match has all its children removed, but its attributes are kept.
			if (removeIfPresent && result != null)
			{
				if (result.hasChildNodes())
				{
					for (int i = result.childNodes.length - 1; i >= 0; i--)
					{
						result.removeChild(result.childNodes[i]);
					}
				}
			}

			if (createIfMissing && result == null)
			{
				// exists no node with AXPath
				// parse xpath and create each element
				// allowed child-xpaths are:
				//  /tag1/tag2/tag3/...
				//  /tag1/tag2[@attr="value"]
				var nodeNames = AXPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
				IXMLDOMNode workingNode = ANode;
				for (int i = 0; i < nodeNames.Length; i++)
				{
					// Each step first reuses an existing child, so only the missing tail of the
					// path is built.
					var tempResult = workingNode.selectSingleNode(nodeNames[i]);
					if (tempResult == null)
					{
						// node doesnt exist, try to create node
						if (Utilities.DeleteFirstStringIf(ref nodeNames[i], "@"))
						{
							// attribute node
							if (i < nodeNames.Length - 1)
							{
								// attribute only allowed at the end
								return null;
							}
							(workingNode as IXMLDOMElement)?.setAttribute(nodeNames[i], "");
							// The new attribute starts empty, and its node is returned so the
							// caller can set the value.
							return workingNode.selectSingleNode("@" + nodeNames[i]);
						}
						// "b[@k='v']" splits into "b", "@k", "'v'" and an empty last entry. That
						// matches the four-part check below, and it sets attribute k to v on the
						// new b.
						var bracketSplit = nodeNames[i].Split('[', '=', ']');

						// filter nonsense
						if (bracketSplit.Length != 0)
						{
							// A step without brackets splits into one part, so only a plain
							// element named after it is created.
							tempResult = workingNode.AddElement(bracketSplit[0]);

							// If the bracket part does not start with @, the method returns null
							// after the element has already been appended.
							if (bracketSplit.Length == 4 && bracketSplit[3].Length == 0)
							{
								// node with attribute, @attrname="attrvalue" 
								if (!Utilities.DeleteFirstStringIf(ref bracketSplit[1], "@"))
									return null;

								(tempResult as IXMLDOMElement)?.setAttribute(bracketSplit[1], bracketSplit[2].Trim('\"', '\''));
							}
						}
					}

					// When a step matched nothing and was not an attribute, this is the new
					// element; otherwise it is the existing match.
					workingNode = tempResult;
				}
				return workingNode;
			}


			return result;
		}

		public static IXMLDOMNode DeleteAttribute(this IXMLDOMNode ANode, string AAttributeName)
		{
			(ANode as IXMLDOMElement)?.removeAttribute(AAttributeName);
			return ANode;
		}

		public static bool DeleteNode(this IXMLDOMNode ANode, string AXPath)
		{
			// The path is first resolved against ANode, so an unmatched path removes nothing.
			var toDel = ANode.GetNode(AXPath);
			if (toDel == null)
				return false;
			var attribName = AXPath;
			// A path beginning with @ is treated as an attribute of ANode and removed by the name
			// after the @.
			if (Utilities.DeleteFirstStringIf(ref attribName, "@"))
			{
				(ANode as IXMLDOMElement)?.removeAttribute(attribName);
				return true;
			}

			if (toDel.nodeType == DOMNodeType.NODE_ATTRIBUTE)
				return (toDel.selectSingleNode("..") as IXMLDOMElement)?.removeAttributeNode((IXMLDOMAttribute)toDel) != null;
			if (toDel.parentNode == null)
				return false;
			toDel.parentNode.removeChild(toDel);
			return true;
		}

		public static bool DeleteElement(this IXMLDOMElement AElement)
		{
			if (AElement?.parentNode == null)
				return false;
			AElement.parentNode.removeChild(AElement);
			return true;
		}

		public static bool DeleteNodes(this IXMLDOMNode ANode, string AXPath)
		{
			var nodeList = (ANode != null) ? ANode.selectNodes(AXPath) : null;
			// Returns false when nothing matches. If anything matched, it returns true even when
			// no match could be removed.
			if (nodeList == null || nodeList.length == 0)
				return false;

			for (int i = 0; i < nodeList.length; i++)
			{
				var node = nodeList[i];
				// Attributes are removed from the owner element found with ".."; any other node is
				// removed from its parent, but only when that parent is an element.
				if ((node.nodeType == DOMNodeType.NODE_ATTRIBUTE ? node.selectSingleNode("..") : node.parentNode) is IXMLDOMElement elem)
				{
					if (node.nodeType == DOMNodeType.NODE_ATTRIBUTE)
					{
						elem.removeAttributeNode(node as IXMLDOMAttribute);
					}
					else
					{
						elem.removeChild(node);
					}
				}
			}
			return true;
		}

		// get node name 
		public static string GetNodeName(this IXMLDOMNode ANode)
		{
			if (ANode == null)
				return null;
			// Null input returns null instead of throwing.
			return ANode.nodeName;
		}

		// get parent node
		public static IXMLDOMNode GetParentNode(this IXMLDOMNode ANode)
		{
			if (ANode == null)
				return null;
			// Null input returns null instead of throwing.
			return ANode.parentNode;
		}
	}
}
