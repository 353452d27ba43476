namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TDeviationDirection : uint
  {
    /// <summary>
    /// Values are explicit uint numbers 0 to 4.
    /// </summary>
    Axial = 0,
    Normal = 1,
    Transverse = 2,
    /// <summary>
    /// arc along the circle in the transverse plane
    /// </summary>
    AngularTransverse = 3,
    /// <summary>
    /// no direction given
    /// </summary>
    Invalid = 4
  }
}
