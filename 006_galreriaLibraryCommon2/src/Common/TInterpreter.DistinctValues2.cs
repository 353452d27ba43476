/*
 * Implements the interpreter function DistinctValues2, which reads a list and optional accessor,
 * variable and operation parameters and returns a new list. With no accessor and the "remove"
 * operation, items are de-duplicated directly. Otherwise each item is bound to a page variable,
 * the accessor expression is evaluated to get a key, and items are compared by key. "remove" keeps
 * the first item per key, "remove_all" drops every item whose key repeats, and "filter" keeps only
 * items whose key repeats. A non-list parameter yields null, while any other bad parameter is
 * logged and the input list is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public sealed partial class TInterpreter : IInterpreter
    {
        private object EvalFunction_DistinctValues2()
        {
            var result = ListOfSubContent(() => "error function: DistinctValues2(...); can't evaluate parameters", false);

            if (!(result.GetValue<string, object>("list", null) is IList<object> list))
            {
                Logger?.Error(@"function: 'DistinctValues2(...)' failed, can not evaluate content (invalid parameter for list: '" + (result.GetValue<string, object>("list", null)?.ToString() ?? "null") + @"' - should be a list )");
                return null;
            }

            // An empty accessor, which is also the default, means each item serves as its own key.
            if (!(result.GetValue<string, object>("accessor", string.Empty) is string accessor))
            {
                Logger?.Error(@"function: 'DistinctValues2(...)' failed, can not evaluate content (invalid parameter for accessor: '" + (result.GetValue<string, object>("accessor", string.Empty)?.ToString() ?? "null") + @"' - should be an evaluable instruction )");
                return list;
            }

            // This is the name under which the accessor expression sees the current element; it
            // defaults to "item".
            if (!(result.GetValue<string, object>("variable", "item") is string variable))
            {
                Logger?.Error(@"function: 'DistinctValues2(...)' failed, can not evaluate content (invalid parameter for variable: '" + (result.GetValue<string, object>("variable", "item")?.ToString() ?? "null") + @"' - should be a string )");
                return list;
            }

            if (!(result.GetValue<string, object>("operation", "remove") is string operation))
            {
                Logger?.Error(@"function: 'DistinctValues2(...)' failed, can not evaluate content (invalid parameter for operation: '" + (result.GetValue<string, object>("operation", "remove")?.ToString() ?? "null") + @"' - should be a string )");
                return list;
            }

            if (!(operation == "remove" || operation == "remove_all" || operation == "filter"))
            {
                Logger?.Error(@"function: 'DistinctValues2(...)' failed, can not evaluate content (invalid parameter for operation: '" + (operation?.ToString() ?? "null") + @"' - should be in ['remove', 'remove_all', 'filter'] )");
                return list;
            }

            // handle easy case
            if (string.IsNullOrEmpty(accessor) && operation == "remove")
            {
                // Contains compares with Equals and keeps the first occurrence in order, so
                // [1,2,1,3] becomes [1,2,3].
                var otherList = new List<object>();

                foreach (var item in list)
                {
                    if (!otherList.Contains(item))
                        otherList.Add(item);
                }

                return otherList;
            }

            // Each pair holds (key, original item), so comparisons use keys while the output still
            // returns the items.
            var keyValuePairList = new List<(dynamic, dynamic)>(list.Count);

            // evaluate key list
            var variableScope = new TVariable(variable, null, VariableSource.Page);
            // The pushed scope is always popped in the finally block, even when evaluation throws,
            // which keeps VariableCache balanced.
            VariableCache.Push(variableScope);

            try
            {
                var providerParser = new Parser(accessor, _DelimitersChars, _TrimChars, _LineComment, _LineEnd);
                foreach (var item in list)
                {
                    variableScope.Value = item;
                    // A single parser is reused, so Reset makes each evaluation read the accessor
                    // from its start.
                    providerParser.Reset();

                    // When the accessor is empty, which happens here only for "remove_all" or
                    // "filter", the key stays the item itself.
                    object key = item;
                    if (!string.IsNullOrEmpty(accessor) && EvalExpression<object>(providerParser, out key) == false)
                        throw new Exception("list provider, evaluation of accessor failed, no sorting {E423DE1B-1EF9-49FA-B80D-093C17FB40B4}");

                    keyValuePairList.Add((key, item));
                }
            }
            finally
            {
                VariableCache.Pop();
            }

            if (operation == "remove" || operation == "remove_all")
            {
                var remove_all = operation == "remove_all";

                // find and remove equal to first appearance of item

                for (var outerIndex = 0; outerIndex < keyValuePairList.Count - 1; outerIndex++)
                {
                    var outerKey = keyValuePairList[outerIndex].Item1;

                    var innerIndex = outerIndex + 1;
                    var removed = false;
                    while (innerIndex < keyValuePairList.Count)
                    {
                        // Both keys are dynamic, so == is resolved at run time from their actual
                        // types.
                        if (outerKey == keyValuePairList[innerIndex].Item1)
                        {
                            // The index is not advanced because the next element shifts into this
                            // slot.
                            keyValuePairList.RemoveAt(innerIndex);
                            removed = true;
                        }
                        else
                        {
                            innerIndex++;
                        }
                    }

                    // For keys [a,b,a,c], "remove" yields [a,b,c], while "remove_all" also deletes
                    // the first a and yields [b,c].
                    if (remove_all && removed)
                    {
                        keyValuePairList.RemoveAt(outerIndex);
                        // Stepping back lets the loop increment revisit this index, which now
                        // holds the next element.
                        outerIndex--;
                    }
                }
            }
            
            if (operation == "filter")
            {
                // The index advances only when an entry is kept, because a removal shifts the next
                // entry into this slot.
                for (var outerIndex = 0; outerIndex < keyValuePairList.Count;)
                {
                    var outerKey = keyValuePairList[outerIndex].Item1;

                    var removed = false;
                    // The scan covers the whole list, including earlier entries, and skips only
                    // the entry itself.
                    for (var innerIndex = 0; innerIndex < keyValuePairList.Count; innerIndex++)
                    {
                        if (outerKey == keyValuePairList[innerIndex].Item1 && (outerIndex == innerIndex) == false)
                        {
                            removed = true;
                        }
                    }

                    if (removed)
                    {
                        outerIndex++;
                    }
                    else
                    {
                        // Only keys that occur once are removed, so the counts of repeated keys
                        // never change, and [a,b,a,c] yields [a,a].
                        keyValuePairList.RemoveAt(outerIndex);
                    }
                }
            }

            // The projection keeps the surviving items in their original relative order.
            var outputValueList = new List<object>(keyValuePairList.Select(item => item.Item2));

            // return result
            return outputValueList;
        }
    }
}
