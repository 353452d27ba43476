/*
 * Evaluates binary operators at four precedence levels of a recursive-descent evaluator that reads
 * tokens through the shared Parser. Each level gets its left operand from the next tighter level
 * and then loops while the previewed token is one of its operators. It clears the preview before
 * reading each right operand, so operators chain left to right. Level 3 calls EvaluateTermPrio01,
 * and operand values are dynamic, so what each operator does depends on the operand types at
 * runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Interpreter
  /// </summary>
  public sealed partial class TInterpreter : IInterpreter
  {
    /// <summary>
    /// Evaluates the term level 7 [=, !=, &lt;&gt;]
    /// </summary>
    /// <returns>result of the calculation</returns>
    private dynamic EvaluateTermPrio07()
    {
      // The left operand comes from level 6, so "a < b = c < d" compares two comparison results.
      dynamic _result = this.EvaluateTermPrio06();
      while (true)
      {
        // PreviewToken only peeks; any token not listed ends the loop and is left for the caller
        // to handle.
        switch ((String)Parser.PreviewToken())
        {
          // operator =
          case "=":
            Parser.ClearPreviewToken();
            // Chaining works left to right: "1 = 2 = false" evaluates (1 = 2) first, giving false,
            // and then false = false, giving true.
            _result = _result == this.EvaluateTermPrio06();
            break;

          // operator !=	// <>
          case "!=":
          case "<>":
            Parser.ClearPreviewToken();
            _result = _result != EvaluateTermPrio06();
            break;

          default:
            return _result;
        }
      }
    }

    /// <summary>
    /// Evaluates the term level 6 [&gt;=, &lt;=, &gt;, &lt;]
    /// </summary>
    /// <returns>result of the calculation</returns>
    private dynamic EvaluateTermPrio06()
    {
      dynamic _result = this.EvaluateTermPrio05();

      while (true)
      {
        switch ((string)this.Parser.PreviewToken())
        {
          // operator '>='		// ">="
          case ">=":
          // The escaped spelling is handled exactly like the plain operator.
          case "&gt;=":
            Parser.ClearPreviewToken();
            _result = _result >= this.EvaluateTermPrio05();
            break;

          // operator '<='	// "<="
          case "<=":
          case "&lt;=":
            Parser.ClearPreviewToken();
            _result = _result <= this.EvaluateTermPrio05();
            break;

          // operator '>'		// "&gt;"
          case ">":
          case "&gt;":
            Parser.ClearPreviewToken();
            _result = _result > this.EvaluateTermPrio05();
            break;

          // operator '<'		// "&lt;"
          case "<":
          case "&lt;":
            Parser.ClearPreviewToken();
            _result = _result < this.EvaluateTermPrio05();
            break;

          // operator 'to'
          case "to":
            Parser.ClearPreviewToken();
            // Both bounds must convert implicitly to int; other operand types make the runtime
            // binder throw here.
            int _startIndex = _result;
            int _endIndex = this.EvaluateTermPrio05();

            // With an end of int.MaxValue, counter <= _endIndex would always hold and counter++
            // would overflow, so the loop would never finish.
            if (_endIndex == int.MaxValue)
              throw (new Exception("operator: 'to' failed, end index seems to be an invalid value: '" + _endIndex.ToString() + "'"));

            var _sequence = new List<object>();

            // The range includes both ends, so 3 to 5 gives [3, 4, 5]; an end below the start
            // gives an empty list.
            for (int counter = _startIndex; counter <= _endIndex; counter++)
              _sequence.Add(counter);

            _result = _sequence;
            break;

          // operator 'in'
          case "in":
            Parser.ClearPreviewToken();
            try
            {
              // Any failure, including a right side that is not a List<object>, becomes the
              // message below. IndexOf uses Equals, so a boxed 4 is found in [3, 4, 5]. The return
              // also ends this level at once.
              List<object> _list = this.EvaluateTermPrio05();
              return _list.IndexOf(_result) > -1;
            }
            catch (Exception)
            {
              throw (new Exception("function: 'in' failed, it works only with sequences"));
            }

          // operator 'union'
          case "union":
            Parser.ClearPreviewToken();
            // 'as' gives null for values that are not sequences, and also for value-type lists
            // such as List<int>; both cases are rejected below.
            var _sequenceLeft = (IEnumerable<object>)(_result as IEnumerable<object>);
            var _sequenceRight = (IEnumerable<object>)(this.EvaluateTermPrio05() as IEnumerable<object>);
            if ((_sequenceLeft == null) || (_sequenceRight == null))
              throw (new Exception("function: 'union' failed, it works only with sequences" +
                                    " (sequence1: '" + ((_sequenceLeft != null) ? "count = " + _sequenceLeft.Count().ToString() : "null") + "'" +
                                    " / sequence2: '" + ((_sequenceRight != null) ? "count = " + _sequenceRight.Count().ToString() : "null") + "')"));
            // Union drops duplicates and keeps the order in which items are first seen: [1, 2]
            // union [2, 3] gives [1, 2, 3]. The result is copied into a List<object>, so 'in'
            // accepts it.
            _result = new List<object>(_sequenceLeft.Union(_sequenceRight));
            break;

          // operator 'intersect'
          case "intersect":
            Parser.ClearPreviewToken();
            _sequenceLeft = (IEnumerable<object>)(_result as IEnumerable<object>);
            _sequenceRight = (IEnumerable<object>)(this.EvaluateTermPrio05() as IEnumerable<object>);
            if ((_sequenceLeft == null) || (_sequenceRight == null))
              throw (new Exception(
                  "function: 'intersect' failed, it works only with sequences" +
                  " (sequence1: '" + ((_sequenceLeft != null) ? "count = " + _sequenceLeft.Count().ToString() : "null") + "'" +
                  " / sequence2: '" + ((_sequenceRight != null) ? "count = " + _sequenceRight.Count().ToString() : "null") + "')"));
            // Intersect keeps the distinct left-side items that also appear on the right, in
            // left-side order.
            _result = new List<object>(_sequenceLeft.Intersect(_sequenceRight));
            break;

          default:
            return _result;
        }
      }
    }

    /// <summary>
    /// Evaluates the term level 5 [+, -]
    /// </summary>
    /// <returns>result of the calculation</returns>
    private dynamic EvaluateTermPrio05()
    {
      // Taking operands from level 3 makes * and / bind tighter than + and -.
      dynamic _result = this.EvaluateTermPrio03();
      while (true)
      {
        switch ((string)this.Parser.PreviewToken())
        {
          // operator '+'
          case "+":
            Parser.ClearPreviewToken();
            _result = _result + EvaluateTermPrio03();
            break;

          // operator '-'
          case "-":
            Parser.ClearPreviewToken();
            _result = _result - EvaluateTermPrio03();
            break;

          default:
            return _result;
        }
      }
    }

    /// <summary>
    /// Evaluates the term level 3 [^, *, /, div]
    /// </summary>
    /// <returns>result of the calculation</returns>
    private dynamic EvaluateTermPrio03()
    {
      dynamic _result = this.EvaluateTermPrio01();
      while (true)
      {
        switch ((string)this.Parser.PreviewToken())
        {
          // operator '^'
          case "^":
            Parser.ClearPreviewToken();
            // Math.Pow returns a double. '^' shares its level with '*' and associates to the left,
            // so 2 ^ 3 ^ 2 is (2 ^ 3) ^ 2 = 64.
            _result = System.Math.Pow(_result, EvaluateTermPrio01());
            break;

          // operator '*'
          case "*":
            Parser.ClearPreviewToken();
            _result = _result * EvaluateTermPrio01();
            break;

          // operator '/'
          case "/":
            Parser.ClearPreviewToken();
            // Both sides are cast to double, so 7 / 2 gives 3.5 even for integer operands.
            _result = (double)_result / (double)EvaluateTermPrio01();
            break;

          // operator 'div'
          case "div":
            Parser.ClearPreviewToken();
            // 'div' keeps the operand types: two ints give 7 div 2 = 3, and an int division by
            // zero throws.
            _result = _result / EvaluateTermPrio01();
            break;

          default:
            return _result;
        }
      }
    }
  }
}
