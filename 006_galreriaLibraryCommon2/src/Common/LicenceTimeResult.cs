namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation LicenceTimeCheckResult
    // ========================================================================
    /// <summary>
    /// Results of the licence time check
    /// </summary>
    public enum LicenceTimeCheckResult : uint
    {
        /// <summary>
        /// valid
        /// </summary>
        OK = 1,
        /// <summary>
        /// time expired
        /// </summary>
        Expired = 2,
        /// <summary>
        /// blocked
        /// </summary>
        Blocked = 3,
    }
}
