/*
 * Implements interpreter functions that act on a value already in hand: setting a value in an XML
 * node, looking up a dictionary key with a fallback, selecting by path over XML providers and
 * object collections, and reading an object's results or parent. SetValue, GetValue, Select and
 * SelectObjects consume '(' from Parser, read their arguments, then require ')', throwing when
 * either parenthesis is missing. Wrong argument types are logged through Logger, when one is set,
 * and yield null instead of throwing. Results, ResultsX and Parent read no tokens.
 */
using System;
using System.Collections.Generic;
using System.Xml;


namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public sealed partial class TInterpreter
    {
        /// <summary>
        /// Resolves the select path against the source node and writes content into the resolved
        /// node, returning that node, or null on any failure.
        /// </summary>
        private object? EvalFunction_SetValue(object? ASource)
        {
            if (Parser.ClearNextTokenIf(@"(") == false)
            {
                throw new Exception(@"expecting '('");
            }

            // AllowFirstUnNamed lets the first argument be given without a name.
            IReadOnlyDictionary<string, object?> content = ListOfSubContent(() => $@"node-function: 'SetValue(...)' failed, can not evaluate content", AllowFirstUnNamed: true);

            object? _select = content.GetValue(@"select", @"");
            object? _content = content.GetValue(@"content", @"");
            string s_select;
            switch (_select)
            {
                case string s_:
                    s_select = s_;
                    break;

                default:
                    Logger?.Error($@"node-function: 'SetValue(...)' failed, expect a <string> for select, value of select is: {_select ?? @"null"}' - should be a string )");
                    // Returning here skips the ')' check below, so the closing parenthesis is left
                    // unconsumed in the parser.
                    return null;
            }
            string s_content;
            switch (_content)
            {
                case string s_:
                    s_content = s_;
                    break;

                default:
                    Logger?.Error($@"node-function: 'SetValue(...)' failed, expect a <string> for content, value of content is: {_content ?? @"null"}' - should be a string )");
                    return null;
            }

            if (Parser.ClearNextTokenIf(@")") == false)
            {
                throw new Exception(@"expecting ')'");
            }
            // Any exception from path resolution or writing is logged and turned into null. A
            // source that is neither an XmlNode nor an IRootNodeElement falls through to null.
            try
            {
                switch (ASource)
                {
                    case XmlNode p:
                        var n1 = p.GetNode(s_select);
                        n1.SetValue(s_content);
                        return n1;

                    // For root-node elements the path is resolved from RootNode rather than from
                    // the source itself.
                    case IRootNodeElement p:
                        var n2 = p.RootNode.GetNode(s_select);
                        n2.SetValue(s_content);
                        return n2;
                }
            }
            catch (Exception)
            {
                Logger?.Error($@"node-function: 'SetValue(...)' failed ");
            }
            return null;
        }

        /// <summary>
        /// Looks up the key argument in the source dictionary and returns the stored value; when
        /// the key is absent it returns the default argument. For a source holding "a" mapped to 1,
        /// key "a" returns 1 and key "b" returns whatever default evaluated to.
        /// </summary>
        private object? EvalFunction_GetValue(Dictionary<string, object?> ASource)
        {
            if (Parser.ClearNextTokenIf(@"(") == false)
            {
                throw new Exception(@"expecting '('");
            }

            IReadOnlyDictionary<string, object?> content = ListOfSubContent(() => $@"dictionary-function: 'HasKey(...)' failed, can not evaluate content", AllowFirstUnNamed: true);

            // Unlike SetValue, the closing parenthesis is consumed before the argument type is
            // checked, so a non-string key still leaves the parser past ')'.
            if (Parser.ClearNextTokenIf(@")") == false)
            {
                throw new Exception(@"expecting ')'");
            }

            object? _value = content.GetValue(@"key", null);

            switch (_value)
            {
                case string s:
                {
                    if (ASource.TryGetValue(s, out object? value))
                    {
                        return value;
                    }
                    return content.GetValue(@"default", null);
                }

                default:
                    Logger?.Error($@"dictionary-function: 'HasKey(...)' failed, expect a <string> for key, value of key is: {_value ?? @"null"}' - should be a list )");
                    return null;
            }
        }

        /// <summary>
        /// Resolves the path argument against the provider's Source and wraps the resulting node in
        /// a new provider of the same kind as the source. A missing or empty path, a non-string
        /// path, or an unsupported source yields null.
        /// </summary>
        private object? EvalFunction_Select(object ASource)
        {
            if (Parser.ClearNextTokenIf(@"(") == false)
            {
                throw new Exception(@"expecting '('");
            }

            // AllowFirstUnNamed is false, so path must be passed by name.
            IReadOnlyDictionary<string, object?> content = ListOfSubContent(() => $@"dictionary-function: 'Concate(...)' failed, can not evaluate content", AllowFirstUnNamed: false);

            if (Parser.ClearNextTokenIf(@")") == false)
            {
                throw new Exception(@"expecting ')'");
            }

            string? _nodeSelect = content.GetValue(@"path", null) as string;

            switch (ASource)
            {
                case TMsXMLProvider p:
                {
                    if (string.IsNullOrEmpty(_nodeSelect) == false)
                    {
                        var node = p.Source.GetNode(_nodeSelect!);
                        return new TMsXMLProvider(node);
                    }
                    break;
                }

                case TXmlProvider p:
                {
                    if (string.IsNullOrEmpty(_nodeSelect) == false)
                    {
                        var node = p.Source.GetNode(_nodeSelect!);
                        return new TXmlProvider(node);
                    }
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// Always returns a list, never null; it stays empty when the argument is not a string or
        /// the source implements neither interface.
        /// </summary>
        private object? EvalFunction_SelectObjects(object ASource)
        {
            List<object> values = [];
            if (Parser.ClearNextTokenIf(@"(") == false)
            {
                throw new Exception(@"expecting '('");
            }
            // The single argument is evaluated directly with EvaluateTermPrio10 instead of
            // ListOfSubContent, so it is positional.
            switch (EvaluateTermPrio10())
            {
                case string _path:
                {
                    if (ASource is IWorkpieceNX workpiece)
                    {
                        var value_s = workpiece.SelectObjects(_path);
                        for (int n = 0; n < value_s.Length; n++)
                        {
                            values.Add(value_s[n]);
                        }
                    }

                    // This is not an else branch: a source implementing both interfaces
                    // contributes both result sets, workpiece matches first.
                    if (ASource is IObjectsNX objects)
                    {
                        var value_s = objects.SelectObjects(_path);
                        for (int n = 0; n < value_s.Length; n++)
                        {
                            values.Add(value_s[n]);
                        }
                    }
                    break;
                }
            }
            if (Parser.ClearNextTokenIf(@")") == false)
            {
                throw new Exception(@"expecting ')'");
            }
            return values;
        }

        /// <summary>
        /// Wraps the object's ResultsNode in a TMsXMLProvider so provider-based functions such as
        /// Select can work on it.
        /// </summary>
        private object? EvalFunction_Results(object ASource)
        {
            switch (ASource)
            {
                case IObjectNX p:
                {
                    return new TMsXMLProvider(p.ResultsNode);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the ResultsNode converted by ConvertToXmlNode, unwrapped, instead of a provider.
        /// </summary>
        private object? EvalFunction_ResultsX(object ASource)
        {
            switch (ASource)
            {
                case IObjectNX p:
                {
                    return p.ResultsNode.ConvertToXmlNode();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the object's Parent, or null for any source that is not an IObjectNX.
        /// </summary>
        private object? EvalFunction_Parent(object ASource)
        {
            switch (ASource)
            {
                case IObjectNX p:
                {
                    return p.Parent;
                }
            }
            return null;
        }
    }
}
