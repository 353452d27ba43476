/*
 * Holds five public static integer counters that start at zero and that any code may read or
 * overwrite.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public static class GalreriaMetric
  {
    public static int GetVariableCounter = 0;
    public static int MaxCounter = 0;
    public static int GetPenCounter = 0;
    public static int GetFontCounter = 0;
    public static int PushCounter = 0;
  }
}
