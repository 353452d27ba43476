using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public sealed partial class TInterpreter : IInterpreter
    {
        #region Functions

        /// <summary>
        /// IsNaN(x) -> logical value
        /// <para>
        /// <br/>
        /// Notes:
        /// <br/>
        /// x: XmlNode or IRootNodeElement or null or String or List of object or short or int or long or ushort or uint or ulong or double
        /// <br/>
        /// Checks and returns whether x is nan.
        /// <br/>
        /// Also, returns true for XmlNode, IRootNodeElement, null, List of object and for no argument.
        /// </para>
        /// </summary>
        private object EvalFunction_IsNaN()
        {
            // IsNaN()
            if (Parser.PreviewToken() != ")")
            {
                object x = EvaluateTermPrio10();
                // IsNaN(Xml)
                if (x is XmlNode)
                {
                    return true;
                }
                if (x is IRootNodeElement)
                {
                    return true;
                }
                // IsNaN(undefined)
                if (x == null)
                {
                    return true;
                }
                // IsNaN(s)
                if (x is string)
                {
                    string s = (string)x;
                    // Strings are parsed with the invariant culture, so "1.5" parses but "1,5"
                    // does not. Any text that fails to parse counts as NaN; parsed text is NaN
                    // only when its value is.
                    return double.TryParse(
                        s, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double y) ?
                        CommonMath.IsNaN(y) : true;
                }
                // IsNaN(l)
                if (x is List<object>)
                {
                    return true;
                }
                // IsNaN(i)
                if (x is short || x is int || x is long)
                {
                    // Integer values of any width are never NaN.
                    return false;
                }
                // IsNaN(u)
                if (x is ushort || x is uint || x is ulong)
                {
                    return false;
                }
                // IsNaN(d)
                if (x is double d)
                {
                    return double.IsNaN(d);
                }
                // Error!
                throw new Exception(
                    @"function: 'IsNaN(..."
                    + (x?.ToString() ?? "'null'")
                    + " ...)' failed, '"
                    + x.GetType()
                    + "' is not expected");
            }
            // With no argument the result is true. The ")" was only previewed, not consumed, so it
            // is left for the caller.
            return true;
        }

        /// <summary>
        /// Length(x) -> integer
        /// <para>
        /// <br/>
        /// Returns the number of elements of a list or sequence, or the length of a string.
        /// <br/>
        /// Returns 0 for null and for no argument.
        /// </para>
        /// </summary>
        private object EvalFunction_Length()
        {
            // Length()
            if (Parser.PreviewToken() != ")")
            {
                object a = EvaluateTermPrio10();
                // The list test runs first, so a value that is both an IList and an ICount is
                // counted through IList.Count.
                if (a is IList<object> b)
                {
                    return b.Count;
                }
                if (a == null)
                {
                    return 0;
                }
                if (a is string c)
                {
                    return c.Length;
                }
                // ICount covers sequences that are not IList<object>.
                if (a is ICount d)
                {
                    return d.Count();
                }
                // Error!
                throw new Exception(
                    @"function: 'Length(..."
                    + (a?.ToString() ?? "'null'")
                    + " ...)' failed, expecting null, string or a sequence");
            }
            // Default
            return 0;
        }

        /// <summary>
        /// NodeName(fob) -> XmlNode name as String.
        /// <para>
        /// <br/>
        /// Returns the name of fob node, as String.
        /// <br/>
        /// Notes:
        /// <br/>
        /// fob: XmlNode or FormatObject
        /// </para>
        /// </summary>
        private object EvalFunction_NodeName()
        {
            // NodeName(?)
            object x = EvaluateTermPrio10();
            // Unlike IsNaN and Length, this method never previews for ")", so an argument is
            // always evaluated.
            if (x is XmlNode xmlNode)
            {
                return xmlNode.Name;
            }
            if (x is IRootNodeElement irne)
            {
                // An IRootNodeElement reports the name of its RootNode.
                return irne.RootNode.Name;
            }
            // A null argument yields null instead of an error.
            if (x == null)
            {
                // Ignore
                return null;
            }
            // Error!
            throw new Exception(
                    @"function: 'Name(..."
                    + (x?.ToString() ?? "'null'")
                    + " ...)' failed, expecting XmlNode");
        }

        #endregion
    }
}
