using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Small helpers on strings, sequences, lists and dictionaries, written to be chained.
  /// </summary>
  public static class FluentInterface
  {
    /// <summary>
    /// The value stored under the key, or the default where the key is missing.
    /// </summary>
    public static dynamic GetValue<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> ADictionary, TKey AKey, TValue ADefault = default)
    {
      // The result is dynamic, so its use at the caller is bound at run time. A null dictionary
      // also yields ADefault.
      return ADictionary != null && ADictionary.TryGetValue(AKey, out TValue value) ? value : ADefault;
    }

    /// <summary>
    /// Stores the value under the key, replacing one stored before.
    /// </summary>
    public static IDictionary<TKey, TValue> AddValue<TKey, TValue>(this IDictionary<TKey, TValue> ADictionary, TKey AKey, TValue AValue)
    {
      ADictionary[AKey] = AValue;
      return ADictionary;
    }

    /// <summary>
    /// Goes through the indexer, so a later pair with a key already present overwrites the earlier
    /// value instead of throwing.
    /// </summary>
    public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> ADictionary, IEnumerable<KeyValuePair<TKey, TValue>> AValues)
    {
      foreach (var value in AValues)
        ADictionary.AddValue(value.Key, value.Value);
    }

    public static bool IsNullOrEmpty(this string AString)
    {
      return string.IsNullOrEmpty(AString);
    }

    public static bool IsNullOrEmpty<T>(this IEnumerable<T> ASource)
    {
      return ASource == null || !ASource.Any();
    }

    public static T FirstOrDefaultIfEmpty<T>(this IEnumerable<T> ASource, T ADefault)
    {
      // Unlike FirstOrDefault, an empty source gives ADefault rather than default(T); a null
      // source throws.
      foreach (var item in ASource)
        return item;
      return ADefault;
    }

    /// <summary>
    /// Same as Any with a predicate; the name only reads better in chains.
    /// </summary>
    public static bool Contains<T>(this IEnumerable<T> ASource, Func<T, bool> APredicate)
    {
      return ASource.Any(APredicate);
    }

    public static int IndexOf<T>(this IEnumerable<T> AList, Func<T, bool> APredicate)
    {
      int i = 0;
      foreach (var item in AList)
      {
        if (APredicate(item))
          return i;
        i++;
      }
      return -1;
    }

    public static T Find<T>(this IEnumerable<T> ASource, Func<T, bool> APredicate)
    {
      return ASource.FirstOrDefault(APredicate);
    }

    /// <summary>
    /// ACount elements from AStart on.
    /// </summary>
    public static IEnumerable<T> Subset<T>(this IEnumerable<T> ASource, int AStart, int ACount)
    {
      // Skip and Take clamp at the end: Subset(8, 5) on ten items gives the last two.
      return ASource.Skip(AStart).Take(ACount);
    }

    /// <summary>
    /// The elements from AStart to AEnd (not included).
    /// </summary>
    public static IEnumerable<T> Slice<T>(this IEnumerable<T> ASource, int AStart, int AEnd)
    {
      // Slice(2, 5) gives the items at 2, 3 and 4; with AEnd not above AStart the result is empty.
      return ASource.Skip(AStart).Take(AEnd - AStart);
    }

    /// <summary>
    /// Lazy: AGenerator runs again on each enumeration, and not at all for ACount of 0 or less.
    /// </summary>
    public static IEnumerable<T> GenerateElements<T>(this int ACount, Func<int, T> AGenerator)
    {
      for (int i = 0; i < ACount; i++)
        yield return AGenerator(i);
    }

    /// <summary>
    /// Sorts the list (or array) in place by the key; equal keys keep their order.
    /// </summary>
    public static void SortAscending<T, TKey>(this IList<T> AList, Func<T, TKey> AKey, bool AStable = true)
    {
      SortSelective(AList, AKey, AStable, false);
    }

    /// <summary>
    /// The items that do not match; the matching ones, in their order, are handed out.
    /// </summary>
    public static IList<T> DeList<T>(this IList<T> AList, Func<T, bool> APredicate, out IList<T> AMatching)
    {
      // APredicate runs twice per item, so it has to give the same answer both times and should
      // have no side effects.
      AMatching = AList.Where(APredicate).ToList();
      return AList.Where(item => !APredicate(item)).ToList();
    }

    public static void SortDescending<T, TKey>(this IList<T> AList, Func<T, TKey> AKey, bool AStable = true)
    {
      SortSelective(AList, AKey, AStable, true);
    }

    /// <summary>
    /// Sorts the list (or array) in place by the key, ascending or descending; the sort is stable.
    /// </summary>
    public static void SortSelective<T, TKey>(this IList<T> AList, Func<T, TKey> AKey, bool AStable, bool ADescending)
    {
      // LINQ ordering is stable. The order is materialized before the write-back because AList
      // itself is overwritten in place.
      var sorted = (ADescending ? AList.OrderByDescending(AKey) : AList.OrderBy(AKey)).ToList();
      for (int i = 0; i < sorted.Count; i++)
        AList[i] = sorted[i];
    }

    /// <summary>
    /// Stable merge sort of the list (or array) in place, for points acquired in no particular order.
    /// </summary>
    public static void Mergesort_Ascending<T>(this IList<T> AList, Func<T, double> AKey)
    {
      // Each key is computed once per item; the pass below sorts the index array, not the items.
      var keys = AList.Select(AKey).ToArray();
      var items = AList.ToArray();
      var order = Enumerable.Range(0, items.Length).ToArray();
      var buffer = new int[items.Length];
      // Bottom-up passes with runs of width 1, 2, 4 and so on; five items take the widths 1, 2 and
      // 4.
      for (int width = 1; width < items.Length; width *= 2)
      {
        for (int start = 0; start < items.Length; start += 2 * width)
        {
          // The last run of a pass may be shorter or empty, so both bounds are clamped to the
          // length.
          int middle = Math.Min(start + width, items.Length), end = Math.Min(start + 2 * width, items.Length);
          int left = start, right = middle, k = start;
          while (left < middle || right < end)
            buffer[k++] = (right >= end || (left < middle && keys[order[left]] <= keys[order[right]])) ? order[left++] : order[right++];
        }
        // The runs cover the whole array in every pass, so every buffer slot has been written
        // before the copy.
        Array.Copy(buffer, order, items.Length);
      }
      for (int i = 0; i < items.Length; i++)
        AList[i] = items[order[i]];
    }

    public static void Swap<T>(this IList<T> AList, int AIndex1, int AIndex2)
    {
      T item = AList[AIndex1];
      AList[AIndex1] = AList[AIndex2];
      AList[AIndex2] = item;
    }

    public static IList<TResult> Extract<T, TResult>(this IEnumerable<T> ASource, Func<T, TResult> ASelector)
    {
      return ASource.Select(ASelector).ToList();
    }

    /// <summary>
    /// A copy of the sequence, so that the source may change while the copy is walked through.
    /// </summary>
    public static List<T> Copy<T>(this IEnumerable<T> ASource)
    {
      // The list holds the same references; the elements themselves are not copied.
      return ASource.ToList();
    }

    public static void AddRange<T>(this IList<T> AList, IEnumerable<T> AItems)
    {
      foreach (var item in AItems)
        AList.Add(item);
    }

    /// <summary>
    /// The elements that are of the type TResult.
    /// </summary>
    public static IEnumerable<TResult> WhereCast<T, TResult>(this IEnumerable<T> ASource)
    {
      // Null elements are dropped along with those of other types.
      return ASource.OfType<TResult>();
    }

    public static void DoWithIndex<T>(this IEnumerable<T> ASource, Action<T, long> AAction)
    {
      long index = 0;
      foreach (var item in ASource)
        AAction(item, index++);
    }

    /// <summary>
    /// The numbers a mark list names ("1, 3, 5-8"; "all" for 1 to AMaximum), each from 0 to AMaximum; null where the list is invalid.
    /// </summary>
    public static IEnumerable<int> GetAllMarkedNumbers(this string AMarks, int AMaximum)
    {
      // "all" gives 1 to AMaximum without 0, while explicit marks may name 0. A negative AMaximum
      // makes Enumerable.Range throw.
      if (AMarks != null && AMarks.Trim() == "all")
        return Enumerable.Range(1, AMaximum).ToList();
      var numbers = GetAllMarkedNumbers2(AMarks);
      // A single number outside 0 to AMaximum makes the whole list invalid.
      return numbers != null && numbers.All(n => n >= 0 && n <= AMaximum) ? numbers : null;
    }

    /// <summary>
    /// The numbers a mark list names ("1, 3, 5-8", separated by commas, semicolons or blanks), in ascending order; null where the list is invalid.
    /// </summary>
    public static IEnumerable<int> GetAllMarkedNumbers2(this string AMarks)
    {
      // A blank text gives null, not an empty list.
      if (string.IsNullOrWhiteSpace(AMarks))
        return null;
      var numbers = new SortedSet<int>();
      foreach (string mark in AMarks.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
      {
        // A negative number cannot be written: "-3" splits into "" and "3", the empty part fails
        // to parse, and the result is null.
        string[] bounds = mark.Split('-');
        if (bounds.Length > 2 || !int.TryParse(bounds[0], out int first))
          return null;
        int last = first;
        // && binds tighter than ||, so last < first is tested for single numbers too, where last
        // equals first. "8-5" gives null.
        if (bounds.Length == 2 && !int.TryParse(bounds[1], out last) || last < first)
          return null;
        for (int n = first; n <= last; n++)
          numbers.Add(n);
      }
      // The SortedSet drops duplicates and sorts: "3, 1, 2-3" gives 1, 2, 3.
      return numbers.ToList();
    }
  }
}
