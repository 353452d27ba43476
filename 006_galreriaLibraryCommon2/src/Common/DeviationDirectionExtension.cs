/*
 * Converts the deviation direction to and from the names in the three public constants. Both
 * directions use the same constants, so text written by ConvertToString parses back unchanged.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [System.Diagnostics.DebuggerStepThrough]
  static public class DeviationDirectionExtension
  {
    public const string Axial = "axial";
    public const string Normal = "normal";
    public const string Transverse = "transverse";

    static public string ConvertToString(this TDeviationDirection ADeviationDirection)
    {
      switch (ADeviationDirection) {
        case TDeviationDirection.Axial: return Axial;
        case TDeviationDirection.Normal: return Normal;
        case TDeviationDirection.Transverse: return Transverse;
        default: throw new IndexOutOfRangeException("{13822D06-6B02-45E5-AD47-1AD3FDB23F25}" + ADeviationDirection.ToString());
      }
    }

    /// <summary>
    /// Unmatched text, including null or other casing, is passed to the fallback if present and
    /// yields ADefault, which is Transverse unless given.
    /// </summary>
    static public TDeviationDirection TryConvertToDeviationDirection(this string AString, TDeviationDirection ADefault = TDeviationDirection.Transverse, Action<string> AFallback = null)
    {
      switch (AString) {
        case Axial : return TDeviationDirection.Axial;
        case Normal : return TDeviationDirection.Normal;
        case Transverse : return TDeviationDirection.Transverse;
        default: {
          if(AFallback != null) AFallback(AString);
          return ADefault; 
        }
      }
    }
  }

}
