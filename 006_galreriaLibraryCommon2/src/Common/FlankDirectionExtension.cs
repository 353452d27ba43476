/*
 * Converts flank directions and circle locations between their enum values and the texts
 * "left"/"right" and "tip"/"root". Each TryGet method splits a list on semicolons, commas and
 * blanks and passes each part to the matching TryConvert method. That method is given a fallback
 * that flags an unknown part. The TryGet method returns null at the first such part; otherwise it
 * returns the distinct values found.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [System.Diagnostics.DebuggerStepThrough]
  static public class FlankDirectionExtension
  {
    public const string Left = "left";
    public const string Right = "right";

    /// <summary>
    /// Returns the enum's underlying numeric value, so the result depends on the numbers
    /// TFlankDirection gives its members.
    /// </summary>
    static public double AsDouble(this TFlankDirection AFlankDirection)
    {
      return (double)AFlankDirection;
    }

    static public int AsInteger(this TFlankDirection AFlankDirection)
    {
      return (int)AFlankDirection;
    }

    static public string ConvertToString(this TFlankDirection AFlankDirection)
    {
      // Any value other than Left, including an undeclared one, gives "right".
      return AFlankDirection == TFlankDirection.Left ? Left : Right;
    }

    /// <summary>
    /// Matching is exact, so "Left" or " left" goes to the fallback with the unmatched text and
    /// then returns ADefault; a null AString does the same.
    /// </summary>
    static public TFlankDirection TryConvertToFlankDirection(this string AString, TFlankDirection ADefault, Action<string> AFallback = null)
    {
      switch (AString)
      {
        case Left: return TFlankDirection.Left;
        case Right: return TFlankDirection.Right;
      }
      AFallback?.Invoke(AString);
      return ADefault;
    }

    /// <summary>
    /// The flank directions of a list such as "left;right"; both if the text is empty or "both", null if a part is unknown.
    /// </summary>
    static public IEnumerable<TFlankDirection> TryGetFlankDirections(this string AString)
    {
      // A text of only separators, such as ";", passes this test, splits into nothing and yields
      // an empty list rather than both directions.
      if (string.IsNullOrEmpty(AString) || AString == "both")
        return new[] { TFlankDirection.Left, TFlankDirection.Right };
      var directions = new List<TFlankDirection>();
      foreach (var part in AString.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
      {
        bool known = true;
        // Left is only a placeholder: for an unknown part the fallback clears known and the method
        // returns null before the added value is used.
        directions.Add(part.TryConvertToFlankDirection(TFlankDirection.Left, _ => known = false));
        if (!known)
          return null;
      }
      // Repeats are dropped, so "right,right" gives a single Right.
      return directions.Distinct().ToList();
    }
  }

  [System.Diagnostics.DebuggerStepThrough]
  static public class CircleLocationExtension
  {
    public const string Tip = "tip";
    public const string Root = "root";

    static public string ConvertToString(this TCircleLocation ALocation)
    {
      switch (ALocation)
      {
        case TCircleLocation.Tip: return Tip;
        case TCircleLocation.Root: return Root;
        // None and any other value map to an empty string, which TryConvertToCircleLocation does
        // not accept back.
        default: return string.Empty;
      }
    }

    static public TCircleLocation TryConvertToCircleLocation(this string AString, TCircleLocation ADefault, Action<string> AFallback = null)
    {
      switch (AString)
      {
        case Tip: return TCircleLocation.Tip;
        case Root: return TCircleLocation.Root;
      }
      AFallback?.Invoke(AString);
      return ADefault;
    }

    /// <summary>
    /// The circle locations of a list such as "tip;root"; both if the text is empty, null if a part is unknown.
    /// </summary>
    static public IEnumerable<TCircleLocation> TryGetCircleLocations(this string AString)
    {
      // The text "both" is accepted here as well, as for flank directions.
      if (string.IsNullOrEmpty(AString) || AString == "both")
        return new[] { TCircleLocation.Tip, TCircleLocation.Root };
      var locations = new List<TCircleLocation>();
      foreach (var part in AString.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
      {
        bool known = true;
        // None never reaches the result, because an unknown part makes the method return null.
        locations.Add(part.TryConvertToCircleLocation(TCircleLocation.None, _ => known = false));
        if (!known)
          return null;
      }
      return locations.Distinct().ToList();
    }
  }
}
