using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation OperationResult
    // List of possible results of IOperationNX methods
    // ========================================================================
    /// <summary>
    /// List of possible results of IOperationNX methods
    /// </summary>
    [Guid("113AB60B-45CF-4154-82F3-9B1319A943DD")]
    [ComVisible(true)]
    public enum OperationResult : uint
    {
        /// <summary>
        /// Every value except NoError is non-zero, so a zero test detects success; COM clients see
        /// these numbers, so never renumber.
        /// </summary>
        NoError = 0x00000000,
        InvalidParameter = 16,
        InvalidWorkpieceType = 21,
        InvalidExecutionInformation = 32,
        ExecutionFailed = 48,
        ExecutionCanceled = 4096,
        NoLicence = 8192,
        DataAccessError = 12288,
        GeneralError = 0x0FFFFFFF,
    }
}
