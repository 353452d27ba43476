namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation TNominalOrientation
    // direction of involutes, viewed from flank front
    // ========================================================================
    /// <summary>
    /// Direction of involutes, viewed from flank front
    /// </summary>
    public enum TNominalOrientation : int
    {
        /// <summary>
        /// General standards
        /// </summary>
        ReferenceBased = -1,
        /// <summary>
        /// Traditional view
        /// </summary>
        Traditional = 1
    }
}
