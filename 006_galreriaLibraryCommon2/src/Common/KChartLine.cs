/*
 * Names the two tolerance lines, with lower as 0 and upper as 1.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum KChartLine
  {
    LowerTolerance = 0,
    UpperTolerance = 1
  }
}
