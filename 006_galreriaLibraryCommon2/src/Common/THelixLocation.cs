/*
 * Locates a helix at the Gap (0), Tip (1) or Root (2).
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum THelixLocation : uint
  {
    Gap = 0,
    Tip = 1,
    Root = 2
  }
}
