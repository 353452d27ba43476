/*
 * Converts GalreriaToleranceType values to and from lowercase names and declares the flag enums
 * for tolerance, fit, post-process and production-process types. Conversion from text lowercases
 * the input first; the throwing form accepts only the five type names, while the Try form also
 * maps three spline names to Rotor. ConvertToString handles only single values, so All or any
 * other combination throws IndexOutOfRangeException.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Tolerance
{
  public static class ToleranceType
  {
    public static string ConvertToString(this GalreriaToleranceType ATolType)
    {
      switch (ATolType)
      {
        case GalreriaToleranceType.Gear: return "gear";
        case GalreriaToleranceType.Hob: return "hob";
        case GalreriaToleranceType.Worm: return "worm";
        case GalreriaToleranceType.Bevel: return "bevel";
        case GalreriaToleranceType.Rotor: return "rotor";
      }

      throw new IndexOutOfRangeException(ATolType.ToString());
    }

    public static GalreriaToleranceType ConvertToToleranceType(this string AString)
    {
      // ToLower uses the current culture, and a null string throws before any case is reached.
      switch (AString.ToLower())
      {
        case "gear": return GalreriaToleranceType.Gear;
        case "hob": return GalreriaToleranceType.Hob;
        case "worm": return GalreriaToleranceType.Worm;
        case "bevel": return GalreriaToleranceType.Bevel;
        case "rotor": return GalreriaToleranceType.Rotor;
      }

      throw new IndexOutOfRangeException(AString);
    }

    /// <summary>
    /// Example: "Linear_Spline" becomes "linear_spline" and maps to Rotor with true; "spur" sets
    /// Gear and returns false, so callers must check the result and not the out value.
    /// </summary>
    public static bool TryConvertToToleranceType(this string AString, out GalreriaToleranceType ATolType)
    {
      switch (AString.ToLower())
      {
        case "gear": ATolType = GalreriaToleranceType.Gear; break;
        case "hob": ATolType = GalreriaToleranceType.Hob; break;
        case "worm": ATolType = GalreriaToleranceType.Worm; break;
        case "bevel": ATolType = GalreriaToleranceType.Bevel; break;
        case "rotor":
        case "parallel_key_spline":
        case "serrated_spline":
        case "linear_spline":
          ATolType = GalreriaToleranceType.Rotor;
          break;

        default:
          ATolType = GalreriaToleranceType.Gear;
          return false;
      }

      return true;
    }
  }

  /// <summary>
  /// Single bits, so All is 0x1F.
  /// </summary>
  [Flags]
  public enum GalreriaToleranceType
  {
    Gear = 0x0001,
    Hob = 0x0002,
    Worm = 0x0004,
    Bevel = 0x0008,
    Rotor = 0x0010,
    All = Gear | Hob | Worm | Bevel | Rotor
  }

  /// <summary>
  /// Bit 0x08 has no member; the combined members add up as FilletRootSide = 0x11, FlatRootSide =
  /// 0x21 and FlatRootDiameter = 0x22.
  /// </summary>
  [Flags]
  public enum GalreriaFitTypes
  {
    Undefined = 0x00000000,
    SideFit = 0x00000001,
    ExternalDiameter = 0x00000002,
    InternalDiameter = 0x00000004,
    FilletRoot = 0x00000010,
    FlatRoot = 0x00000020,

    Sliding = 0x00000100,
    Close = 0x00000200,

    FilletRootSide = FilletRoot | SideFit,
    FlatRootSide = FlatRoot | SideFit,
    FlatRootDiameter = FlatRoot | ExternalDiameter
  }

  /// <summary>
  /// Undefined (0) and None (1) are distinct values; Hardened_And_HeatTreated is 0x06.
  /// </summary>
  [Flags]
  public enum GalreriaPostProcessType
  {
    Undefined = 0x00000000,
    None = 0x00000001,
    Hardened = 0x00000002,
    HeatTreated = 0x00000004,
    Hardened_And_HeatTreated = Hardened | HeatTreated
  }

  /// <summary>
  /// No_Cold_Rolling has its own bit (0x20), separate from Cold_Rolling (0x08).
  /// </summary>
  [Flags]
  public enum GalreriaProductionProcessType
  {
    Undefined = 0x00000000,
    Broaching = 0x00000001,
    Hobbing = 0x00000002,
    Shaping = 0x00000004,
    Cold_Rolling = 0x00000008,
    Ground = 0x00000010,

    No_Cold_Rolling = 0x00000020
  }
}
