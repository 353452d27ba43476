/*
 * Exposes a TCommonRootObject through a read-only property.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface IRootObject
  {
    TCommonRootObject CommonRootObject { get; }
  }
}
