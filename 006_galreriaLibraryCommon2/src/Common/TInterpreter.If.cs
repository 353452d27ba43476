/*
 * Evaluates the interpreter's built-in functions if, IsInteger, IsDouble and IsEmpty. Each one
 * reads its argument through EvaluateTermPrio10 from the shared Parser and returns the result as
 * object. The type checks first test whether the next token is ')' to handle an empty argument.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Interpreter Klasse, Auswerten einfacher mathematischer Ausdrücke und einfache Scripte
  /// </summary>
  public sealed partial class TInterpreter : IInterpreter
  {
    object EvalFunction_If()
    {
      // The condition must evaluate to a bool; any other type, null included, raises the exception
      // below.
      object Condition = EvaluateTermPrio10();
      if (Condition is bool)
      {
        //then und else kommt in einem Dictionary zurück
        var s = ListOfSubContent(() => "Inhalt von Funktion If() kann nicht ausgewertet werden: " + Parser.FormulaExpressionExt, false);

        // Only the value stored under the chosen key, 'then' or 'else', is returned.
        if (((dynamic)Condition) == true)
          return s["then"];
        else
          return s["else"];
      }
      else
        throw new Exception("function: 'if(..." + (Condition?.ToString() ?? "'null'") + "...)' failed, value is not a boolean");

    }

    object EvalFunction_IsInteger()
    {
      // An empty argument list counts as not an integer.
      if (Parser.PreviewToken() == ")")
        return false;
      
      var arg = EvaluateTermPrio10();

      if (arg is string)
      {
        int i;
        // Invariant parsing gives true for "42" or " -7 " but false for "4.2", "1,000" or values
        // beyond int range.
        return int.TryParse((string)arg, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out i);
      }
      else
        return ((arg is short) || (arg is int) || (arg is long));
    }

    object EvalFunction_IsDouble()
    {
      if (Parser.PreviewToken() == ")")
        return false;

      var arg = EvaluateTermPrio10();

      if (arg is string)
      {
        double d;
        // Float style accepts "3.5" and "1e3" but not "3,5"; integer types also count as double.
        return double.TryParse((string)arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d);
      }
      else
        return ((arg is short) || (arg is int) || (arg is long) || (arg is double));
    }

    object EvalFunction_IsEmpty()
    {
      if (Parser.PreviewToken() == ")")
        return true;
      var arg = EvaluateTermPrio10();
      
      // Null is empty, and strings and List<object> are empty at length or count zero; any other
      // value, numbers included, is not empty.
      if (((dynamic)arg) == null)
        return true;
      else if (arg is string)
        return (((string)arg).Length == 0);
      else if (arg is List<object>)
        return ((List<object>)(arg)).Count == 0;
      else if ((arg is double) || (arg is short) || (arg is int) || (arg is long) || (arg is ushort) || (arg is uint) || (arg is ulong))
        return false;
      else if (arg != null) //durch else if true
        return false;
      else
        throw new Exception("function: 'IsEmpty(..." + (arg?.ToString() ?? "'null'") + " ...)' failed, '" + arg.GetType().ToString() + "' is not expected");
    }
  }
}
