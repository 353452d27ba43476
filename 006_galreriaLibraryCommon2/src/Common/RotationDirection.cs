namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation RotationDirection
    // specifies direction rotation
    // ========================================================================
    /// <summary>
    /// Specifies direction rotation
    /// </summary>
    public enum RotationDirection : int
    {
        /// <summary>
        /// Clockwise
        /// </summary>
        Clockwise = -1,
        /// <summary>
        /// Counterclockwise
        /// </summary>
        Counterclockwise = 1
    } 
}
