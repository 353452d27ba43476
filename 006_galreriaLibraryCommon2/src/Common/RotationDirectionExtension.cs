/*
 * Converts the rotation direction to a sign, to text and back.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [System.Diagnostics.DebuggerStepThrough]
  static public class RotationDirectionExtension
  {
    /// <summary>
    /// Clockwise is -1 and counterclockwise +1. AsInteger gives the same signs as integers.
    /// </summary>
    static public double AsDouble(this RotationDirection ARotationDirection)
    {
      switch (ARotationDirection) {
        case RotationDirection.Clockwise: return -1.0;
        case RotationDirection.Counterclockwise: return 1.0;
      }
      throw new IndexOutOfRangeException("{624092AC-8C70-4072-A3EA-10B096901BB4}" + ARotationDirection.ToString());
    }

    static public int AsInteger(this RotationDirection ARotationDirection)
    {
      switch (ARotationDirection) {
        case RotationDirection.Clockwise: return -1;
        case RotationDirection.Counterclockwise: return 1;
      }
      throw new IndexOutOfRangeException("{6DF15CA1-4C16-42A6-B4AB-61ABF150A712}" + ARotationDirection.ToString());
    }

    /// <summary>
    /// These names are the ones TryConvertToRotationDirection accepts, so text written here parses
    /// back.
    /// </summary>
    static public string ConvertToString(this RotationDirection ARotationDirection)
    {
      switch (ARotationDirection) {
        case RotationDirection.Clockwise: return "clockwise";
        case RotationDirection.Counterclockwise: return "counterclockwise";
      }
      throw new IndexOutOfRangeException("{98BACDA1-AEE4-4726-A5A1-26C07A7752FD}" + ARotationDirection.ToString());
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Otherwise the fallback, if given, receives the text
    /// and ADefault is returned.
    /// </summary>
    static public RotationDirection TryConvertToRotationDirection(this string AString, RotationDirection ADefault, Action<string> AFallback = null)
    {
      switch (AString) {
        case "clockwise" : return RotationDirection.Clockwise;
        case "counterclockwise" : return RotationDirection.Counterclockwise;
        default: {
          if(AFallback != null) AFallback(AString);
          return ADefault; 
        }
      }
    }
  }
}
