namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [System.Diagnostics.DebuggerStepThrough]
  static public class FlankDirectionExtension
  {
    static public double AsDouble(this TFlankDirection AFlankDirection)
    {
      return (double)AFlankDirection;
    }
  }
}
