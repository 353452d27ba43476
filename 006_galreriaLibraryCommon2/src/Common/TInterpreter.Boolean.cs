/*
 * Converts the value of a Boolean(...) expression to a truth value, using an optional "default"
 * parameter when the term evaluates to null. XML nodes and root-node elements are reduced to their
 * value at "." first, and strings map to true only for "yes" or "true".
 */
using System;
using System.Xml;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    //#############################################################################
    // Class TInterpreter
    //#############################################################################
    public sealed partial class TInterpreter : IInterpreter
    {
        private object EvalFunction_Boolean()
        {
            var result = this.EvaluateTermPrio10();
            //=======================================================
            //- Boolean expression
            //- Parameters: default
            //- Returns: dynamic
            //_______________________________________________________
            var parameter = this.ListOfSubContent(() => "function: 'Boolean(...)' failed, can not evaluate content", false);
            var defaultValue = false;
            // A bool default is used as is. A string default becomes true only for "yes" or
            // "true". Any other type leaves false.
            dynamic defaultValueParameter = parameter.GetValue("default", (object)false);
            if (defaultValueParameter is bool)
                defaultValue = defaultValueParameter;
            if (defaultValueParameter is string)
                defaultValue = defaultValueParameter.Equals("yes") || defaultValueParameter.Equals("true");

            if (result == null)
                return defaultValue;

            // Node values can fall through to the string check below, so these conversions must
            // stay above it.
            if (result is XmlNode)
                result = XmlDocumentExtension.GetValue(result, ".", defaultValue);

            if (result is IRootNodeElement)
                result = ((IRootNodeElement)result).RootNode.GetValue(".", defaultValue);

            // Matching is case-sensitive, so "True" or "YES" gives false.
            if (result is string)
            {
                var res = (string)result;
                result = (res.Equals("yes") || res.Equals("true"));
            }
            // Other non-null results, such as numbers, are returned unchanged.
            return result;
        }

    }
}
