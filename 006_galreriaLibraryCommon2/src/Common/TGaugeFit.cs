/*
 * Chooses a gauge fit: Inscribed is -1, Circumscribed is 1, and the conditions are 2 to 4.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TGaugeFit : int
  {
    Inscribed = -1,
    Circumscribed = 1,
    ConditionMinimumZone = 2,
    ConditionGauss = 3,
    ConditionL1 = 4
  }
}
