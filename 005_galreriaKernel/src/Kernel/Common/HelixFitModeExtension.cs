/*
 * Maps a fit-mode text to a HelixFitMode value, ignoring letter case.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  /// <summary>
  /// Extension methods for the enumeration of <see cref="HelixFitMode"/>.
  /// </summary>
  internal static class HelixFitModeExtension
  {
    internal static HelixFitMode ConvertToHelixFitMode(this string AFitModeString)
    {
      // Lower-casing first lets "Circle" or "CYLINDER" match; a null string throws here.
      switch (AFitModeString.ToLower())
      {
        case "circle":
          {
            return HelixFitMode.Circle;
          }
        case "cylinder":
          {
            return HelixFitMode.Cylinder;
          }

        // Any other text, including an empty string, yields Unknown instead of an error.
        default:
          {
            return HelixFitMode.Unknown;
          }
      }
    }
  }
}
