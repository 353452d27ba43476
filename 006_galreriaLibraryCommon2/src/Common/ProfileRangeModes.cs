/*
 * Chooses whether a profile range is given as Diameter (841) or Length (842).
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum ProfileRangeModes
  {
    Diameter = 841,
    Length = 842
  }
}
