/*
 * Places a circle at None (0), Tip (1) or Root (2).
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TCircleLocation : uint
  {
    None = 0,
    Tip = 1,
    Root = 2
  }
}
