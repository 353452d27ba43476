using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
  /// <summary>
  /// Represents a measuredpoint with additional calculated values
  /// </summary>
  public class TPointResult:TMeasuringPoint, IFitPoint, IFilterPointBaseInfo
  {
    /// <summary>
    /// Contains the transformed XYZ-Coordinates of the corresponding
    /// measured point AMeasPoint converted to INVOLUTE Machine Core
    /// coordinate system 
    /// </summary> 
    public TVector3D OriginalXYZ { get; set; }

    /// <summary>
    /// Contains the original UVW-Coordinates of the corresponding
    /// measured point AMeasPoint 
    /// </summary> 
    public TVector3D OriginalUVW { get; set; }

    /// <summary>
    /// Contains the transformed XYZ-Coordinates of the corresponding
    /// measured point AMeasPoint.
    /// The coordinates are transformed in master geometry.
    /// </summary> 
    public TVector3D TransformedXYZ { get; set; }

    /// <summary>
    /// Contains the nominal geometry (e.g. Gear) XYZ-Coordinates of the corresponding
    /// measured point AMeasPoint
    /// </summary> 
	public TVector3D NominalXYZ { get; set; }

    /// <summary>
    /// Contains the Nominal UVW-Coordinates of the corresponding
    /// measured point AMeasPoint 
    /// </summary> 
	public TVector3D NominalUVW { get; set; }

  /// <summary>
  /// Contains the Normal(Tangential) distance of the measured
  /// point to the nominal (e.g. gear)geometry
  /// </summary> 
  public double FN { get; set; }

    /// <summary>
    /// Contains the Radial distance of the measured
    /// point to the nominal (e.g. gear) geometry 
    /// </summary> 
    public double F { get; set; }

    /// <summary>
    /// Contains the normal distance of the measured
    /// point to the nominal (e.g. gear) geometry without any filtering (unfiltered value)
    /// </summary> 
	public double FN_unfiltered { get; set; }

   /// <summary>
   /// Contains the radial distance of the measured
   /// point to the nominal (e.g. gear) geometry without any filtering (unfiltered value)
   /// </summary> 
	public double F_unfiltered { get; set; }

    /// <summary>
    /// Contains the curve length position of the point. Will be set during filter operation
    /// </summary> 
    public double CurveLengthPos { get; set; }

    /// <summary>
    /// Copy constructor
    /// </summary>
    /// <param name="ASource">source for the copy action</param>
    public TPointResult(TPointResult ASource)
      : base(ASource)
    {
      // Copies the computed values; the measured-point data is copied by the base constructor.
      OriginalXYZ = ASource.OriginalXYZ;
      OriginalUVW = ASource.OriginalUVW;
      TransformedXYZ = ASource.TransformedXYZ;
      NominalXYZ = ASource.NominalXYZ;
      NominalUVW = ASource.NominalUVW;
      FN = ASource.FN;
      F = ASource.F;
      FN_unfiltered = ASource.FN_unfiltered;
      F_unfiltered = ASource.F_unfiltered;
      CurveLengthPos = ASource.CurveLengthPos;
    }

	  /// <summary>
    /// Constructor 
    /// </summary>
    /// <param name="ASource">measured point which belongs to the _result point</param>
    public TPointResult(TMeasuringPoint ASource)
      : base(ASource)
    {
      // A NaN TasterRadius is replaced by 0.0.
      if (CommonMath.IsNaN(TasterRadius))
        TasterRadius = 0.0;
      // OriginalXYZ is taken from the source's XYZ. OriginalUVW is not assigned in this
      // constructor or in the parameterless one.
      OriginalXYZ = new TVector3D(ASource.XYZ);
      // NaN means "not yet computed". These values are filled in later, and CurveLengthPos only
      // during filtering.
      TransformedXYZ = new TVector3D(double.NaN);
		  NominalXYZ = new TVector3D(double.NaN);
		  NominalUVW = new TVector3D(double.NaN);
		  FN = double.NaN;
		  F = double.NaN;
		  FN_unfiltered = double.NaN;
		  F_unfiltered = double.NaN;
      CurveLengthPos = double.NaN;
    }

    /// <summary>
    /// Same NaN start values as above, with OriginalXYZ also NaN because there is no measured
    /// point.
    /// </summary>
    public TPointResult()
    {
      OriginalXYZ = new TVector3D(double.NaN);
      TransformedXYZ = new TVector3D(double.NaN);
      NominalXYZ = new TVector3D(double.NaN);
      NominalUVW = new TVector3D(double.NaN);
      FN = double.NaN;
      F = double.NaN;
      FN_unfiltered = double.NaN;
      F_unfiltered = double.NaN;
      CurveLengthPos = double.NaN;
    }

    #region IFitPoint compatibility

    /// <summary>
    /// The fit position is the curve length position, which stays NaN until a filter sets it.
    /// </summary>
    public double Position { get { return CurveLengthPos; } }

    /// <summary>
    /// Explicit interface member that exposes the inherited UVW.
    /// </summary>
    TVector3D IFitPoint.UVW { get { return UVW; } }

    #endregion

  }
}
