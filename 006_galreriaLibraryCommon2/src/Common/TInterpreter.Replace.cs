/*
 * Evaluates a Replace(...) call by reading three named arguments, checking that each is a string,
 * and replacing every occurrence of oldValue in content with newValue.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media.Media3D;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public sealed partial class TInterpreter : IInterpreter
    {
        private object EvalFunction_Replace()
        {
            var jaggedArguments = ListOfSubContent
            (
                () => "function: 'Replace(...)' failed, can not evaluate content", false
            );

            // Each argument is looked up by name with null as the fallback, so an argument that
            // yields null fails the string checks below.
            var content = FluentInterface.GetValue<string, object>(jaggedArguments, "content", null);

            var oldValue = FluentInterface.GetValue<string, object>(jaggedArguments, "oldValue", null);

            var newValue = FluentInterface.GetValue<string, object>(jaggedArguments, "newValue", null);

            // Checks run in order content, oldValue, newValue; the first non-string is logged and
            // the call returns null instead of throwing.
            if (!(content is string text))
            {
                Logger?.Error($"function: Replace(...): invalid parameter: '{content?.ToString() ?? "null"}' , for 'content' ");
                return null;
            }

            if (!(oldValue is string oldValueText))
            {
                Logger?.Error($"function: Replace(...): invalid parameter: '{oldValue?.ToString() ?? "null"}' , for 'oldValue' ");
                return null;
            }

            if (!(newValue is string newValueText))
            {
                Logger?.Error($"function: Replace(...): invalid parameter: '{newValue?.ToString() ?? "null"}' , for 'newValue' ");
                return null;
            }

            // An empty oldValue makes string.Replace throw ArgumentException; otherwise all
            // matches are replaced, e.g. "a-b-c" with "-" and "+" gives "a+b+c".
            return text.Replace(oldValueText, newValueText);
        }
    }
}
