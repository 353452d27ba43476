/*
 * Expands brace-delimited inserts in a text by evaluating each one as an expression and splicing
 * in its string form, renders "$" variables as strings, and evaluates XQuery-style
 * for/let/where/return and if/then/else constructs plus a DistinctValues function. The expression
 * methods share two pieces of state: the parser's token position and the variable cache, which
 * they use as a stack. Each for or let pushes its variable, evaluates the rest of the expression
 * recursively, then pops it. A for loop rewinds the token position so the same body tokens are
 * parsed again for every item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Contexts;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Xml.XPath;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public sealed partial class TInterpreter : IInterpreter
    {

        #region private static fields

        private static readonly char[] _DelimitersChars = new char[]
        {
            ':',
            ';',
            '+',
            '-',
            '*',
            '/',
            ' ',
            '=',
            '<',
            '>',
            '(',
            ')',
            '[',
            ']',
            '!',
            '|',
            '^',
            '\'',
            '\r',
            '\n',
            '$',
            '{',  // for string insertions ($Variable) and ({%expression%})
            '}'
        };
        private static readonly char[] _TrimChars = new char[]
        {
            ' ',
            '\t',
            '\r',
            '\n'
        };
        #endregion

        #region private fields

        private static uint FID = 0;

        #endregion fileds

        #region evaluation functions

        /// <summary>
        /// Keeps the first occurrence of each element in order, comparing with List.Contains
        /// (Equals), so [1, 2, 1, 3] yields [1, 2, 3]; each check scans the result so far, making
        /// the pass quadratic.
        /// </summary>
        private object EvalFunction_DistinctValues()
        {
            List<object> lResult = new List<object>();
            var lList = this.EvaluateTermPrio10() as List<object>;
            if (lList is not null)
            {
                foreach (var item in lList)
                {
                    if (!lResult.Contains(item))
                        lResult.Add(item);
                }

                return lResult;
            }

            // Reached for a null result and for any result that is not a List<object>, including
            // other IEnumerable types that the for clause would accept.
            throw new Exception("function: 'DistinctValues(...)'failed, it works with lists only");
        }

        /// <summary>
        /// FLWOR-Expr = For-Let-Where-order-Return-Expression
        /// 
        /// for $b at $i in book , la __for {var, seq}
        /// let x = 1+X(y) -> var
        /// where price>40, filters item in sequence
        ///</summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private object XQ_FLWORExpr()
        {
            // Each clause consumes its own tokens and then calls this method again for the
            // remainder, so a for followed by a let and a return nests into a for, then a let,
            // then the final where/return branch.
            if (this.Parser.ClearNextTokenIf("for"))
            {   // "for" NAME "in" XQ-Term {"," XQ-Term...} "return" Expr

                // NAME for for-loop variable
                var lVarName = this.Parser.GetNextToken();

                // get keyword "in"
                if (!this.Parser.ClearNextTokenIf("in"))
                {
                    throw new Exception("function: 'for ...' expect 'in'");
                }

                // get "sequence" to iterate over
                var lSeq = this.EvaluateTermPrio10();

                // allow lSeq Value as IEnumerable besides list 
                var lEn = lSeq as IEnumerable;

                // convert IEnumerable to List
                if (lEn != null)
                {
                    // Copying any IEnumerable into a List<object> lets arrays and other
                    // collections be iterated; a string is enumerable too and so becomes a list of
                    // its characters.
                    var lList = new List<object>();
                    foreach (var aObject in lEn)
                    {
                        lList.Add(aObject);
                    }
                    lSeq = lList;
                }

                // result of Loop-Body, always a list
                var lResult = new List<object>();

                // check if lSeq is a List
                if (lSeq is not List<object>)
                    throw new Exception("function: 'for ...' expect a sequence for argument '" + lVarName + "', not: '" + (lSeq?.ToString() ?? "null") + "'");

                // create the Variable
                var lVar = new TVariable(lVarName, null, VariableSource.Page);

                // nothing to do for 'for' -> skip loop-body
                if (((List<object>)lSeq).Count() == 0)
                {
                    // With no items the body is still parsed once, with the variable bound to
                    // null, only so its tokens are consumed; its value is discarded and an empty
                    // list returned.
                    VariableCache.Push(lVar);
                    XQ_FLWORExpr();
                    VariableCache.Pop();


                    return lResult;
                }


                // loop over sequence
                VariableCache.Push(lVar);
                int lLastNextTokenPosition = -1;
                // Token position just after the sequence, where the body starts; each iteration
                // rewinds here so the body is parsed and evaluated again with the next item.
                int lPosNextToken = this.Parser.NextTokenPosition;
                foreach (var item in (List<object>)lSeq)
                {
                    // save variable value
                    lVar.Value = item;

                    // A comma after the sequence starts another loop variable; pushing "for" makes
                    // the recursive call parse it as a nested for clause, and this repeats for
                    // every item because the position is rewound.
                    if (this.Parser.ClearNextTokenIf(","))
                    {   // for each sequence other parameters  -> {, " Variable"})
                        this.Parser.PushToken("for");
                    }

                    // start of loop body
                    var lReturn = XQ_FLWORExpr();

                    // chleck for return value -> the result is the sequence of return-Values
                    if (lReturn != null)
                    {
                        // List results are flattened into the output and null results, which are
                        // items filtered out by where, are skipped. Looping over 1, 2, 3 with a
                        // where that keeps values above 1 returns [2, 3].
                        if (lReturn is List<object>)
                            lResult.AddRange((List<object>)lReturn);
                        else
                            lResult.Add(lReturn);
                    }

                    // save position 
                    lLastNextTokenPosition = this.Parser.NextTokenPosition;

                    // restore position
                    this.Parser.NextTokenPosition = lPosNextToken;
                }

                // remove variable
                VariableCache.Pop();

                // restore del position
                this.Parser.NextTokenPosition = lLastNextTokenPosition;


                // The parser is left at the end of the body, as recorded after the last iteration,
                // so parsing continues with whatever follows the for expression.
                return lResult;
            }
            else if (this.Parser.ClearNextTokenIf("let"))
            {	// "let" NAME "=" XQ-Term "return" Expr

                // NAME 
                var lVarName = this.Parser.GetNextToken();

                // get ":="
                if (!this.Parser.ClearNextTokenIf(":="))
                {
                    throw new Exception("function: 'let ...' expect ':='");
                }

                // evaluate body
                var lBody = this.EvaluateTermPrio10();

                // define variable
                VariableCache.Push(new TVariable(lVarName, lBody, VariableSource.Page));

                // The let variable is visible only during this recursive evaluation; popping
                // afterwards keeps the cache stack balanced with the push.
                var lResult = this.XQ_FLWORExpr();

                // remove variable
                VariableCache.Pop();

                return lResult;
            }
            else
            {
                bool lWhere = true;
                if (this.Parser.ClearNextTokenIf("where"))
                {   //  "where" PrimaryExpr
                    lWhere = EvaluateTermPrio10();
                }

                // body of loop
                if (this.Parser.ClearNextTokenIf("return"))
                {   // "return" EvaluateTermPrio10

                    // The return expression is evaluated even when the where condition is false,
                    // so its tokens are consumed and the parser position stays consistent; only
                    // the value is dropped, as null.
                    var lReturn = EvaluateTermPrio10();

                    if (lWhere)
                        return lReturn;
                    else
                        return null;
                }
                else
                {
                    throw new Exception("function: 'for|let ...' expect 'return'");
                }
            }
        }

        /// <summary>
        /// Parses "if C then A else B"; the condition and both branches are always evaluated, in
        /// that order, so both branches' tokens are consumed and any effects of either branch
        /// happen before one value is chosen.
        /// </summary>
        private object XQ_IFExpr()
        {
            var lCondition = EvaluateTermPrio10();
            if (this.Parser.ClearNextTokenIf("then"))
            {
                var lThen = EvaluateTermPrio10();
                if (this.Parser.ClearNextTokenIf("else"))
                {
                    var lElse = EvaluateTermPrio10();
                    if (lCondition)
                        return lThen;
                    else
                        return lElse;
                }
                else
                {
                    throw new Exception("function: 'if ... then ' erwartet 'else'");
                }
            }
            else
            {
                throw new Exception("function: 'if ...' erwartet 'then'");
            }
        }



        #endregion evaluation functions

        /// <summary>
        /// resolves the text and returns it some InsertString
        /// textformat: "Hello this is some {//text[@name=first()]}"
        /// is possible
        /// </summary>
        /// <param name="ASourceText"></param>
        /// <returns></returns>
        public String GetText(String ASourceText)
        {
            // Null or empty text is returned as it is, without evaluation.
            if (String.IsNullOrEmpty(ASourceText))
                return ASourceText;

            try
            {
                this.ReplaceAllFunctionInserts(ref ASourceText);
            }
            catch (Exception)
            {
                // Because the replacement works through the reference, text returned after a
                // failure keeps every insert replaced before the failing one, while the failing
                // insert and later ones remain as written.
                Logger?.Error("problems occured in replacing text: " + (ASourceText ?? ""));
            }

            return ASourceText;
        }

        public bool ReplaceAllFunctionInserts(ref String AText)
        {
            bool lResult = true;

            // FindMatchingClamp locates the brace closing this one, so an insert may contain
            // nested braces; the loop stops once either position is negative.
            int lStartPos = AText.IndexOf("{");
            int lEndPos = Utilities.FindMatchingClamp(AText, lStartPos, '{', '}', 0);

            // loop for all occurences {text=$x/attribute@x}
            while (lStartPos > -1 && lEndPos > -1)
            {
                // Inner text without the braces; for "Hi {1+2}!" the start is 3, the end 7, and
                // the tag text "1+2".
                string lTagText = AText.Substring(lStartPos + 1, lEndPos - lStartPos - 1);

                // evaluate string
                dynamic lTextFunction;
                // Each evaluation's success is ANDed in, so the method returns false if any insert
                // failed while still replacing all of them.
                lResult &= this.EvalExpression<object>(lTagText, out lTextFunction, null, true);

                // convert result to string
                bool lConverted;
                string lConvertedText = Utilities.ConvertVariant<string>(lTextFunction, null, out lConverted);

                if (!lConverted)
                    this.ConvertVariantNotify(lTextFunction?.GetType(), typeof(string));

                // An insert whose result is null, or could not be converted, is replaced by
                // nothing rather than left in place.
                if (lConvertedText == null)
                    lConvertedText = "";

                // replace funciton insert with result text
                AText = AText.Remove(lStartPos, (lEndPos - lStartPos) + 1);
                // Continuing the example, removing the five characters "{1+2}" and inserting "3"
                // gives "Hi 3!".
                AText = AText.Insert(lStartPos, lConvertedText);

                // get next string
                lStartPos = AText.IndexOf("{", lStartPos + lConvertedText.Length);
                // The search resumes after the inserted text, here at index 4, so braces produced
                // by a result are not evaluated again.
                lEndPos = Utilities.FindMatchingClamp(AText, lStartPos, '{', '}', 0);
            }

            return lResult;
        }

        public string GetValueOfVariable(string AName)
        {
            // check if match "${Variable}"
            if (AName.StartsWith("$"))
            {
                // The default "" is itself a string, so an undefined variable or one holding null
                // comes back as an empty string.
                dynamic lResultObject = this.GetValueOfVariable<object>(AName, "");
                if (lResultObject is string)
                    return (string)lResultObject;

                if (lResultObject is short)
                    return ((short)lResultObject).ToString();

                if (lResultObject is int)
                    return ((int)lResultObject).ToString();

                if (lResultObject is long)
                    return ((long)lResultObject).ToString();

                if (lResultObject is ushort)
                    return ((ushort)lResultObject).ToString();


                if (lResultObject is uint)
                    return ((uint)lResultObject).ToString();


                if (lResultObject is ulong)
                    return ((ulong)lResultObject).ToString();

                // Booleans are written in lowercase, unlike bool.ToString, which gives "True" or
                // "False".
                if (lResultObject is bool)
                {
                    bool x = lResultObject;
                    if (!x)
                        return "false";
                    else
                        return "true";
                }

                // A value of any other type, such as a floating point number, gives back the name
                // itself, including its "$".
                return AName;
            }
            else
            {
                return AName;
            }
        }



        // gets a Variable Value of day variable cache
        public T GetValueOfVariable<T>(string AName, T ADefault)
        {
            // The leading "$" is stripped before the lookup; names without it never match and
            // always get the default.
            if (AName.StartsWith("$"))
            {
                TVariable lVariable = VariableCache.GetVariable(AName.Substring(1));
                if (lVariable is not null)
                {
                    // A variable holding a value of another type is treated as missing and falls
                    // through to the default.
                    if (lVariable.Value is T)
                    {
                        return lVariable.Value;
                    }
                }
            }

            // The warning is logged alike for a missing name, a name without "$" and a type
            // mismatch.
            Logger?.Warn("variable: '" + AName + "' not defined");

            // return default
            return ADefault;
        }
    }
}
