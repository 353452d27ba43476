/*
 * Ranks bulletin messages as Information, Warning or Error, numbered 0 to 2.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TBulletinPriority
  {
    Information,
    Warning,
    Error
  }
}
