/*
 * Adds integer and angle functions to the interpreter; each reads its argument through
 * EvaluateTermPrio10 and returns an object. Integer passes integral results through unchanged,
 * otherwise converts XML nodes, root node elements or strings, falling back to a "default:"
 * option. Odd tests parity, and the other three convert between radians and degrees.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common {
    using System;
    using System.Globalization;
    using System.Xml;

    public sealed partial class TInterpreter : IInterpreter {
        /// <summary>Private (internal) functions.</summary>
        /// <example><!--<term_0001>-->Integer( (OptionId1 +OptionId2) default: 13 )<!--</term_0001>--></example>
        private object EvalFunction_Integer() {
            var result = EvaluateTermPrio10();
            // Integral types are returned as they are, so a long or ulong is not narrowed to int.
            if (result is short || result is ushort || result is int || result is uint || result is long || result is ulong) {
                return result;
            }

            var enumerator = ListOfSubContent(() => "function: 'Integer(...)' failed, can not evaluate content", false);
            // int.MinValue marks "no usable default", which the check below relies on.
            var integerDefault = int.MinValue;

            // -1 is handed to GetValue as its own fallback value.
            dynamic variable = FluentInterface.GetValue(enumerator, "default", (object)-1);
            if (variable is int) {
                integerDefault = variable;
            }
            if (variable is string) {
                integerDefault = variable.TryParseInt(int.MinValue);
            }

            // Any default that is present but leaves the marker, such as a double or text like
            // "abc", throws instead of being silently used.
            if (variable != null) {
                if (integerDefault == int.MinValue) {
                    throw new Exception($"function: 'Integer(... default:' {variable}'...)' failed, can not convert 'string' default content into an 'integer'");
                }
            }

            if (result is XmlNode) {
                return (result as XmlNode).GetValue(".", integerDefault);
            }
            if (result is IRootNodeElement) {
                var rootNodeElement = result as IRootNodeElement;
                return rootNodeElement.RootNode.GetValue(".", integerDefault);
            }
            if (result is string) {
                // Invariant culture with NumberStyles.Integer: "-42" parses, while "1,000" or
                // "3.5" fail and fall through to the default.
                if (int.TryParse((string)result, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) {
                    return integer;
                } else {
                    Logger?.Warn($"function: 'Integer(...'{result}'...)' failed, can not convert 'string' content into a 'double'");
                }
            }
            return integerDefault;
        } // Private EvalFunction_Integer

        /// <summary>Private (internal) functions.</summary>
        /// <example><!--<term_0001>-->Odd( Teeth1 )<!--</term_0001>--></example>
        private object EvalFunction_Odd() {
            // A negative odd value gives remainder -1, which is still non-zero, so Odd(-3) is
            // true.
            return ((int)EvaluateTermPrio10() % 2) != 0;
        } // Private EvalFunction_Odd

        /// <summary>Private (internal) functions.</summary>
        /// <example><!--<term_0001>-->RadToDegNormalize( 4 )<!--</term_0001>--></example>
        private object EvalFunction_RadToDegNormalize() {
            return (double)CommonMath.NormalizeAngle(EvaluateTermPrio10(), true) * 180d / Math.PI;
        } // Private EvalFunction_RadToDegNormalize

        /// <summary>Private (internal) functions.</summary>
        /// <example><!--<term_0001>-->RadToDeg( 4 )<!--</term_0001>--></example>
        private object EvalFunction_RadToDeg() {
            // Example: 4 radians gives 4 * 180 / π ≈ 229.18 degrees.
            return (EvaluateTermPrio10() * 180d) / Math.PI;
        } // Private EvalFunction_RadToDeg

        /// <summary>Private (internal) functions.</summary>
        /// <example><!--<term_0001>-->DegToRad( 360 )<!--</term_0001>--></example>
        private object EvalFunction_DegToRad() {
            // Example: 360 degrees gives 360 * π / 180 ≈ 6.2832 radians.
            return (EvaluateTermPrio10() * Math.PI) / 180d;
        } // Private EvalFunction_DegToRad
    } // TInterpreter
} // Zenlelio.DortaRa.InvoluteNX.Common
