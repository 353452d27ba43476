using JetBrains.Annotations;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
{
    /// <summary>
    /// Represents error information.
    /// </summary>
    public class TErrorInfo
    {
        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        [NotNull]
        public string Message { get; protected set; }

        /// <summary>
        /// Gets the GUID of the component.
        /// </summary>
        /// <value>
        /// The GUID.
        /// </value>
        [NotNull]
        public string GUID { get; protected set; }

        /// <summary>
        /// Gets the workpiece result to lock when this occures.
        /// </summary>
        /// <value>
        /// The workpiece result.
        /// </value>
        [NotNull]
        public WorkpieceResult WorkpieceResult { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TErrorInfo"/> class.
        /// </summary>
        /// <param name="AMessage">The message.</param>
        /// <param name="AGUID">The unique identifier.</param>
        /// <param name="AWorkpieceResult">The workpiece result to lock.</param>
        public TErrorInfo([NotNull] string AMessage, [NotNull] string AGUID, [NotNull] WorkpieceResult AWorkpieceResult = WorkpieceResult.EvaluationError)
        {
            Message = AMessage;
            GUID = AGUID;
            // When no result is passed, the error locks the workpiece result as EvaluationError.
            this.WorkpieceResult = AWorkpieceResult;
        }
    }

    /// <summary>
    /// Contains extension methods for <see cref="TErrorInfo"/> class.
    /// </summary>
    public static class TErrorInfoExtension
    {
        /// <summary>
        /// Determines whether the specified error information is not OK.
        /// </summary>
        /// <param name="AErrorInfo">The error information.</param>
        /// <returns>
        ///   <c>true</c> if the specified error information is not OK; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsNotOK([NotNull] this TErrorInfo AErrorInfo)
        {
            // True whenever an error info exists. A null reference counts as OK.
            return AErrorInfo == null == false;
        }
    }
}
