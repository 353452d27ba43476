/*
 * Counts either Gaps (1) or Teeth (2); the default value 0 matches neither.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TCountingType
  {
    Gaps = 1,
    Teeth = 2
  }
}
