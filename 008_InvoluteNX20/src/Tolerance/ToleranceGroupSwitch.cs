/*
 * Converts a single group switch to and from its lowercase text name; the string match is exact
 * and case-sensitive, and combined flags such as IgnoreValidation|FormDeviation (3) match neither
 * case and throw IndexOutOfRangeException.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Tolerance
{
  public static class ToleranceGroupSwitch
  {
    public static string ConvertToString(this GalreriaToleranceGroupSwitch ASwitch)
    {
      switch (ASwitch)
      {
        case GalreriaToleranceGroupSwitch.IgnoreValidation: return "ignore validation";
        case GalreriaToleranceGroupSwitch.FormDeviation: return "form deviation";
      }

      throw new IndexOutOfRangeException(ASwitch.ToString());
    }

    public static GalreriaToleranceGroupSwitch ConvertToToleranceGroupSwitch(this string AString)
    {
      switch (AString)
      {
        case "ignore validation": return GalreriaToleranceGroupSwitch.IgnoreValidation;
        case "form deviation": return GalreriaToleranceGroupSwitch.FormDeviation;
      }

      throw new IndexOutOfRangeException(AString);
    }
  }
}
