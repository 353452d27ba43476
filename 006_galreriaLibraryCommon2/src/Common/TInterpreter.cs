/*
 * Evaluates formula text to a typed value by recursive descent through numbered precedence levels;
 * the or, xor and and levels appear here. The public EvalExpression wraps the text in a Parser and
 * pushes it on a stack, and every level reads tokens from the top of that stack through the Parser
 * property. Evaluation may also grow the shared VariableCache. After each call both stacks are cut
 * back to their sizes before the call, even on failure. The result is cast or converted to T, and
 * the call reports true only when no text remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// simple formel ... language implementation for calculation expressions, periodically executed alter dependend on the 
    /// actual values of tolerance parameters and xml file registrations
    /// NOTE dependinf on formulars, thy acutal calculated viariables would be stored in the xml file containing the last
    /// calculation resultuing tolerance parameters or tolerance geometric object fimensions!
    /// </summary>
    public sealed partial class TInterpreter : IInterpreter
    {

        #region parameters

        private const string _LineComment = "//"; //term at the end of expression to igore
        private const char _LineEnd = '\n'; // member of the _DelimitersChars, which ends the active termination of an evaluation

        #endregion parameters


        #region evaluation stack


        /// <summary>
        /// Active parsers. Every term level reads from the top one. It never drops below the base
        /// parser pushed in the constructor, because EvalExpression pops only back to the count it
        /// saw on entry.
        /// </summary>
        private readonly Stack<Parser> _Parsers;

        #endregion evaluation stack


        #region implementation interface/IInterpreter

        public TVariableList VariableCache { get; private set;}
        public IProviderSource ProviderSource { get; private set;}
        public ILoggerNX Logger { get; private set; }

        /// <summary>
        /// Peek needs a non-empty stack. The base parser pushed in the constructor keeps this valid
        /// outside an evaluation.
        /// </summary>
        private Parser Parser { get { return _Parsers.Peek(); } }

        #endregion impelmentation interface/IInterpreter


        #region creation


        public TInterpreter(TVariableList AVariableCache, IProviderSource AProviderSource, ILoggerNX ALogger)
        {

            this.VariableCache = AVariableCache;
            this.ProviderSource = AProviderSource;
            this.Logger = ALogger;

            _Parsers = new Stack<Parser>();

            // Base parser with empty text. It gives the stack a permanent bottom element.
            _Parsers.Push(new Parser(string.Empty, TInterpreter._DelimitersChars, TInterpreter._TrimChars, TInterpreter._LineComment, TInterpreter._LineEnd));

        }

        #endregion creation


        #region logging

        /// <summary>
        /// Logs a failed conversion as an error naming the source value, target type and source
        /// type, with "null" for a missing source. It does nothing when no logger is set.
        /// </summary>
        private void ConvertVariantNotify(object AVariantSource, Type ADestType)
        {
            // NOTE dedicated method for minimize code in calling method!
            var lLogger = Logger;
            if (lLogger != null)
            {
                //NOTE character set of this file UTF-8
                lLogger.Error("converting value for interpreter - returns default value for '" + (AVariantSource ?? "null") + "', can't convert it to: '" + ((ADestType != null) ? ADestType.Name : null) + "' from: '" + (AVariantSource?.GetType()?.Name ?? "null") + "' {7EF419B3-1AC1-49A8-AE7B-FC0229A2BB53}");
            }
        }


        #endregion logging


        #region executing interface/IInterpreter

        /// <summary>
        /// Wraps the formula in a new Parser with the class's delimiter, trim, comment and line-end
        /// settings, then delegates to the private overload.
        /// </summary>
        public bool EvalExpression<T>(string AFormulaExpression, out T AVariableValue, T ADefault, bool FullEvaluation = true)
        {

            var lFilledParser = new Parser(AFormulaExpression, TInterpreter._DelimitersChars, TInterpreter._TrimChars, TInterpreter._LineComment, TInterpreter._LineEnd);

            return EvalExpression<T>(lFilledParser, out AVariableValue, ADefault, FullEvaluation);
        }

        /// <summary>
        /// Runs one evaluation on the given parser. The pushed parser and any variables added
        /// during the run are removed in the finally block, so nested or repeated calls leave the
        /// interpreter as they found it.
        /// </summary>
        private bool EvalExpression<T>(Parser AFilledParser, out T AVariableValue, T ADefault = default, bool FullEvaluation = true)
        {
            /*
             NOTE these coded expression language contains only: 
                  
                expections like these sample technical geometry calculation, can be executed with this expression interpreter
                    sqrt(pow(double("x"),power("2"))+pow(double("y"),double("2"))+pow('z' ,power('2)) 
                deviation (tolerance value) expression example:
                    iif(sqrt(pow(VAR['nx'],2)+pow(VAR['ny'],2)+pow(VAR['nz'],2))>0.000001,
                        abs(   double(VAR['ptx'])*VAR['nx']
                             + double(VAR['pty'])*VAR['ny']
                             + double(VAR['ptz'])*VAR['nz']
                             - double(VAR['ppx'])*VAR['nx']
                             - double(VAR['ppy'])*VAR['ny']
                             - double(VAR['ppz'])*VAR['nz']
                           ) ,
                       sqrt(power(double(VAR['ptx'])-double(VAR['ppx']),double(2))
                           +power(double(VAR['pty'])-double(VAR['ppy']),double(2))
                           +power(double(VAR['ptz'])-double(VAR['ppz']),double(2))
                           )
                      )

             NOTE you must declare the operator and argument type indicate, because this language does not contain implicit cast features)
             */ 

            if (AFilledParser.Expression.Length == 0)
            {
                // Empty text is never pushed or parsed. It counts as success with the default
                // value.
                AVariableValue = ADefault;

                return true;
            }

            // Sizes recorded before the push, so the finally block can trim back to exactly this
            // state.
            int lStartVariables = VariableCache.Count();
            int lStartParsers = _Parsers.Count();

            try
            {
                _Parsers.Push(AFilledParser);

                // Without full evaluation, parsing starts at EvaluateTermPrio01 and skips the
                // or/xor/and levels. Any such operators are left unread, which makes the remainder
                // check below return false.
                object lVariableValue = FullEvaluation ? EvaluateTermPrio10() : EvaluateTermPrio01();

                bool lVariableCanBeeConverted;
                // An exact type match is cast directly. Otherwise ConvertVariant is used; for
                // example, an int result of 7 with T as double takes the conversion branch.
                if (lVariableValue is T)
                { AVariableValue = (T) lVariableValue; } 
                else
                {
                    //NOTE it's required to define variabel type assingmnet - very strict concerning dynamic type casting!
                    AVariableValue = (T)Utilities.ConvertVariant<T>((object)lVariableValue, ADefault, out lVariableCanBeeConverted);
                    if (!lVariableCanBeeConverted)
                    {
                        // ADefault is null for a reference-type default, so the logged target type
                        // is then empty.
                        ConvertVariantNotify(lVariableValue, ADefault?.GetType());
                    }
                }

                string lRemainingExpression = Parser.RemainingExpression.Trim();
                // Leftover text means only a prefix of the formula was evaluated. It is logged as
                // a warning and the value is still returned.
                if (lRemainingExpression.Length > 0)
                {
                    Logger?.Warn("expression: '" + Parser.Expression + "' is not evaluated fully, remainíng expression: '" + lRemainingExpression + "'");
                }

                return (0 == lRemainingExpression.Length);
            } catch (Exception ex)
            {
                // The catch runs before the finally, so the top parser is still the one that
                // failed. The second line splits its text at the failing position with a » marker.
                Logger?.Error("problems on formula { " + Parser.Expression + " } « at position  [" + Parser.CurrentTokenedPosition + "] (solving variables, type compatibility, function name, etc.)");
                Logger?.Error(Parser.Expression.Substring(0, Parser.CurrentTokenedPosition) + " »" + Parser.Expression.Substring(Parser.CurrentTokenedPosition));
                Logger?.Error(ex.Message);
                AVariableValue = ADefault;
                return false;
            }
            finally
            {
                // Pops everything pushed since entry, including parsers pushed by deeper levels
                // that threw.
                while (lStartParsers < _Parsers.Count()) { _Parsers.Pop(); }
                // Drops variables added during this evaluation, so they do not leak into the
                // cache.
                while (lStartVariables < VariableCache.Count()) { VariableCache.Pop(); }
            }
        }

        #endregion executing interface/IInterpreter



        /// <summary>
        /// Lowest-priority level: a left-associative chain of "or" over xor-level terms.
        /// </summary>
        private dynamic EvaluateTermPrio10()
        {
            object lExpressionResult = EvaluateTermPrio09();
            
            while (true)
            {
                string lOperator = Parser.PreviewToken();

                if ("or".Equals(lOperator))
                {
                    Parser.ClearPreviewToken();
                    object lPartialResult = EvaluateTermPrio09();
                    // Both operands are already evaluated, so || here does not skip the right
                    // side. A bool right side uses logical or; otherwise bitwise |, so "3 or 5"
                    // gives 7.
                    if (lPartialResult is bool)
                    {
                        lExpressionResult = (dynamic)lExpressionResult || (dynamic)lPartialResult;
                        continue;
                    }
                    lExpressionResult = (dynamic)lExpressionResult | (dynamic)lPartialResult;
                    continue;
                }
                return lExpressionResult;
            }
        }

        private object EvaluateTermPrio09()
        {
            object lExpressionResult = EvaluateTermPrio08();

            while (true)
            {
                string lOperator = Parser.PreviewToken();

                if ("xor".Equals(lOperator))
                {
                    Parser.ClearPreviewToken();

                    // Left-associative ^ on whatever types dynamic resolves. For example, 6 xor 3
                    // gives 5, and true xor true gives false.
                    lExpressionResult = (dynamic)lExpressionResult ^ (dynamic)EvaluateTermPrio08();
                    continue;
                }
                return lExpressionResult;
            }
        }

        private object EvaluateTermPrio08()
        {
            object lExpressionResult = EvaluateTermPrio07();

            while (true) { 
                string lOperator = Parser.PreviewToken();

                if ("and".Equals(lOperator))
                {
                    Parser.ClearPreviewToken();
                    // Mirrors the or level: a bool right side uses &&, otherwise bitwise &, so "6
                    // and 3" gives 2. The right operand is always evaluated first.
                    object lPartialResult = EvaluateTermPrio07();
                    if (lPartialResult is bool)
                    {
                        lExpressionResult = (dynamic)lExpressionResult && (dynamic)lPartialResult;
                        continue;
                    }
                    lExpressionResult = (dynamic)lExpressionResult & (dynamic)lPartialResult;
                    continue;
                }
                return lExpressionResult;
            }
        }


    } //class
} //namespace
