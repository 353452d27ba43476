/*
 * Implements several built-in functions of TInterpreter, each taking its argument from the parser
 * and returning a value to the evaluator. IsVariableDefined and IsParameterDefined look up a
 * string name in VariableCache: the first searches every list in the cache, the second only the
 * topmost parameter list. VarietiesOf collects variables for a suffix ending in '?'. Logger writes
 * a debug message and returns an optional value, and Text passes the raw text up to the matching
 * clamp to GetText.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public sealed partial class TInterpreter : IInterpreter
    {
        #region EvalFunction

        object EvalFunction_IsVariableDefined()
        {
            var parameter = EvaluateTermPrio10();

            if (parameter is string variableName)
            {
                // The name counts as defined if any list in the cache holds it. A non-string
                // argument is logged and yields false instead of throwing.
                return VariableCache.Any(item => item.GetVariable(variableName) != null);
            }

            this.Logger?.Error("function: 'IsVariableDefined' failed, invalid parameter: '" + (parameter?.ToString() ?? "'null'") + "' - type should be string");
            return false;
        }

        object EvalFunction_IsParameterDefined()
        {
            var parameter = EvaluateTermPrio10();

            if (parameter is string variableName)
            {
                // If there is no topmost parameter list, control falls through to the error log
                // and false is returned, just as for a non-string argument.
                var list = VariableCache.TopmostParameterList;
                if (list != null)
                {
                    return list.GetVariable(variableName) != null;
                }
            }

            this.Logger?.Error("function: 'IsParameterDefined' faild invalid parameter: '" + (parameter?.ToString() ?? "null") + "' ");
            return false;
        }

        object EvalFunction_VarietiesOf()
        {
            var parameter = EvaluateTermPrio10();
            if (parameter is string suffix)
            {
                // Unlike the two IsDefined functions, invalid input here throws instead of
                // returning false.
                if (!suffix.EndsWith("?"))
                {
                    throw new Exception("function: 'VarietiesOf' faild invalid parameter: '" + (suffix ?? "null") + " does not end with '?'");
                }
                var resultList = new List<object>();

                VariableCache.CollectAllVariablesVarietiesOf(resultList, suffix);

                return resultList;
            }
            throw new Exception((string)("function: 'VarietiesOf' faild invalid parameter: '" + (parameter?.ToString() ?? "null") + "'"));
        }

        object EvalFunction_Logger()
        {
            var parameter = ListOfSubContent(() => "function: 'Logger(...)' failed, can not evaluate content", true);

            // The unnamed entry is read first. If it is empty, the entry named 'message' is used
            // instead.
            if (parameter.GetValue("", (object)"") is string message)
            {
                if (message.IsNullOrEmpty())
                {
                    message = parameter.GetValue("message", (object)"") as string;
                }
                if (message == null)
                {
                    throw new Exception("function: 'Logger' failed, invalid parameter: 'message' is null");
                }
                this.Logger?.Debug("report message: " + message);
            }
            else
            {
                throw new Exception("function: 'Logger' failed, invalid parameter: 'message' is not a string");
            }

            // The entry named 'return' becomes the function result, with null given as the
            // default.
            return parameter.GetValue("return", (object)null);
        }

        object EvalFunction_Text()
        {
            var text = Parser.GetNextStringToMatchingClamp();

            return GetText(text);
        }
        #endregion
    }
}
