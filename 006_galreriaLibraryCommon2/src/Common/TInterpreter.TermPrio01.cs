/*
 * Applies a chain of postfix operations to a factor: after EvaluateFactor yields a value, the loop
 * keeps applying "[...]" indexing and ":name" functions to it until another token ends the chain.
 * Indexing picks its behaviour from the runtime type of the current value: content provider, list,
 * string-keyed dictionary or null. Named functions either end the chain at once or replace the
 * value and loop again. The parser's preview token is shared state: each branch peeks first and
 * clears the token only when it commits to consuming it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// the Interpreter for FormulaEditor of this Application
    /// </summary>
    public sealed partial class TInterpreter: IInterpreter {   



        /// <summary>
        /// Priority 1 ":function" or  "[i]" "[key]" 
        /// </summary>
        private dynamic EvaluateTermPrio01()
        {
            dynamic result = EvaluateFactor();

            while (true)
            {
                // Checked on every pass, so once indexing or a function yields a string, Boolean
                // or Int32, any following "[" or ":" is left unconsumed for the caller.
                if (result is string)
                    return result;
                if (result is Boolean)
                    return result;

                if (result is Int32)
                    return result;


                // Only peeked here; the default case returns without clearing it, so the caller
                // still sees this token.
                String nextToken = Parser.PreviewToken();

                switch (nextToken)
                {
                    case "[":
                        Parser.ClearPreviewToken();
                        Object obj = null;
                        // The index is a whole subexpression evaluated by EvaluateTermPrio10
                        // before the closing "]" is checked.
                        dynamic s = EvaluateTermPrio10();

                        if (result is IContentProvider)
                        {
                            obj = ((IContentProvider)result).Request(s == null ? null : s.ToString());
                        }
                        else if (result is List<Object>)
                        {
                            var l = (List<Object>)result;
                            // An index that cannot be converted becomes -1 and is reported through
                            // ConvertVariantNotify. An out-of-range index, such as 5 on a
                            // three-element list or -1, leaves obj null instead of throwing.
                            Int32 i = Utilities.ConvertVariant(s, -1, out bool converted);

                            if (!converted)
                            {
                                ConvertVariantNotify(s, typeof(Int32)); // for TRace
                            }

                            if (0 <= i && i < l.Count)
                                obj = l[i];
                        }
                        else if (result is Dictionary<String, Object>)
                        {
                            // Only a string key is accepted; a number such as 3 throws, and so
                            // does a key the dictionary lacks.
                            String key = s as String;

                            var dict = (Dictionary<String, Object>)result;
                            if (key != null)
                            {
                                if (!dict.TryGetValue(key, out obj))
                                    throw new Exception("dictionary doesn't contain key: 'keyname'");
                            }
                            else
                            {
                                throw new Exception("request of dictionary expect a string for key, not: '" + (s == null ? "null" : s.ToString()) + "'");
                            }
                        }
                        else if (result == null)
                        {

                            //special Request
                            if (Parser.PreviewToken() == ":")
                            {
                                // With a null value, "[:expr]" is accepted: the expression after
                                // the colon is parsed so its tokens are consumed, while obj stays
                                // null and the indexed result is null.
                                Parser.ClearPreviewToken();
                                s = EvaluateTermPrio10();
                            }
                        }
                        else
                        {
                            throw new Exception("variable is not a List or ContentProvider: " + GetValueOfVariable(result));
                        }

                        // Every branch that does not throw must be followed by "]".
                        if (!Parser.ClearNextTokenIf("]"))
                            throw new Exception("error on variable or formula: ']' missing");

                        result = obj;

                        // A "^" right after "]" ends the chain, returning the indexed value even
                        // if more "[" or ":" follow.
                        if (Parser.ClearNextTokenIf("^"))
                            return result;

                        continue;

                    case ":":
                        Parser.ClearPreviewToken();
                        String functionName = Parser.PreviewToken();
                        switch (functionName)
                        {
                            case "HasKey":
                                Parser.ClearPreviewToken();

                                // HasKey and GetValue return at once; the other named functions
                                // below replace result and let the loop continue.
                                return EvalFunction_HasKey(result);

                            case "GetValue":
                                Parser.ClearPreviewToken();

                                return EvalFunction_GetValue(result);

                            case "ResultsNode":
                                Parser.ClearPreviewToken();

                                result = EvalFunction_ObjectResultsNode(result);
                                break;

                            case "SetValue":
                                Parser.ClearPreviewToken();

                                result = EvalFunction_SetValue(result);
                                break;
                            case "Select":
                                Parser.ClearPreviewToken();

                                result = EvalFunction_Select(result);
                                break;
                            case "SelectObjects":
                                Parser.ClearPreviewToken();

                                result = EvalFunction_SelectObjects(result);
                                break;
                            case "Results":
                                Parser.ClearPreviewToken();

                                result = EvalFunction_Results(result);
                                break;
                            case "ResultsX":
                                Parser.ClearPreviewToken();

                                result = EvalFunction_ResultsX(result);
                                break;
                            case "Parent":
                                Parser.ClearPreviewToken();

                                result = EvalFunction_Parent(result);
                                break;

                            default:
                                Parser.ClearPreviewToken();

                                // Stays null when no "(" follows the name, so the function is
                                // called without arguments.
                                IReadOnlyDictionary<string, object> methodParams = null;

                                if (Parser.ClearNextTokenIf("("))
                                {
                                    // Arguments are collected by ListOfSubContent into a read-only
                                    // dictionary keyed by name, and the closing ")" is then
                                    // required.
                                    methodParams = ListOfSubContent(() => functionName, true);

                                    if (!Parser.ClearNextTokenIf(")"))
                                        throw new Exception("expecting ')'");
                                }

                                // Lists are handled by EvalListFunctions and IContentProvider2
                                // values by their own Request. Any other value, including null,
                                // throws with the function name and the value's text.
                                if (result is IList<Object> listResult)
                                {
                                    result = EvalListFunctions(listResult, functionName, methodParams);
                                }
                                else if (result is IContentProvider2 contentProvider2Result)
                                    result = contentProvider2Result.Request(functionName, methodParams);
                                else
                                    throw new Exception("function: '" + functionName + "' not found or not applicable for: '" + (result?.ToString() ?? "null") + "'");

                                break;
                        }



                        // Loops back so chains such as value:Parent:Select keep applying to the
                        // new result.
                        continue;

                    default:
                        // Any token other than "[" or ":" ends the chain.
                        return result;
                }
            }
        }


    }

}
