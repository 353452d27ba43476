/*
 * Selects the relief mode Regression, SlopeAjar or LastMeasuringpoint, numbered 0 to 2.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TReliefMode
  {
    Regression,
    SlopeAjar,
    LastMeasuringpoint
  }
}
