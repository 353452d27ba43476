/*
 * Evaluates named list operations for the interpreter: a switch on the function name picks an
 * operation that runs on the source list. Its arguments come in a name-to-value dictionary in
 * which the empty-string key holds the single positional argument. Surplus arguments only log a
 * warning, but a missing positional argument throws. Operations that change contents build and
 * return a new List<object>, so the caller's list is left as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.String;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public sealed partial class TInterpreter : IInterpreter
    {
        /// <summary>
        /// Returns an int for Count and IndexOf, a bool for Contains, and a list for the other
        /// names. An unknown name throws.
        /// </summary>
        private object EvalListFunctions(IList<object> ASourceList, string AFunctionName, IReadOnlyDictionary<string, object> AFunctionParameters)
        {

            // Only RemoveAtIndex reads this; it records whether the index argument could be
            // converted.
            bool locConverted = false;
            switch (AFunctionName)
            {
                case "Count":
                    if (!AFunctionParameters.IsNullOrEmpty())
                        Logger?.Warn("list function: 'Count' accept no parameter");
                    return ASourceList.Count;
                case "Reverse":
                    // Defaults to true, so a bare Reverse with no argument reverses the list.
                    bool locReverse = true;
                    if (!AFunctionParameters.IsNullOrEmpty())
                    {
                        if(AFunctionParameters.Count() > 1)
                            Logger?.Warn("list function: 'Reverse(bool)' support only zero or one standard argument - " + AFunctionParameters.Count() + " detected");
                        // Any named arguments are ignored. Only the empty-string key counts as the
                        // positional argument.
                        if (!AFunctionParameters.TryGetValue("", out object locObject)) 
                            throw new Exception("list function: 'Reverse(bool)' failed, no standard argument found");
                        switch (locObject)
                        {
                            case bool locBool:
                                locReverse = locBool;
                                break;
                            default:
                                throw new Exception("list function Reverse(bool) expecting 'bool' standard parameter - found: '" + (locObject?.ToString() ?? "null'"));
                        }
                    }
                    // Reverses a copy. With Reverse(false) the same source instance is returned,
                    // not a copy.
                    if (locReverse)
                    {
                        List<object> locList = new List<object>(ASourceList);
                        locList.Reverse();
                        return locList;
                    }
                    return ASourceList;
                case "Concate":
                    if (AFunctionParameters.IsNullOrEmpty())
                        throw new Exception("list function: 'Concate(list)' needs an standard argument - another list should be added to the list");
                    if(AFunctionParameters.Count() > 1)
                        Logger?.Warn("list function: 'Concate(list)' support only one standard argument - " + AFunctionParameters.Count() + " detected");
                    if (!AFunctionParameters.TryGetValue("", out object locParam))
                        throw new Exception("list function: 'Concate(list)' failed, no standard argument found");
                    // Only a value typed as IList<object> is accepted. Any other list type, such
                    // as List<int>, reaches the throw below.
                    if (locParam is IList<object> locConcateList)
                    {
                        List<object> locResult = new List<object>(ASourceList);
                        locResult.AddRange(locConcateList);
                        return locResult;
                    }
                    throw new Exception("list-function: 'Concate(...)' failed, expect a <list>, value of key is: " + (locParam?.ToString() ?? "null") + "' - should be a list )");
                case "Contains":
                    if(AFunctionParameters.IsNullOrEmpty())
                        throw new Exception("list function: 'Contains(...)' needs an standard argument - item should be tested for presence in the list");
                    if(AFunctionParameters.Count() > 1)
                        Logger?.Warn("list function: 'Contains(...)' support only one standard argument - " + AFunctionParameters.Count() + " detected");
                    if (!AFunctionParameters.TryGetValue("", out dynamic locParam2))
                        throw new Exception("list function: 'Contains(...)' failed, no standard argument found");
                    // A null argument gives a null type. A null list item also has a null type, so
                    // null matches null.
                    var locType2 = locParam2?.GetType();
                    foreach (dynamic locObj in ASourceList)
                    {
                        // The types must match exactly before the dynamic == is tried. For
                        // example, an int item 1 and a long argument 1 have different types, so
                        // the result is false even though the values are equal. Strings compare by
                        // value through the string operator.
                        if (locObj?.GetType() == locType2 && locObj == locParam2)
                            return true;
                    }
                    return false;
                case "Add":
                    if (AFunctionParameters.IsNullOrEmpty())
                        throw new Exception("list function: 'Add(...)' needs an standard argument - item should be added to the list");
                    if(AFunctionParameters.Count() > 1)
                        Logger?.Warn("list function: 'Add(...)' support only one standard argument - " + AFunctionParameters.Count() + " detected");
                    if (!AFunctionParameters.TryGetValue("", out object locParam3))
                        throw new Exception("list function: 'Add(...)' failed, no standard argument found");
                    // The argument is appended to a copy, so the source list is not modified.
                    List<object> locList2 = new List<object>(ASourceList);
                    locList2.Add(locParam3);
                    return locList2;
                case "IndexOf":
                    if(AFunctionParameters.IsNullOrEmpty())
                        throw new Exception("list function: 'IndexOf(...)' needs an standard argument - index should be found in the list");
                    if(AFunctionParameters.Count() > 1)
                        Logger?.Warn("list function: 'IndexOf(...)' support only one standard argument - " + AFunctionParameters.Count() + " detected");
                    if (!AFunctionParameters.TryGetValue("", out object locParam4))
                        throw new Exception("list function: 'IndexOf(...)' failed, no standard argument found");
                    // Uses the list's own IndexOf, which relies on Equals and returns -1 when
                    // nothing matches. A boxed int 1 does not equal a long 1.
                    return ASourceList.IndexOf(locParam4);
                case "Remove":
                    // Removal by value is handed to a separate helper, which gets the whole
                    // argument dictionary.
                    return EvalFunction_ListRemove(ASourceList, AFunctionParameters);
                case "RemoveAtIndex":
                    if(AFunctionParameters.IsNullOrEmpty())
                        throw new Exception("list function: 'RemoveAtIndex(int)' needs an standard argument - index should be removed from the list");
                    if(AFunctionParameters.Count() > 1)
                        Logger?.Warn("list function: 'RemoveAtIndex(int)' support only one standard argument - " + AFunctionParameters.Count() + " detected");
                    if (!AFunctionParameters.TryGetValue("", out dynamic locParam5))
                        throw new Exception("list function: 'RemoveAtIndex(int)' failed, no standard argument found");
                    // -1 is the fallback if conversion fails. In that case the conversion notifier
                    // runs and then the call throws, so -1 is never used as an index.
                    int locValue = Utilities.ConvertVariant(locParam5, -1, out locConverted);
                    if (!locConverted)
                    {
                        ConvertVariantNotify(locParam5, typeof(int));
                        throw new Exception("list-function: 'RemoveAtIndex(int)' failed, expect a int as index - value is: " + (locParam5?.ToString() ?? "null") + "' - should be a int )");
                    }
                    // RemoveAt on the copy throws ArgumentOutOfRangeException if the index is
                    // negative or not less than the count. For example, index 3 on a three-item
                    // list throws.
                    List<object> locList3 = new List<object>(ASourceList);
                    locList3.RemoveAt(locValue);
                    return locList3;
                default:
                    throw new Exception("list function: '" + AFunctionName + "' not found");
            }
        }
    }
}
