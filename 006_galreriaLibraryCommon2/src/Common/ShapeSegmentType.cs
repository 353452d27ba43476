/*
 * Enumerates shape segment kinds Line, Parabel and Crowning, with codes 4104 to 4106.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum ShapeSegmentType
  {
    Line = 4104,
    Parabel = 4105,
    Crowning = 4106
  }
}
