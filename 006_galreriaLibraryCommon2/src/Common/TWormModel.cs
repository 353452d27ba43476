/*
 * Names the worm models ZI, ZA, ZN and ZK, coded 0 to 3.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TWormModel
  {
    ZI = 0,
    ZA = 1,
    ZN = 2,
    ZK = 3
  }
}
