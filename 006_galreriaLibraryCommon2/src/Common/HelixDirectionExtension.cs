/*
 * Converts the helix direction to and from names and to signs, and uses that sign to set the sign
 * of helix angles.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  using System.Windows;

  [System.Diagnostics.DebuggerStepThrough]
  static public class HelixDirectionExtension
  {
    public const string Right = "right";
    public const string Straight = "straight";
    public const string Left = "left";

    static public string ConvertToString(this THelixDirection AHelixDirection)
    {
      switch (AHelixDirection) {
        case THelixDirection.Right: return Right;
        case THelixDirection.Straight: return Straight;
        case THelixDirection.Left: return Left;
        default: throw new System.IndexOutOfRangeException("{543E27A4-D801-4A19-87BD-44616753C09A} " + AHelixDirection.ToString());
      }
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Unmatched text goes to the fallback, if any, and
    /// ADefault is returned.
    /// </summary>
    static public THelixDirection TryConvertToHelixDirection(this string AString, THelixDirection ADefault, Action<string> AFallback = null)
    {
      switch (AString) {
        case Right : return THelixDirection.Right;
        case Straight : return THelixDirection.Straight;
        case Left : return THelixDirection.Left;
        default: {
          if(AFallback != null) AFallback(AString);
          return ADefault; 
        }
      }
    }

    /// <summary>
    /// Keeps the angle's magnitude and sets its sign from the direction: -15 with Right gives 15,
    /// 15 with Left gives -15, and Straight gives 0 whatever the input. An unlisted direction
    /// returns NaN instead of throwing, unlike the other conversions here.
    /// </summary>
    public static double AdjustBetaSign(this double ABeta, THelixDirection AHelixDirection)
    {
      switch (AHelixDirection) {
        case THelixDirection.Right: return Math.Abs(ABeta);
        case THelixDirection.Straight: return 0.0;
        case THelixDirection.Left: return -Math.Abs(ABeta);
        default: return Double.NaN;
      }
    }

    /// <summary>
    /// Right is +1, Straight 0 and Left -1. AsDouble below gives the same values as doubles.
    /// </summary>
    static public int AsInteger(this THelixDirection AHelixDirection)
    {
      switch (AHelixDirection) {
        case THelixDirection.Right: return 1;
        case THelixDirection.Straight: return 0;
        case THelixDirection.Left: return -1;
        default: throw new IndexOutOfRangeException("{812BF11B-9A4F-4D71-B066-9FBF5D1D0EC4} " + AHelixDirection.ToString());
      }
    }

    static public double AsDouble(this THelixDirection AHelixDirection)
    {
      switch (AHelixDirection) {
        case THelixDirection.Right: return 1.0;
        case THelixDirection.Straight: return 0.0;
        case THelixDirection.Left: return -1.0;
        default: throw new IndexOutOfRangeException("{2C845167-CC84-46A3-8FF7-81FE80A02B94} " + AHelixDirection.ToString());
      }
    }

    /// <summary>
    /// Mirrors the hand: Right and Left swap, and Straight stays Straight.
    /// </summary>
    static public THelixDirection Swap(this THelixDirection AHelixDirection)
    {
      switch (AHelixDirection) {
        case THelixDirection.Right: return THelixDirection.Left;
        case THelixDirection.Straight: return THelixDirection.Straight;
        case THelixDirection.Left: return THelixDirection.Right;
        default: throw new IndexOutOfRangeException("{543E27A4-D801-4A19-87BD-44616753C09A} " + AHelixDirection.ToString());
      }
    }
  }
}
