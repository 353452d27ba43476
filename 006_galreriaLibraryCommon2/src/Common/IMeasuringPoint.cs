namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// A measuring point provides the informations needed to act as a 
  /// valid measuring point for a <see cref="IMeasuringPoints"/> object.
  /// </summary>
  public interface IMeasuringPoint : IPointStatus // <- has StatusMask Status { get; }
  {
    /// <summary>
    /// Coordinates of the the measuring point may come from a scanning probe
    /// as wheel as from a feeler.
    /// A measuring point can represent a surface point (with a tasterRadius == 0),
    /// a contact point (with a tasterRadius > 0) and a filtered center point 
    /// (with a tasterRadius < 0).
    /// </summary>
    TVector3D XYZ { get; }
    /// <summary>
    /// The radius of the clamping surface of a feeler.
    /// </summary>
    double TasterRadius { get; }
  }
}
