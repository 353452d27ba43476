/*
 * Marks a Right flank as -1 and a Left flank as 1, giving opposite signs.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TFlankDirection
  {
    Right = -1,
    Left = 1
  }
}
