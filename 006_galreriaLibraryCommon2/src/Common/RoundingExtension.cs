/*
 * Rounds doubles to a number of decimals under a chosen rounding mode, and converts that mode to
 * and from a string token.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [System.Diagnostics.DebuggerStepThrough]
  public static class RoundingExtension
  {
    /// <summary>
    /// The empty string is the token for Standard, so parsing an empty string yields
    /// Rounding.Standard rather than the default.
    /// </summary>
    public const string Standard = @"";
    public const string AwayFromZero = @"away_from_zero";
    public const string Up = @"up";
    public const string Down = @"down";

    /// <summary>
    /// factor is 10 to the power ADecimals. For example, with 2 decimals the factor is 100, and
    /// 1.231 rounds Up to ceil(123.1)/100 = 1.24 and Down to floor(123.1)/100 = 1.23.
    /// </summary>
    public static double Round(this double AValue, int ADecimals, Rounding ARounding)
    {
      double factor = Math.Pow(10.0, ADecimals);
      switch (ARounding)
      {
        case Rounding.AwayFromZero:
          return Math.Round(AValue, ADecimals, MidpointRounding.AwayFromZero);
        // Ceiling moves toward positive infinity, so for negative values Up brings them closer to
        // zero: -1.231 with 2 decimals becomes ceil(-123.1)/100 = -1.23.
        case Rounding.Up:
          return Math.Ceiling(AValue * factor) / factor;
        case Rounding.Down:
          return Math.Floor(AValue * factor) / factor;
        // Standard and any unlisted mode use Math.Round's default midpoint rule, which rounds to
        // even: 0.125 with 2 decimals gives 0.12, while AwayFromZero gives 0.13.
        default:
          return Math.Round(AValue, ADecimals);
      }
    }

    public static string ConvertToString(this Rounding ARounding)
    {
      switch (ARounding)
      {
        case Rounding.Standard:
          {
            return Standard;
          }
        case Rounding.AwayFromZero:
          {
            return AwayFromZero;
          }
        case Rounding.Up:
          {
            return Up;
          }
        case Rounding.Down:
          {
            return Down;
          }
        default:
          {
            throw new IndexOutOfRangeException(ARounding.ToString());
          }
      }
    }

    /// <summary>
    /// Only exact tokens match, so strings such as "UP" go to the fallback and return ADefault.
    /// </summary>
    public static Rounding TryConvertToRounding(this string AString, Rounding ADefault, Action<string> AFallback = null)
    {
      switch (AString)
      {
        case Standard:
          {
            return Rounding.Standard;
          }
        case AwayFromZero:
          {
            return Rounding.AwayFromZero;
          }
        case Up:
          {
            return Rounding.Up;
          }
        case Down:
          {
            return Rounding.Down;
          }
      }
      if ((AFallback is object))
        AFallback(AString);
      return ADefault;
    }
  }
}
