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
      return ADictionary != null && ADictionary.TryGetValue(AKey, out TValue value) ? value : ADefault;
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
      foreach (var item in ASource)
        return item;
      return ADefault;
    }

    public static bool Contains<T>(this IEnumerable<T> ASource, Func<T, bool> APredicate)
    {
      return ASource.Any(APredicate);
    }

    public static int IndexOf<T>(this IList<T> AList, Func<T, bool> APredicate)
    {
      for (int i = 0; i < AList.Count; i++)
        if (APredicate(AList[i]))
          return i;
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
      return ASource.Skip(AStart).Take(ACount);
    }

    /// <summary>
    /// The elements from AStart to AEnd (not included).
    /// </summary>
    public static IEnumerable<T> Slice<T>(this IEnumerable<T> ASource, int AStart, int AEnd)
    {
      return ASource.Skip(AStart).Take(AEnd - AStart);
    }

    public static IEnumerable<T> GenerateElements<T>(int ACount, Func<int, T> AGenerator)
    {
      for (int i = 0; i < ACount; i++)
        yield return AGenerator(i);
    }

    /// <summary>
    /// Sorts the list in place by the key; equal keys keep their order.
    /// </summary>
    public static void SortAscending<T, TKey>(this List<T> AList, Func<T, TKey> AKey, bool AStable = true)
    {
      var sorted = AList.OrderBy(AKey).ToList();
      AList.Clear();
      AList.AddRange(sorted);
    }

    public static void SortDescending<T, TKey>(this List<T> AList, Func<T, TKey> AKey, bool AStable = true)
    {
      var sorted = AList.OrderByDescending(AKey).ToList();
      AList.Clear();
      AList.AddRange(sorted);
    }

    public static void DoWithIndex<T>(this IEnumerable<T> ASource, Action<T, long> AAction)
    {
      long index = 0;
      foreach (var item in ASource)
        AAction(item, index++);
    }

    /// <summary>
    /// The numbers a mark list names ("1, 3, 5-8"; "all" for 1 to AMaximum), each from 1 to AMaximum; null where the list is invalid.
    /// </summary>
    public static IEnumerable<int> GetAllMarkedNumbers(this string AMarks, int AMaximum)
    {
      if (AMarks != null && AMarks.Trim() == "all")
        return Enumerable.Range(1, AMaximum).ToList();
      var numbers = GetAllMarkedNumbers2(AMarks);
      return numbers != null && numbers.All(n => n >= 1 && n <= AMaximum) ? numbers : null;
    }

    /// <summary>
    /// The numbers a mark list names ("1, 3, 5-8", separated by commas, semicolons or blanks), in ascending order; null where the list is invalid.
    /// </summary>
    public static IEnumerable<int> GetAllMarkedNumbers2(this string AMarks)
    {
      if (string.IsNullOrWhiteSpace(AMarks))
        return null;
      var numbers = new SortedSet<int>();
      foreach (string mark in AMarks.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
      {
        string[] bounds = mark.Split('-');
        if (bounds.Length > 2 || !int.TryParse(bounds[0], out int first))
          return null;
        int last = first;
        if (bounds.Length == 2 && !int.TryParse(bounds[1], out last) || last < first)
          return null;
        for (int n = first; n <= last; n++)
          numbers.Add(n);
      }
      return numbers.ToList();
    }
  }
}
