/*
 * Enumerates model kinds, with None as 0 and the others coded 900 to 906.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum ModelType
  {
    None = 0,
    Gear = 900,
    Worm = 901,
    Rotor = 902,
    Hob = 903,
    Rack = 904,
    Bevel = 905,
    LinearSpline = 906,
  }
}
