/*
 * Wraps System.Xml access: load and save return the exception (null on success) instead of
 * throwing, readers fall back to a default when a node or attribute is missing, and writers create
 * elements and set text or attributes in invariant formats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// The access of <see cref="DOMDocumentExtension"/> for System.Xml documents.
	/// </summary>
	public static class XmlDocumentExtension
	{
		public static Exception LoadXmlEx(this XmlDocument ADocument, string AXml)
		{
			try
			{
				ADocument.LoadXml(AXml);
				return null;
			}
			catch (Exception e)
			{
				return e;
			}
		}

		public static Exception SaveEx(this XmlDocument ADocument, string AFileName)
		{
			try
			{
				ADocument.Save(AFileName);
				return null;
			}
			catch (Exception e)
			{
				return e;
			}
		}

		public static XmlNode GetNode(this XmlNode ANode, string AXPath)
		{
			return ANode?.SelectSingleNode(AXPath);
		}

		public static IList<XmlNode> GetNodes(this XmlNode ANode, string AXPath)
		{
			// Copies the matches into a list, empty rather than null when ANode is null.
			return ANode?.SelectNodes(AXPath)?.Cast<XmlNode>().ToList() ?? new List<XmlNode>();
		}

		public static T GetAttributeValue<T>(this XmlNode ANode, string AAttributeName, T ADefault)
		{
			var attribute = ANode?.Attributes?[AAttributeName];
			return attribute == null ? ADefault : Utilities.ConvertVariant(attribute.Value, ADefault, out bool _);
		}

		public static string GetValue(this XmlNode ANode, string AXPath, string ADefault = "")
		{
			return ANode.GetValue<string>(AXPath, ADefault);
		}

		public static T GetValue<T>(this XmlNode ANode, string AXPath, T ADefault)
		{
			var node = ANode?.SelectSingleNode(AXPath);
			// Only the first node matching the XPath counts, and its whole InnerText is converted,
			// nested text included.
			return node == null ? ADefault : Utilities.ConvertVariant(node.InnerText, ADefault, out bool _);
		}

		public static XmlNode SetValue(this XmlNode ANode, string AValue)
		{
			if (ANode != null)
				ANode.InnerText = AValue;
			return ANode;
		}

		public static XmlNode SetAttributeValue(this XmlNode ANode, string AAttributeName, string AValue)
		{
			// A null value removes the attribute; a node that is not an element is returned
			// unchanged.
			if (AValue == null)
				(ANode as XmlElement)?.RemoveAttribute(AAttributeName);
			else
				(ANode as XmlElement)?.SetAttribute(AAttributeName, AValue);
			return ANode;
		}

		public static XmlNode SetAttributeValue(this XmlNode ANode, string AAttributeName, bool AValue)
		{
			return ANode.SetAttributeValue(AAttributeName, AValue ? "yes" : "no");
		}

		public static XmlNode SetAttributeValue(this XmlNode ANode, string AAttributeName, int AValue)
		{
			return ANode.SetAttributeValue(AAttributeName, AValue.ToString(CultureInfo.InvariantCulture));
		}

		public static XmlNode SetAttributeValue(this XmlNode ANode, string AAttributeName, double AValue)
		{
			// NaN removes the attribute; other values get up to 15 decimals without trailing zeros
			// or exponent, so 2.50 becomes "2.5" and 1e-20 becomes "0".
			return ANode.SetAttributeValue(AAttributeName, double.IsNaN(AValue) ? null : AValue.ToString("0.###############", CultureInfo.InvariantCulture));
		}

		public static XmlElement AddElement(this XmlNode ARoot, string AName, string ANamespaceURI = null)
		{
			// A document has no OwnerDocument, so it serves as its own factory for the new
			// element.
			var document = ARoot as XmlDocument ?? ARoot?.OwnerDocument;
			return (XmlElement)ARoot?.AppendChild(document.CreateElement(AName, ANamespaceURI ?? string.Empty));
		}

		public static XmlElement CreateChild(this XmlNode ARoot, string AName)
		{
			// Taking the parent's namespace keeps the child in it; AddElement alone defaults to no
			// namespace.
			return ARoot.AddElement(AName, ARoot.NamespaceURI);
		}
	}
}
