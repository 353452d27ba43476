/*
 * Implements two built-in functions of the interpreter's expression language. Double evaluates one
 * term and returns it at once if it is already a double. Otherwise it reads an optional default
 * from the sub-content list and converts ints, XML nodes, root-node elements and strings with the
 * invariant culture, falling back to that default. String always throws.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Интерпретируемый язык для использования в строках "lang-string"  @"(<![CDATA[...]]>|<.[^#<>]*>)*"
    /// </summary>
    sealed public partial class TInterpreter : IInterpreter
    {
        /// <summary>
        /// converts the value into a 'double', falls back to the default value
        /// {{ Double }}( {{ default: }} DEFAULT {{ , }} VALUE )
        /// </summary>
        private Object EvalFunction_Double()
        {
            // A term that is already a double returns here, before any default is read or parsed.
            Object valueT = EvaluateTermPrio10();
            if (valueT is Double )
                return valueT;
            
            var subContent = ListOfSubContent(()=> "function: 'Double(...)' failed, can not evaluate content");
            var value = Double.NaN;
            // The 'is var' pattern matches any value, including null, so this block always runs. A
            // null or other-typed default leaves value at NaN.
            if (subContent.GetValue("default", Double.NaN) is var defaultValue)
            {
                // Example: a string default '2.5' parses to 2.5, an int 3 becomes 3.0, and '2,5'
                // fails the invariant Float parse and throws.
                if (defaultValue is Double )
                    value = (Double) defaultValue;
                else if (defaultValue is int)
                    value = (Double)(int)defaultValue;
                else if (defaultValue is string)
                   if (Double.TryParse((string)defaultValue, NumberStyles.Float, CultureInfo.InvariantCulture ,out value) == false)
                        throw new Exception("function: 'Double(... default:' " + defaultValue + "'...)' failed, can not convert 'string' default content into a 'double'");
            }

            // A null term yields the default, which is NaN when none was given.
            if (valueT == null)
                return value;

            else if (valueT is int)
                return (Double)(int)valueT;

            else if (valueT is XmlNode)
                return ((XmlNode)valueT).GetValue(".", value);

            else if (valueT is IRootNodeElement)
                return ((IRootNodeElement)valueT).RootNode.GetValue(".", value);

            else if (valueT is string)
                if (Double.TryParse((string)valueT, NumberStyles.Float, CultureInfo.InvariantCulture, out Double result) == true)
                    return result;
                else 
                    Logger?.Warn("function: 'Double(...'" + valueT + "'...)' failed, can not convert 'string' content into a 'double'");

            // Unparsable strings (after the warning) and unlisted term types such as a bool both
            // end here with the default.
            return value;
        }

        /// <summary>
        /// replaced by 'Format', always fails
        /// </summary>
        private Object EvalFunction_String()
        {
            // Always throws, so any expression calling String(...) fails when it is evaluated.
            throw new Exception("sollte mit Format ersetzt werden {9011A4D5-D160-48A0-AFDC-2EF9E56EE4FD}");
        }
    }
}
