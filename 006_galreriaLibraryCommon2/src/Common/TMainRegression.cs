/*
 * Selects Linear (0) or Quadratic (1) for the main regression.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TMainRegression : uint
  {
    Linear = 0,
    Quadratic = 1
  }
}
