/*
 * Grades tolerance status, with Unknown as 0 and InTolerance highest at 3.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum ToleranceStatus
  {
    Unknown = 0,
    OutOfTolerance = 1,
    Warning = 2,
    InTolerance = 3
  }
}
