/*
 * Converts between worm model enum values and their two-letter uppercase names, and parses names
 * case-insensitively.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public static class WormModelExtension
  {
    public const string ZI = @"ZI";
    public const string ZA = @"ZA";
    public const string ZN = @"ZN";
    public const string ZK = @"ZK";

    public static string ConvertToString(this TWormModel AModel)
    {
      switch (AModel)
      {
        case TWormModel.ZI:
          return ZI;
        case TWormModel.ZA:
          return ZA;
        case TWormModel.ZN:
          return ZN;
        case TWormModel.ZK:
          return ZK;
        default:
          throw new IndexOutOfRangeException(@"{533C28C4-0AF8-4A45-B4F9-3045097CD1F0}" + AModel.ToString());
      }
    }

    /// <summary>
    /// The input is uppercased before matching, so "zk" yields ZK. Unmatched text reaches the
    /// fallback in its original casing, and ADefault, ZI unless given, is returned.
    /// </summary>
    public static TWormModel TryConvertToWormModel(this string AString, TWormModel ADefault = TWormModel.ZI, Action<string> AFallback = null)
    {
      switch (AString.ToUpper())
      {
        case ZI:
          return TWormModel.ZI;
        case ZA:
          return TWormModel.ZA;
        case ZN:
          return TWormModel.ZN;
        case ZK:
          return TWormModel.ZK;
      }
      if (AFallback is object) AFallback(AString);
      return ADefault;
    }
  }
}
