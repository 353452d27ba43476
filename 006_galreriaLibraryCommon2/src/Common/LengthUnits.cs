/*
 * Enumerates the length units Mm, Inch, Mil and Um, with fixed codes 821 to 824.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum LengthUnits
  {
    Mm = 821,
    Inch = 822,
    Mil = 823,
    Um = 824
  }
}
