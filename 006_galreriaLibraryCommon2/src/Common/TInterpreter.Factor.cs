/*
 * Parses and evaluates the smallest units (factors) of the interpreter's expression language:
 * variable references, grouped subexpressions, list and dictionary literals, quoted strings,
 * keyword forms, unary signs, named function calls and bare literals. EvaluateFactor takes one
 * token from the shared Parser and dispatches on it. For nested expressions it recurses into
 * EvaluateTermPrio10 and then expects the matching closing token next. Variable references go
 * through ResolveTextToken, which may evaluate a computed name, and then ResolveVariable, which
 * reads VariableCache and falls back along '?'-separated names. Dictionary literals are built by
 * ListOfSubContent, which calls EvalSubContent once per entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
#nullable enable
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public sealed partial class TInterpreter : IInterpreter
  {
    /// <summary>
    /// Looks up AName, and on a miss drops the last '?' segment and retries until one is found or
    /// no '?' remains; e.g. 'a?b?c' tries 'a?b?c', then 'a?b', then 'a'. A '?' at index 0 is never
    /// used as a split point. An unresolved name is logged and returned as text instead of
    /// throwing.
    /// </summary>
    private object? ResolveVariable(string AName)
    {
      TVariable variable = VariableCache.GetVariable(AName);
      if (variable == null)
      {
        int num = AName.LastIndexOf('?');
        if (num > 0)
        {
          string aname = AName;
          int length;
          do
          {
            // Remove(num) cuts off the '?' and everything after it.
            AName = AName.Remove(num);
            variable = VariableCache.GetVariable(AName);
            if (variable == null)
            {
              length = AName.LastIndexOf('?');
              num = length;
            }
                    else
                    {
                        break;
                    }
                }
          while (length > 0);
          if (variable == null)
          {
                    this.Logger?.Warn(("variable: '" + aname + "' not defined and fallback variable: '" + AName + "' not defined (expression: '" + this.Parser.Expression + "')"));
                    // Returns the last stripped name without a '$' prefix, e.g. 'a' after 'a?b?c',
                    // 'a?b' and 'a' all missed.
                    return (object)AName;
                }
        }
        if (variable == null)
        {
                this.Logger?.Warn(("variable name: '" + AName + "' not defined (expression: '" + this.Parser.Expression + "')"));
                // A name with no usable '?' comes back as '$' plus the name, so the unresolved
                // reference remains visible in the output.
                return (object)("$" + AName);
        }
      }
      return variable.Value;
    }

    /// <summary>
    /// Turns the token after '$' into a variable name. A plain token is returned unchanged, while
    /// '{' starts a computed name: the expression up to '}' is evaluated and converted to a string.
    /// </summary>
    private string ResolveTextToken(string ATextToken)
    {
      bool flag = false;
      if (ATextToken == "{")
      {
        dynamic obj = this.EvaluateTermPrio10();
        if (!this.Parser.ClearNextTokenIf("}"))
          throw new Exception("evaluation of name for text token (e.g. name of variable) expect closing '}' (e.g: ${'name'})");
        ATextToken = Utilities.ConvertVariant<string>(obj, string.Empty, out flag);
        // Rejects an empty string or a failed conversion (flag false), so ResolveVariable never
        // receives an empty name from this path.
        if (ATextToken.Length == 0 || !flag)
          throw new Exception("evaluated to invalid text token (e.g. name of variable), make sure it is a non empty string");
      }
      return ATextToken;
    }

    private object EvaluateFactor()
    {
      string nextToken = this.Parser.GetNextToken();
      if (nextToken.Length == 0)
        return (object) "";
      switch (nextToken)
      {
        case "$":
          string ATextToken = this.Parser.GetNextToken();
          if (ATextToken.Length == 0)
            return (object) "";
          if (ATextToken == "$")
            throw new Exception("sequence of '$$' is invalid - valid pattern is: ${$variableName} ");
          // A plain name or a computed ${...} name is resolved the same way once it is a string.
          return this.ResolveVariable(this.ResolveTextToken(ATextToken));
        case "(":
          object obj1 = this.EvaluateTermPrio10();
          if (!this.Parser.ClearNextTokenIf(")"))
            throw new Exception("error on variable or formula: ')' missing");
          return obj1;
        case ")":
          throw new Exception("error on variable or formula: ')' too many");
        case "[":
          List<object> objectList = new List<object>();
          // '[]' returns an empty list at once; otherwise items are separated by ';', e.g.
          // '[1;2.5]' gives an int 1 and a double 2.5.
          if (this.Parser.ClearNextTokenIf("]"))
            return (object) objectList;
          do
          {
                    objectList.Add(EvaluateTermPrio10());
          }
          while (this.Parser.ClearNextTokenIf(";"));
          if (!this.Parser.ClearNextTokenIf("]"))
            throw new Exception("Variablen- oder Formelfehler: Listenerstellung ']' fehlt");
          return (object) objectList;
        case "]":
          throw new Exception("error on variable or formula: ']' too many");
        case "{":
                    // AllowFirstUnNamed keeps its default false here, so every entry must be
                    // named; ListOfSubContent stops before '}' without consuming it, hence the
                    // check below.
                    IReadOnlyDictionary<string, object> assocList = ListOfSubContent(() => "build-in dictionary: '{...}' failed, can not evaluate content");
          if (!this.Parser.ClearNextTokenIf("}"))
            throw new Exception("Variablen- oder Formelfehler: Listenerstellung ']' fehlt");
          return (object) assocList;
        case "}":
          throw new Exception("error on variable or formula: '}' too many");
        case "'":
          // The raw text up to the next quote is passed through GetText before it is returned; the
          // closing quote must still be consumed.
          string str1 = this.Parser.GetNextStringToToken('\'');
          string str2 = this.GetText(str1);
          if (this.Parser.ClearNextTokenIf("'"))
            return (object) str2;
          throw new Exception("Variablen- oder Formelfehler: ' fehlt");
        case "for":
          // The keyword is pushed back so XQ_FLWORExpr reads it itself.
          this.Parser.PushToken("for");
          return this.XQ_FLWORExpr();
        case "let":
          this.Parser.PushToken("let");
          return this.XQ_FLWORExpr();
        case "if":
          return this.XQ_IFExpr();
        case "null":
          return (object) null;
        case "create":
          return this.EvalFunction_GetProvider();
        case "-":
                    // Because this recurses into EvaluateFactor, the sign binds only to the next
                    // factor: '-2' negates 2, and '-(1+2)' negates the whole group, using dynamic
                    // dispatch on the runtime type.
                    return -(dynamic)this.EvaluateFactor();
        case "+":
          return +(dynamic)this.EvaluateFactor();
        default:
          // A word followed directly by '(' is a function call; each EvalFunction_ reads its own
          // arguments and leaves the closing ')' for the check after the switch.
          if (this.Parser.ClearNextTokenIf("("))
          {
            object obj2;
            switch (nextToken)
            {
              case "Abs":
                obj2 = this.EvalFunction_Abs();
                break;
              case "Max":
                obj2 = this.EvalFunction_Max();
                break;
              case "Min":
                obj2 = this.EvalFunction_Min();
                break;
              case "Mean":
                obj2 = this.EvalFunction_Mean();
                break;
              case "GenerateID":
                obj2 = this.EvalFunction_GenerateID();
                break;
              case "RoundUp":
                obj2 = this.EvalFunction_RoundUp();
                break;
              case "RoundDown":
                obj2 = this.EvalFunction_RoundDown();
                break;
              case "RadToDeg":
                obj2 = this.EvalFunction_RadToDeg();
                break;
              case "RadToDegNormalize":
                obj2 = this.EvalFunction_RadToDegNormalize();
                break;
              case "DegToRad":
                obj2 = this.EvalFunction_DegToRad();
                break;
              case "ArcTan":
                obj2 = this.EvalFunction_ArcTan();
                break;
              case "Odd":
                obj2 = this.EvalFunction_Odd();
                break;
              case "Integer":
                obj2 = this.EvalFunction_Integer();
                break;
              case "Double":
                obj2 = this.EvalFunction_Double();
                break;
              case "String":
                obj2 = this.EvalFunction_String();
                break;
              case "Boolean":
                obj2 = this.EvalFunction_Boolean();
                break;
              case "Text":
                obj2 = this.EvalFunction_Text();
                break;
              case "Logger":
                obj2 = this.EvalFunction_Logger();
                break;
              case "IsParameterDefined":
                obj2 = this.EvalFunction_IsParameterDefined();
                break;
              case "IsVariableDefined":
                obj2 = this.EvalFunction_IsVariableDefined();
                break;
              case "VarietiesOf":
                obj2 = this.EvalFunction_VarietiesOf();
                break;
              case "not":
                                    // 'not' evaluates its single argument as a full expression and
                                    // applies dynamic negation, so the result depends on the
                                    // runtime type of the value.
                                    obj2 = !(dynamic)this.EvaluateTermPrio10();
                break;
              case "NodeName":
                obj2 = this.EvalFunction_NodeName();
                break;
              case "Length":
                obj2 = this.EvalFunction_Length();
                break;
              case "Count":
                // Count uses the same implementation as Length.
                obj2 = this.EvalFunction_Length();
                break;
              case "IsEmpty":
                obj2 = this.EvalFunction_IsEmpty();
                break;
              case "IsNotEmpty":
                                    // IsNotEmpty negates the IsEmpty result at runtime.
                                    obj2 = !(dynamic)this.EvalFunction_IsEmpty();
                break;
              case "IsInteger":
                obj2 = this.EvalFunction_IsInteger();
                break;
              case "IsDouble":
                obj2 = this.EvalFunction_IsDouble();
                break;
              case "IsNaN":
                obj2 = this.EvalFunction_IsNaN();
                break;
              case "If":
                obj2 = this.EvalFunction_If();
                break;
              case "Eval":
                obj2 = this.EvalFunction_Eval();
                break;
              case "NoEval":
                obj2 = this.EvalFunction_NoEval();
                break;
              case "Node":
                obj2 = this.EvalFunction_Node();
                break;
              case "NodeList":
                obj2 = this.EvalFunction_NodeList();
                break;
              case "Sort":
                obj2 = this.EvalFunction_Sort();
                break;
              case "DistinctValues2":
                obj2 = this.EvalFunction_DistinctValues2();
                break;
              case "DistinctValues":
                obj2 = this.EvalFunction_DistinctValues();
                break;
              case "Format":
                obj2 = this.EvalFunction_Format();
                break;
              case "Replace":
                obj2 = this.EvalFunction_Replace();
                break;
              case "SubString":
                obj2 = this.EvalFunction_SubString();
                break;
              case "StartsWith":
                obj2 = this.EvalFunction_StartsWith();
                break;
              case "ToUpper":
                obj2 = this.EvalFunction_ToUpper();
                break;
              case "ConvertDiameterTo":
                obj2 = this.EvalFunction_Spezial_ConvertDiameterTo();
                break;
              default:
                throw new Exception("Variablen- oder Formelfehler: kann Faktor nicht auflösen, unbekannte Funktion: { " + nextToken + " })");
            }
            if (!this.Parser.ClearNextTokenIf(")"))
              throw new Exception("Variablen- oder Formelfehler: '" + nextToken + "' ) fehlt");
            return obj2;
          }
          // Any other token is a literal, tried in order: invariant-culture int, double, then
          // case-insensitive boolean and null words; anything else comes back as the token text,
          // e.g. '42' gives int 42, '1e3' gives double 1000, 'Yes' gives true, 'Nil' gives null
          // and 'abc' gives 'abc'.
          if (nextToken.Length > 0)
          {
            int result1;
            // Int is tried first so whole numbers stay int; '3000000000' overflows int and falls
            // through to double.
            if (int.TryParse(nextToken, NumberStyles.Integer, (System.IFormatProvider) CultureInfo.InvariantCulture, out result1))
              return (object) result1;
            double result2;
            if (double.TryParse(nextToken, NumberStyles.Float, (System.IFormatProvider) CultureInfo.InvariantCulture, out result2))
              return (object) result2;
            string lower = nextToken.ToLower();
            if (lower.Equals("true") || lower.Equals("yes"))
              return (object) true;
            if (lower.Equals("false") || lower.Equals("no"))
              return (object) false;
            if (lower.Equals("null") || lower.Equals("nil"))
              return (object) null;
          }
          return (object) nextToken;
      }
    }

    /// <summary>
    /// Reads one dictionary entry. If ':' follows the first term, that term's ToString becomes the
    /// name and the next term the value; ':' followed directly by ')' leaves AContent as passed in.
    /// With AllowUnNamed, a term followed by ')', ']' or ';' is stored under an empty name. Any
    /// other case returns false.
    /// </summary>
    private bool EvalSubContent(ref string AContentName, ref object AContent, bool AllowUnNamed)
    {
      dynamic evaluated = this.EvaluateTermPrio10();
      // A null first term fails unless unnamed entries are allowed.
      if (evaluated == null && !AllowUnNamed)
        return false;
      switch (this.Parser.PreviewToken())
      {
        case ":":
          this.Parser.ClearNextTokenIf(":");
          // Keys are string forms of evaluated values, so a key written as 1 becomes "1".
          AContentName = evaluated.ToString();
          if (this.Parser.PreviewToken() == ")")
            return true;
          AContent = this.EvaluateTermPrio10();
          return true;
        case ")":
        case "]":
        case ";":
          if (!AllowUnNamed)
            break;
          AContentName = string.Empty;
          AContent = evaluated;
          return true;
      }
      return false;
    }

    /// <summary>
    /// Collects entries until the preview shows end of input or a closing bracket, which is left
    /// for the caller to consume. The error text is only built when an entry fails.
    /// </summary>
    private IReadOnlyDictionary<string, object> ListOfSubContent(
      Func<string> AErrorReportEvent,
      bool AllowFirstUnNamed = false)
    {
      Dictionary<string, object> dictionary = new Dictionary<string, object>();
      while (true)
      {
        switch (this.Parser.PreviewToken())
        {
          case "":
          case ")":
          case "]":
          case "}":
            return (IReadOnlyDictionary<string, object>) dictionary;
          case ";":
            // Separators are skipped, so ';;' or a trailing ';' adds no entry.
            this.Parser.ClearNextTokenIf(";");
            continue;
          default:
            string AContentName = string.Empty;
            dynamic AContent = null;
            if (!this.EvalSubContent(ref AContentName, ref AContent, AllowFirstUnNamed))
              throw new Exception(AErrorReportEvent());
            // Only the first entry may be unnamed.
            AllowFirstUnNamed = false;
            // Dictionary.Add throws ArgumentException when a name repeats, so duplicate keys fail
            // instead of overwriting.
            dictionary.Add(AContentName, AContent);
            continue;
        }
      }
    }

    /// <summary>
    /// Evaluates the argument; a string result is passed to EvalExpression and its out value
    /// replaces the result, while any other value is returned unchanged.
    /// </summary>
    private object EvalFunction_Eval()
    {
      object expression = this.EvaluateTermPrio10();
      if (expression is string expression1)
        this.EvalExpression<object>(expression1, out expression, null, true);
      return expression;
    }

    /// <summary>
    /// Returns the parser's next text as a string without evaluating it; EvaluateFactor still
    /// requires ')' afterwards.
    /// </summary>
    private object EvalFunction_NoEval() => 
            (object)this.Parser.GetNextStringToMatchingClamp();
  }
}
