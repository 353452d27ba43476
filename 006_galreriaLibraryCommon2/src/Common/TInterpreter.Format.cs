/*
 * Evaluates two interpreter functions: Format, which reads named arguments, unwraps XML or content
 * wrappers to a plain value and converts it by a format provider or a built-in format name, and
 * HasKey, which tests whether a string key exists in a given dictionary. Both read their arguments
 * through ListOfSubContent and report a bad argument through the optional Logger, returning a
 * fallback instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Xml;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public sealed partial class TInterpreter: IInterpreter
    {
        #region Function-Evaluation
        private object EvalFunction_Format()
        {
            // ReSharper disable once JoinDeclarationAndInitializer
            bool ok, ok2;
            var sources = this.ListOfSubContent(() => "function: 'Format(...)' failed, can not evaluate content");
            dynamic value = sources.GetValue("content", (object)null);
            dynamic format = sources.GetValue("format", (object)"string");
            dynamic defaultValue = sources.GetValue("default", (object)null);
            // A missing content argument returns the default, which is itself null unless a
            // "default" argument was given.
            if (value == null)
                return defaultValue;
            // Each unwrapping test sees the result of the previous one, so the order of these
            // checks decides which wrapper is peeled first.
            if (value is XmlNode xmlNode)
                value = xmlNode.GetValue(".", null);
            if (value is IRootNodeElement columnElement) 
                value = columnElement.RootNode.GetValue(".", null);
            if (value is MSXML2.IXMLDOMNode domNode) 
                value = domNode.GetValue(".", "");
            if (value is IContent content)
                value = content.Value;
            // A format provider object takes precedence over format names and receives the default
            // to apply itself.
            if (format is IFormatProvider formatProvider)
                return formatProvider.FormatValue(value, defaultValue);
            if (format is string formatName)
            {
                switch (formatName)
                {
                    case "string":
                        return value.ToString();
                    case "integer":
                        // The conversion result is returned even when it fails;
                        // ConvertVariantNotify only reports the failure, with 0 passed as the
                        // fallback.
                        var intValue = (int)Utilities.ConvertVariant(value, 0, out ok);
                        if (!ok)
                            ConvertVariantNotify(value?.GetType(), typeof(int));
                        return intValue;
                    case "uint":
                        var uintValue = (uint)Utilities.ConvertVariant(value, 0u, out ok2);
                        if (!ok2)
                            ConvertVariantNotify(value?.GetType(), typeof(uint));
                        return uintValue;
                    // An unknown format name is logged and yields the default.
                    default:
                        this.Logger?.Error("funktion 'Format(...):' unknown build-in format: '" + formatName + "'");
                        return defaultValue;
                }
            }
            // Reached when format is neither a provider nor a string, for example a number.
            this.Logger?.Error("function: 'Format(...)' failed, can not evaluate content (invalid parameter for slot '" + (format?.ToString() ?? "null") + "' )");
            return defaultValue;
        }

        private object EvalFunction_HasKey(Dictionary<string, object> ASource)
        {
            // HasKey consumes its own parentheses, and a missing one throws rather than being
            // logged.
            if (!this.Parser.ClearNextTokenIf("("))
                throw new Exception("expecting '('");
            var sources = this.ListOfSubContent(() => "dictionary-function: 'HasKey(...)' failed, can not evaluate content");
            if (!this.Parser.ClearNextTokenIf(")"))
                throw new Exception("expecting ')'");
            dynamic key = sources.GetValue("key", (object)null);
            // Only a string key is looked up; any other key, including null, is logged and yields
            // false.
            if (key is string skey)
                return ASource.ContainsKey(skey);
            else
                this.Logger?.Error("dictionary-function: 'HasKey(...)' failed, expect a <string> for key, value of key is: " + (key?.ToString() ?? "null") + "' - should be a list )");
            return false;
        }

        #endregion
    }
}
