/*
 * Converts helix locations (gap, tip, root) to and from lowercase string tokens, and exposes
 * single-element location sets for root and tip.
 */
using System;
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [System.Diagnostics.DebuggerStepThrough]
  public static class HelixLocationExtension
  {
    public const string Gap = @"gap";
    public const string Tip = @"tip";
    public const string Root = @"root";

    public static string ConvertToString(this THelixLocation AHelixLocation)
    {
      switch (AHelixLocation)
      {
        case THelixLocation.Gap:
          return Gap;
        case THelixLocation.Tip:
          return Tip;
        case THelixLocation.Root:
          return Root;
        default:
          throw new IndexOutOfRangeException(@"{8DFB880D-0C10-44DE-90BF-D5D0B7CD5DC6}" + AHelixLocation.ToString());
      }
    }
    /// <summary>
    /// Any string other than the three exact tokens, null included, goes to the optional fallback
    /// and then yields ADefault.
    /// </summary>
    public static THelixLocation TryConvertToHelixLocation(this string AString, THelixLocation ADefault, Action<string> AFallback = null)
    {
      switch (AString)
      {
        case Gap:
          return THelixLocation.Gap;
        case Tip:
          return THelixLocation.Tip;
        case Root:
          return THelixLocation.Root;
      }
      if (AFallback is object) AFallback(AString);
      return ADefault;
    }

    /// <summary>
    /// Each set is a one-element array typed as IEnumerable, so callers can pass it wherever a list
    /// of locations is expected.
    /// </summary>
    public static readonly IEnumerable<THelixLocation> RooTHelixLocations    = new THelixLocation[] { THelixLocation.Root };
    public static readonly IEnumerable<THelixLocation> TipCircleLocations    = new THelixLocation[] { THelixLocation.Tip };
  }
}
