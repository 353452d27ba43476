namespace Zenlelio.DortaRa.InvoluteNX.Tolerance
{
  /// <summary>
  /// A tolerance (quality) class of a feature: its name, its index in the feature's ordered list of classes
  /// (the lower, the finer) and the range of values it allows.
  /// </summary>
  public class GalreriaToleranceClass
  {
    public string Name { get; private set; }

    public double MinValue { get; private set; }

    public double MaxValue { get; private set; }

    public int Index { get; private set; }

    /// <summary>
    /// Compares by Index only, so classes of different features are ordered by index alone. A null
    /// operand throws NullReferenceException.
    /// </summary>
    public static bool operator <(GalreriaToleranceClass AClass1, GalreriaToleranceClass AClass2) => AClass1.Index < AClass2.Index;

    public static bool operator >(GalreriaToleranceClass AClass1, GalreriaToleranceClass AClass2) => AClass1.Index > AClass2.Index;

    internal GalreriaToleranceClass(string AName, double AMinValue, double AMaxValue, int AIndex)
    {
      Name = AName;
      MinValue = AMinValue;
      MaxValue = AMaxValue;
      Index = AIndex;
    }
  }
}
