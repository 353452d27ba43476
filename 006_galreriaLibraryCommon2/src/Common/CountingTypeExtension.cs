/*
 * Converts the counting type to its name, to a sign and back from text.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [System.Diagnostics.DebuggerStepThrough]
  static public class CountingTypeExtension
  {
    static public string ConvertToString(this TCountingType ACountingType)
    {
      switch (ACountingType) {
        case TCountingType.Gaps: return "gaps";
        case TCountingType.Teeth: return "teeth";
      }
      throw new IndexOutOfRangeException("{3EBCD2EA-3094-419E-A33B-C9464C9AE76C}" + ACountingType.ToString());
    }

    /// <summary>
    /// Gaps map to -1 and teeth to +1 as a sign factor. Any other value throws.
    /// </summary>
    static public double AsDouble(this TCountingType ACountingType)
    {
      switch (ACountingType) {
        case TCountingType.Gaps: return -1.0;
        case TCountingType.Teeth: return 1.0;
      }
      throw new IndexOutOfRangeException("{CA930E9B-CAF5-4B60-A938-96A33E241C05}" + ACountingType.ToString());
    }

    /// <summary>
    /// Matching is exact and case-sensitive. For null or other text, the fallback (if given)
    /// receives the text before ADefault is returned.
    /// </summary>
    static public TCountingType TryConvertToTeethCountingType(this string AString, TCountingType ADefault, Action<string> AFallback = null)
    {
      switch (AString) {
        case "teeth" : return TCountingType.Teeth;
        case "gaps" : return TCountingType.Gaps;
        default: {
          if(AFallback != null) AFallback(AString);
          return ADefault; 
        }
      }
    }
  }
}
