namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
  /// <summary>
  /// Contains a combined result for Fundmental, 1st and 2nd harmonic functions
  /// </summary>
  public class THarmonicResult
  {
    /// <summary>
    /// Is the calculated constant value
    /// </summary>
    public double Fundamental { get; private set; }
    /// <summary>
    /// Is the coefficient for the fundamental*cos(alpha) compoent
    /// or the first harmonic cosine component
    /// </summary>
    public double CosComponent { get; private set; }
    /// <summary>
    /// Is the coefficient for the fundamental*sin(alpha) compoent
    /// or the first harmonic sine component
    /// </summary>
    public double SinComponent { get; private set; }
    /// <summary>
    /// If set to true the Fundamental is interpreted as the arithmetic value
    /// </summary>
    public bool NoEccentric { get; private set; }
    /// <summary>
    /// Creates a new object e.g. to be returned in case of errors
    /// </summary>
    public static THarmonicResult NaN
    {
      // Every access builds a new instance, which always fails IsValid and has NoEccentric false.
      get { return new THarmonicResult(double.NaN, double.NaN, double.NaN); }
    }
    /// <summary>
    /// Constructur with value initialization
    /// </summary>
    /// <param name="AFundamental">Is the calculated constant value</param>
    /// <param name="ACosComponent">Is the coefficient for the
    /// fundamental*cos(alpha) compoent or the
    /// first harmonic cosine component</param>
    /// <param name="ASinComponent">Is the coefficient for the
    /// fundamental*sin(alpha) compoent or the
    /// first harmonic sine component</param>
    public THarmonicResult(double AFundamental, double ACosComponent, double ASinComponent, bool noEccentric = false)
    {
      Fundamental = AFundamental;
      CosComponent = ACosComponent;
      SinComponent = ASinComponent;
      NoEccentric = noEccentric;
    }
    /// <summary>
    /// Copy constructor
    /// </summary>
    /// <param name="AOther">Source for copy</param>
    public THarmonicResult(THarmonicResult AOther)
    {
      // A null AOther throws NullReferenceException here.
      Fundamental = AOther.Fundamental;
      CosComponent = AOther.CosComponent;
      SinComponent = AOther.SinComponent;
      NoEccentric = AOther.NoEccentric;
    }
    /// <summary>
    /// Checks if the contained values are a number
    /// </summary>
    public bool IsValid()
    {
      // Only NaN counts as invalid, so infinite values still pass. NoEccentric is not considered.
      return !(double.IsNaN(Fundamental) || double.IsNaN(CosComponent) || double.IsNaN(SinComponent));
    }
    /// <summary>
    /// Calculates the value described by the indicated order in the angle AValue (Fundamental Value)
    /// </summary>
    /// <param name="AValue">Angle</param>
    /// <returns>Value at the angle</returns>
    public double Value(double AValue)
    {
      // With NoEccentric set, the angle and both components are ignored, even when the components
      // are nonzero or NaN.
      if (NoEccentric)
      {
        return Fundamental;
      }

      // AValue is taken in radians, as System.Math expects. Example: Fundamental 2, CosComponent
      // 1, SinComponent 0.5 gives 3 at angle 0 and 2.5 at pi/2.
      return Fundamental + CosComponent * System.Math.Cos(AValue) + SinComponent * System.Math.Sin(AValue);
    }
  }
}
