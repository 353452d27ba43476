namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation Rounding
    // defines the way of rounding
    // ========================================================================
    /// <summary>
    /// Defines the way of rounding
    /// </summary>
    public enum Rounding : int
  {
    /// <summary>
    /// Standard rounding
    /// </summary>
    Standard = 0,
    /// <summary>
    /// Away from zero
    /// </summary>
    AwayFromZero = 1,
    /// <summary>
    /// Up
    /// </summary>
    Up = 2,
    /// <summary>
    /// Down
    /// </summary>
    Down = 3
    }
}
