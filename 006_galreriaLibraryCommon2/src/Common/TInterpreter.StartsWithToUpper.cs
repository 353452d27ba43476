/*
 * Implements two string functions of the interpreter's expression language. StartsWith reads the
 * named arguments "content" and "value" from the parsed sub-content and returns a bool, or logs an
 * error and returns null when either one is not a string. ToUpper evaluates a single term and
 * upper-cases it, and passes anything that is not a string through unchanged with a warning.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;


namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public sealed partial class TInterpreter : IInterpreter
  {

    // [FunctionName('StartsWith') FunctionType('string') Description('#functionStartsWithDescription')]
    [FunctionType(FunctionType.@string)]
    [Description("#functionStartsWithDescription")]
    private object EvalFunction_StartsWith()
    {
      // get the missing parameters ...
      IReadOnlyDictionary<string, object> idict = ListOfSubContent(() => { return "function: 'StartsWith(...)' failed, can not evaluate content"; }, false);
      object content = FluentInterface.GetValue(idict, "content");
      // The prefix to test for is taken from the "value" entry, and the text to search comes from
      // "content" above.
      object Text = FluentInterface.GetValue(idict, "value");

      // 
      string myText = content as string;
      if (myText != null)
      {
        // got Text
        // evaluate it 
        // -------------------------------
        if (Text is string)
        {
          // return 
          return myText.StartsWith(Text as string);
        }
        else
        {
          // error
          this.Logger?.Error("function: SubString(...): invalid parameter: '" + (Text != null ? Text.ToString() : "null") + "' , for 'valueSlot' ");
        }
      }
      else
      {
        // error
        this.Logger?.Error("function: SubString(...): invalid parameter: '" + ((content != null) ? content.ToString() : "null") + "' , for 'content' ");
      }

      // Null marks failure after either error is logged; for example, content 5 logs the 'content'
      // error and lands here.
      return null;
    }


    // [FunctionName('ToUpper') FunctionType('string') Description('#functionToUpperDescription')]
    [FunctionType(FunctionType.@string)]
    [Description("#functionToUpperDescription")]
    private object EvalFunction_ToUpper()
    {
      // evaluate argument
      object text = EvaluateTermPrio10();

      string __text = text as string;
      if (__text != null)
      {
        // ToUpper() without arguments uses the current culture's casing rules.
        return __text.ToUpper();
      }
      this.Logger?.Warn("function: ToUpper(...): invalid parameter: '" + ((text != null) ? text.ToString() : "null") + "' - should be a 'string'");

      // Unlike StartsWith, a non-string argument such as 42 is returned as it is, so the
      // expression keeps its value instead of becoming null.
      return text;
    }
  }
}
