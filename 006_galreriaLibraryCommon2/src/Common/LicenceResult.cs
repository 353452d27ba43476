using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation LicenceResult_e
    // ========================================================================
    /// <summary>
    /// Distinct errors for license setting
    /// </summary>
    [Guid("47FA858E-32D5-479E-8882-A31BDC76C4B1")]
    [ComVisible(true)]
    public enum LicenceResult : uint
    {
        /// <summary>
        /// License set successfully.
        /// </summary>
        NoError = 0x00000000,
        /// <summary>
        /// Syntax/Formation error during license setting
        /// </summary>
        InvalidParameter = 0xF001,
        /// <summary>
        /// Unknown error.
        /// </summary>
        GeneralError = 0x0FFFFFFF,
    }
}
