/*
 * Selects the counting index mode Angle, VDI or CZ, numbered 0 to 2.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TCountingIndexMode
  {
    Angle,
    VDI,
    CZ
  }
}
