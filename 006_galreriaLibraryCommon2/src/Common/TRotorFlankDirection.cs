/*
 * Marks a rotor flank Right (-1) or Left (1); Default is 0, which is also the enum's default
 * value.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TRotorFlankDirection
  {
    Right = -1,
    Left = 1,
    Default = 0,
  }
}
