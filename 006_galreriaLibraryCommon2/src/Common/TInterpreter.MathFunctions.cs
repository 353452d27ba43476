/*
 * Evaluates built-in interpreter functions: most of these methods pull their arguments from the
 * shared Parser by calling EvaluateTermPrio10 or ListOfSubContent and return a boxed result.
 * Argument lists are separated by ";" tokens, and Min, Max and Mean keep consuming arguments while
 * a ";" follows, flattening any List<object> argument into its items. GetProvider and NodeList
 * read bracketed or named parameters instead. GenerateID changes the FID counter kept on the
 * instance, so every call changes the result of later calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public sealed partial class TInterpreter : IInterpreter
    {
        #region Fields/private..

        private object EvalFunction_ArcTan()
        {
            // Math.Atan gives radians in the range -π/2 to π/2.
            return Math.Atan(EvaluateTermPrio10());
        }
        private object EvalFunction_RoundDown()
        {
            // The argument must unbox as a double. Floor rounds toward negative infinity before
            // truncating to int, so -2.5 gives -3, not -2.
            return (int)Math.Floor((double)EvaluateTermPrio10());
        }
        private object EvalFunction_RoundUp()
        {
            return (int)Math.Ceiling((double)EvaluateTermPrio10());
        }
        private object EvalFunction_GenerateID()
        {
            // Pre-increment stores the new value before returning it, so a counter at 0 yields 1
            // and then 2.
            return ++FID;
        }
        private object EvalFunction_GetProvider()
        {
            if (ProviderSource == null)
                throw new Exception("provider source is null");

            // The provider name is the next raw token, passed through ResolveTextToken before it
            // is used in the lookup.
            String provider_name = Parser.GetNextToken();
            provider_name = ResolveTextToken(provider_name);
            IReadOnlyDictionary<string, object> func_param = null;
            IReadOnlyDictionary<string, object> instance_param = null;

            // Both groups are optional, but "(...)" must come before "[...]" to be read. A missing
            // group leaves its dictionary null for the creator.
            if (Parser.ClearNextTokenIf("("))
            {
                func_param = ListOfSubContent(() => "provider parameters (...) can not evaluate for: '" + provider_name + "'");
                if (!Parser.ClearNextTokenIf(")"))
                    throw new Exception("expecting ')'");
            }
            if (Parser.ClearNextTokenIf("["))
            {
                instance_param = ListOfSubContent(() => "provider parameters [...] can not evaluate for: '" + provider_name + "'");
                if (!Parser.ClearNextTokenIf("]"))
                    throw new Exception("expecting ']'");
            }

            // Success needs both a found entry and a non-null creator; otherwise the exception
            // below is thrown.
            if (ProviderSource.GetProviderCreator(provider_name, out Func<IReadOnlyDictionary<string, object>, IReadOnlyDictionary<string, object>, IContentProvider> providerfunc) && providerfunc != null)
            {
                return providerfunc(func_param, instance_param);
            }

            throw new Exception("provider for: '" + provider_name + "' not found or null");
        }
        private object EvalFunction_Min()
        {
            // Int32.MaxValue is the start value and also stands in for null arguments, so nulls
            // never win. With dynamic, an int and a double pick the double overload, so Min(3;
            // 2.5) gives 2.5.
            dynamic value = Int32.MaxValue;
            do
            {
                dynamic evaluated_value = EvaluateTermPrio10();
                if (evaluated_value is List<object>)
                    foreach (var v in evaluated_value)
                        value = Math.Min(value, v);
                else
                    value = Math.Min(value, evaluated_value ?? Int32.MaxValue);
            } while (Parser.ClearNextTokenIf(";"));

            // A result still equal to the start value means no usable argument, and the caller
            // gets null. The same happens when an argument genuinely equals Int32.MaxValue.
            if (value == Int32.MaxValue)
                return null;

            return value;
        }
        private object EvalFunction_Max()
        {
            // Mirrors Min, with Int32.MinValue as the start value and the null-result case.
            dynamic value = Int32.MinValue;
            do
            {
                dynamic evaluated_value = EvaluateTermPrio10();
                if (evaluated_value is List<object>)
                    foreach (var v in evaluated_value)
                        value = Math.Max(value, v);
                else
                    value = Math.Max(value, evaluated_value ?? Int32.MinValue);
            } while (Parser.ClearNextTokenIf(";"));

            if (value == Int32.MinValue)
                return null;

            return value;
        }
        private object EvalFunction_Mean()
        {
            dynamic value = 0;
            int add_counter = 0;
            do
            {
                // A list adds each item and counts each one. A scalar counts as one, so Mean(2; 4;
                // 6) sums 12 over 3 and gives 4.0.
                dynamic evaluated_value = EvaluateTermPrio10();
                if (evaluated_value is List<object>)
                    foreach (var v in evaluated_value)
                    {
                        value += v;
                        add_counter++;
                    }
                else
                {
                    value += evaluated_value;
                    add_counter++;
                }
            } while (Parser.ClearNextTokenIf(";"));

            // The count is zero only when every argument was an empty list. In that case NaN
            // avoids dividing by zero.
            switch (add_counter)
            {
                case 0:
                    return Double.NaN;
                default:
                    break;
            }

            return (double)value / add_counter;
        }
        private object EvalFunction_Abs()
        {
            return Math.Abs((double)EvaluateTermPrio10());
        }
        /// <summary>
        /// Expects exactly three ";"-separated arguments: a double diameter, a double base diameter
        /// and a string scale name. A missing separator or a wrong type throws.
        /// </summary>
        private object EvalFunction_Spezial_ConvertDiameterTo()
        {
            object evaluated_value = EvaluateTermPrio10();
            if (!Parser.ClearNextTokenIf(";"))
                throw new Exception("function: 'ConvertDiameterTo(...; ... )");
            object evaluated_baseunit = EvaluateTermPrio10();
            if (!Parser.ClearNextTokenIf(";"))
                throw new Exception("function: 'ConvertDiameterTo(...; ... )");
            object evaluated_scale = EvaluateTermPrio10();

            if (evaluated_value is double)
                if (evaluated_baseunit is double)
                    if (evaluated_scale is string)
                    {
                        double value = ProfileBaseExtension.ConvertDiameterToProfileScale((double)evaluated_value, (double)evaluated_baseunit, ProfileBaseExtension.TryConvertToProfileBase(evaluated_scale as string, TProfileBase.WorkingLength));
                        // For "angular_position" the converted value is multiplied by 180/π, so
                        // π/2 becomes 90.
                        if ((evaluated_scale as string) == "angular_position") value *= (180.0 / Math.PI);

                        return value;
                    }
                    else
                        throw new Exception("function: 'ConvertDiameterTo(...; ... invalid scaleType )");
                else
                    throw new Exception("function: 'ConvertDiameterTo(...; ... invalid basediameter )");
            else
                throw new Exception("function: 'ConvertDiameterTo(...; ... invalid diameter )");
        }
        private object EvalFunction_NodeList()
        {
            List<object> result_node_set = new List<object>();

            // The content is read as named parameters: "source" for the node and "select" for the
            // XPath expression.
            var func_params = ListOfSubContent(() => "function: 'NodeList(...)' failed, can not evaluate content");
            object source_node = FluentInterface.GetValue<string, object>(func_params, "source", null);
            String xpath_select = FluentInterface.GetValue<string, object>(func_params, "select", "");

            // An empty or absent select skips the query, and an empty list is returned.
            if (xpath_select != null && xpath_select.Length > 0)
            {
                XmlNodeList xnl = null;
                // Only XmlNode and IRootNodeElement sources are queried. Any other source leaves
                // xnl null and yields an empty list.
                if (source_node is XmlNode)
                    xnl = (source_node as XmlNode).SelectNodes(xpath_select);
                if (source_node is IRootNodeElement)
                    xnl = (source_node as IRootNodeElement).SelectNodes(xpath_select);

                if (xnl != null)
                    foreach (XmlNode xn in xnl)
                        result_node_set.Add(xn);
            }

            return result_node_set;
        }
        #endregion
    }
}
