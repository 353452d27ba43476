/*
 * Implements a Sort(...) interpreter function that reads the named parameters list, order,
 * accessor and variable, evaluates the accessor once per item with that item bound to a page
 * variable, and sorts the items by the resulting keys. A non-list yields null, a non-string order,
 * accessor or variable logs an error and returns the list unsorted, and an unknown order name
 * returns false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public sealed partial class TInterpreter : IInterpreter
    {
        private object EvalFunction_Sort()
        {
            var parameters = ListOfSubContent(() => "function: 'Sort(...)' failed, can not evaluate content", false);
            // Missing parameters fall back to defaults: no list, ascending order, and a variable
            // named item.
            var list = FluentInterface.GetValue(parameters, "list", null as object);
            var order = FluentInterface.GetValue(parameters, "order", "ascending" as object);
            var accessor = FluentInterface.GetValue(parameters, "accessor", string.Empty as object);
            var variableName = FluentInterface.GetValue(parameters, "variable", "item" as object);

            if (!(list is IList<object> items))
            {
                Logger?.Error("function: 'Sort(...)' failed, can not evaluate content (invalid parameter for list: '" + (list?.ToString() ?? "null") + "' - should be a list )");
                return null;
            }

            if (!(order is string orderName))
            {
                Logger?.Error("function: 'Sort(...)' failed, can not evaluate content (invalid parameter for order: '" + (order?.ToString() ?? "null") + "' - should be a 'ascending'/'descending' )");
                return items;
            }

            if (!(accessor is string accessorExpression))
            {
                Logger?.Error("function: 'Sort(...)' failed, can not evaluate content (invalid parameter for accessor: '" + (accessor?.ToString() ?? "null") + "' - should be an evaluable instruction )");
                return items;
            }

            if (!(variableName is string name))
            {
                Logger?.Error("function: 'Sort(...)' failed, can not evaluate content (invalid parameter for variable: '" + (variableName?.ToString() ?? "null") + "' - should be a name )");
                return items;
            }

            // Each item is paired with its computed key, so sorting by key still returns the
            // original items.
            var accessedItems = new List<(object access, object item)>(items.Count);
            var variable = new TVariable(name, null, VariableSource.Page);
            // The variable is pushed so the accessor can name the current item, and it is popped
            // again after the loop.
            VariableCache.Push(variable);
            // The expression is parsed once here and reset for each item, so every pass reads it
            // from the start.
            var expression = new Parser(accessorExpression, _DelimitersChars, _TrimChars, _LineComment, '\n');
            foreach (var item in items)
            {
                variable.Value = item;
                expression.Reset();
                // A failed accessor evaluation throws rather than logging, so no partial result is
                // returned.
                if (!EvalExpression<object>(expression, out var accessed, null, true))
                    throw new Exception("list provider, evaluation of accessor failed, no sorting {E423DE1B-1EF9-49FA-B80D-093C17FB40B4}");
                accessedItems.Add((accessed, item));
            }
            VariableCache.Pop();

            switch (orderName)
            {
                case "ascending":
                    accessedItems.SortAscending(item => item.access, true);
                    break;

                case "descending":
                    accessedItems.SortDescending(item => item.access, true);
                    break;

                default:
                    Logger?.Error("list provider, invalid value: '" + orderName + "' for parameter 'order', no sorting {DCF02BA9-33A6-44DA-8654-3DAB10F1AA87}");
                    return false;
            }

            // Builds a new list in key order, so the input list stays in its original order; with
            // keys 3, 1 and 2, ascending gives the items keyed 1, 2, 3.
            var sortedItems = new List<object>(accessedItems.Count());
            foreach (var sortedItem in accessedItems)
                sortedItems.Add(sortedItem.item);
            return sortedItems;
        }
    }
}
