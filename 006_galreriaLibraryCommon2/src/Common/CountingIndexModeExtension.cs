/*
 * Maps the three counting index modes to their exact names and back.
 */
using System;
using System.Windows;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [System.Diagnostics.DebuggerStepThrough]
  static public class CountingIndexModeExtension
  {
    static public string ConvertToString(this TCountingIndexMode AIndexMode)
    {
      switch (AIndexMode) {
        case TCountingIndexMode.Angle: return "angle";
        case TCountingIndexMode.VDI: return "VDI";
        case TCountingIndexMode.CZ: return "CZ";
        // Any value outside the three listed modes throws.
        default: throw new IndexOutOfRangeException("{8AE7DC09-C79E-44C7-89B1-93BB4C7E634D}" + AIndexMode.ToString());
      }
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Null or any other text yields ADefault, which is Angle
    /// unless given.
    /// </summary>
    static public TCountingIndexMode ConvertToIndexMode(this string AString, TCountingIndexMode ADefault = TCountingIndexMode.Angle, Action<string> AFallback = null)
    {
      switch (AString) {
        case "angle": return TCountingIndexMode.Angle;
        case "VDI": return TCountingIndexMode.VDI;
        case "CZ": return TCountingIndexMode.CZ;
        default: return ADefault;
      }
    }
  }
}
