/*
 * Marks External as 1 and Internal as -1, giving opposite signs.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TInternalExternal
  {
    External = 1,
    Internal = -1
  }
}
