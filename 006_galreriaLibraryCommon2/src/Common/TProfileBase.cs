/*
 * Selects a profile base, with None as the default and Radius through WorkingLength after it.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TProfileBase
  {
    None,
    Radius,
    Diameter,
    AngularPosition,
    WorkingLength
  }
}
