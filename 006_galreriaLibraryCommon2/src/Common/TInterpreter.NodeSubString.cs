/*
 * Implements two built-in interpreter functions, Node and SubString. Each reads its named
 * arguments through ListOfSubContent and FluentInterface.GetValue. Node takes a source that may be
 * an XML node, a node list, an MSXML node or a List<object>. For a single node it can select a
 * child by name, for a list it picks an element by index, and otherwise it returns the "default"
 * argument. SubString cuts a string by start and length, logging and returning null when any
 * argument has the wrong type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX;
using System.IO.Compression;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public sealed partial class TInterpreter : IInterpreter
    {
        private object EvalFunction_Node()
        {
            int index = Int32.MinValue;
            string childNodeName = "";
            XmlNode nodeOrn = null;
            IXMLDOMNode nodeO = null;
            XmlNodeList nodeL = null;
            List<object> listL = null;
            IReadOnlyDictionary<string, dynamic> funcArgs = ListOfSubContent(() => "function: 'Node(...)' failed, can not evaluate content", false);
            dynamic source = FluentInterface.GetValue(funcArgs, "source", "");

            if (source is XmlNode)
            {
                nodeOrn = source as XmlNode;
            }

            if (source is XmlNodeList)
            {
                nodeL = source as XmlNodeList;
            }

            // These checks are not exclusive, so a source that is both an XmlNode and an
            // IRootNodeElement ends up using its RootNode.
            if (source is IRootNodeElement)
            {
                nodeOrn = (source as IRootNodeElement).RootNode;
            }

            if (source is IXMLDOMNode) {
                nodeO = source as IXMLDOMNode;
            }

            if (source is TMsXMLProvider) {
                nodeO = (source as TMsXMLProvider).Source;
            }

            if (source is List<object>)
            {
                listL = source as List<object>;
            }
            childNodeName = FluentInterface.GetValue(funcArgs, "select", "");

            // The source variable is reused to hold the index argument, and -1 is its default.
            source = FluentInterface.GetValue(funcArgs, "index", -1);

            if (source is Int32) index = source ;

            // An unparseable string leaves index at Int32.MinValue, as does any other non-null
            // type such as a long, which triggers the exception below.
            if (source is string) index = Utilities.TryParseInt(source, Int32.MinValue);

            // A null index passes this check with index still at Int32.MinValue, so no list lookup
            // matches and the default is returned.
            if (source != null && index == Int32.MinValue)
            {
                throw new Exception(
                    "function: 'Node(..." +
                    this.Parser.FormulaExpressionExt +
                    " ...)' failed, can not evaluate content (index is not an integer)");
            }

            // The order sets the priority: XmlNode, then MSXML node, then XmlNodeList, then
            // List<object>. "select" applies only to single nodes and "index" only to lists.
            if (nodeOrn != null)
            {
                if (childNodeName != null && childNodeName.Length > 0)
                {
                    return nodeOrn.GetNode(childNodeName);
                }
                return nodeOrn;
            }
            if (nodeO != null)
            {
                if (childNodeName != null && childNodeName.Length > 0)
                {
                    return nodeO.GetNode(childNodeName);
                }
                return nodeO;
            }
            // An index outside the list, for example 5 on a three-element list, falls through to
            // the default.
            if (nodeL != null && index > -1 && index < nodeL.Count)
            {
                return nodeL[index];
            }
            if (listL != null && index > -1 && index < listL.Count)
            {
                return listL[index];
            }
            return FluentInterface.GetValue(funcArgs, "default", null);
        }

        private object EvalFunction_SubString()
        {
            var funcArgs = ListOfSubContent(() => "function: 'SubString(...)' failed, can not evaluate content", false);
            var content = FluentInterface.GetValue(funcArgs, "content", null);
            // Both default to 0, so omitting length yields an empty string. Only boxed Int32
            // values are accepted.
            var startIndex = FluentInterface.GetValue(funcArgs, "startIndex", 0);
            var length = FluentInterface.GetValue(funcArgs, "length", 0); int i;

            string s = content as string;
            if (s != null)
            {
                if (startIndex is Int32)
                {
                    var x = (Int32)startIndex;
                    if (length is Int32)
                    {
                        i = (Int32)length;
                        // For "hello" with x=1 and i=3 this returns "ell". A negative value or a
                        // range past the end makes Substring throw, and that exception is not
                        // caught here.
                        return s.Substring(x, i);
                    }
                    else
                    {
                        Logger?.Error("function: SubString(...): invalid parameter: '" + (length?.ToString() ?? "null") 
                            + "' , for 'length' ");
                    }
                }
                else
                {
                    Logger?.Error("function: SubString(...): invalid parameter: '" + (startIndex?.ToString() ?? "null")
                        + "' , for 'startIndex' ");
                }
            }
            else
            {
                Logger?.Error("function: SubString(...): invalid parameter: '" + (content?.ToString() ?? "null")
                    + "' , for 'content' ");
            }
            // Reached only after one of the errors above has been logged.
            return null;
        }
    }
}
