/*
 * Maps the three filter-base enum values to and from fixed lowercase string tokens, so a value
 * written out with ConvertToString is read back by TryConvertToFilterBase.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [System.Diagnostics.DebuggerStepThrough]
  public static class FilterBaseExtension
  {
    public const string Reference = @"reference";
    public const string CurvePath = @"curve_path";
    public const string ContactPath = @"contact_path";

    /// <summary>
    /// Any enum value outside the three known cases throws IndexOutOfRangeException, with an
    /// identifier followed by the value's name as the message.
    /// </summary>
    public static string ConvertToString(this TFilterBase AFilterBase)
    {
      switch(AFilterBase)
      {
        case TFilterBase.Reference:
          return Reference;
        case TFilterBase.CurvePath:
          return CurvePath;
        case TFilterBase.ContactPath:
          return ContactPath;
        default:
          throw new IndexOutOfRangeException(@"{8FC23317-562A-45F8-B380-B7CF96245836}"+AFilterBase.ToString());
      }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and a null string matches no case. Unknown text is
    /// first passed to the optional fallback, for example to log it, and then ADefault is returned,
    /// so this method never throws.
    /// </summary>
    public static TFilterBase TryConvertToFilterBase(this string AString, TFilterBase ADefault, Action<string> AFallback = null)
    {
      switch(AString)
      {
        case Reference:
          return TFilterBase.Reference;
        case CurvePath:
          return TFilterBase.CurvePath;
        case ContactPath:
          return TFilterBase.ContactPath;
      }
      if (AFallback is object) AFallback(AString);
      return ADefault;
    }
  }
}
