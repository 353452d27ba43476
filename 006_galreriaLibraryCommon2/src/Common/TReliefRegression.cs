/*
 * Chooses a relief regression shape, with NotInitialized (4) marking a value that has not been
 * set.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TReliefRegression : uint
  {
    Linear = 0,
    Quadratic = 1,
    Parabolic = 2,
    TangentialParabolic = 3,
    NotInitialized = 4
  }
}
