/*
 * Lists six KChart alignment choices, from Baseline (0) to Deviation_Zeropoint (5).
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TKChartAlignment
  {
    Baseline,
    ZeroReferenceline,
    LowerTolerance,
    UpperTolerance,
    RegressionZeropoint,
    Deviation_Zeropoint
  }
}
