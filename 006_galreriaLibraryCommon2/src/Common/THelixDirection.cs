/*
 * Gives the helix hand as Right 1, Straight 0 or Left -1.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum THelixDirection
  {
    Right = 1,
    Straight = 0,
    Left = -1
  }
}
