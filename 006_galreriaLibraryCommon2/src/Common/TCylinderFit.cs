/*
 * Chooses a cylinder fit, coded 0 to 3 like the first four TCircleFit values.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TCylinderFit
  {
    DistanceToAxis = 0,
    Circumscribed = 1,
    Inscribed = 2,
    ConditionGauss = 3
  }
}
