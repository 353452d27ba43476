using JetBrains.Annotations;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
{
    /// <summary>
    /// Represents error information about an operation.
    /// </summary>
    public class TOperationErrorInfo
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
        /// Gets the operation result to lock when this occures.
        /// </summary>
        /// <value>
        /// The operation result.
        /// </value>
        [NotNull]
        public OperationResult OperationResult { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TOperationErrorInfo" /> class.
        /// </summary>
        /// <param name="AMessage">The message.</param>
        /// <param name="AGUID">The unique identifier.</param>
        /// <param name="AOperationResult">The operation result to lock.</param>
        public TOperationErrorInfo([NotNull] string AMessage, [NotNull] string AGUID, [NotNull] OperationResult AOperationResult)
        {
            // Properties have protected setters, so derived types may change them after
            // construction. The constructor only stores the references it is given.
            // OperationResult names the result to lock when this error occurs.
            Message = AMessage;
            GUID = AGUID;
            this.OperationResult = AOperationResult;
        }
    }
}
