/*
 * Exposes a double tolerance value, indexed by spectrum order index.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface ISpectrumOrderTolerance
  {
    double this[int AOrderIndex] { get; }
  }
}
