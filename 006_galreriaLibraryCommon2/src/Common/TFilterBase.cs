/*
 * Chooses the filter base Reference, CurvePath or ContactPath, coded 0 to 2.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TFilterBase : uint
  {
    Reference = 0,
    CurvePath = 1,
    ContactPath = 2
  }
}
