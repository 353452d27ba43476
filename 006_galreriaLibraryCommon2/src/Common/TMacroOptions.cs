namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// TMacroOptions result enumeration.
    /// </summary>
    /// @trace #523
    public enum OperationResult
    {
        /// <summary>
        /// Describing the code for no error.
        /// </summary>
        NoError,
        /// <summary>
        /// Describing the code if macro is stopped.
        /// </summary>
        ExecutionStopped,
        /// <summary>
        /// Describing the code if the execution is cancelled.
        /// </summary>
        ExecutionCanceled,
        /// <summary>
        /// Describing the code for the error to save the results on the ZENLELIO-INDUSTRIAL-QUALITY-SOLUTIONS server.
        /// </summary>
        ZEISSINDQResultSaveError,
        /// <summary>
        /// Describing the code for an undefined value given by option tag.
        /// </summary>
        UndefinedOptionValue,
        /// <summary>
        /// Describing the code for an undefined option tag.
        /// </summary>
        UnknownOption,
        /// <summary>
        /// Describing the code for a undefined error.
        /// </summary>
        UndefinedError,
        /// <summary>
        /// Describing the code for a not implemented function in Invoke method.
        /// </summary>
        NotImplemented,
        /// <summary>
        /// Describing the code if calibration fails.
        /// </summary>
        CalibrationFailed,
        /// <summary>
        /// Describing the code for an undefined value.
        /// </summary>
        UndefinedValueException,
        /// <summary>
        /// Describing the code if a plugin has not been initialized yet.
        /// </summary>
        PluginNotInitilized,
        /// <summary>
        /// Describing the code if a plugin is probably not compatible to the driver.
        /// </summary>
        CommunicationError,
        /// <summary>
        /// Describing the code if an arithmetic operation failed.
        /// </summary>
        ArithmeticOperationFailed,
        /// <summary>
        /// Describing the code if there exists no upload file.
        /// </summary>
        MissingUploadFile,
        /// <summary>
        /// Describing the code if an index is out of range.
        /// </summary>
        IndexOutOfRange,
        /// <summary>
        /// Describing the code if there is not enough space between traces.
        /// </summary>
        SpaceBetweenTracesToSmall,
        /// <summary>
        /// Describing the code for an unexpected error.
        /// </summary>
        UnexpectedError,

        /// <summary>
        /// No licence for this operation.
        /// </summary>
        NoLicence,
    }

    /// <summary>
    /// Collection of OperationResult Extention methods.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public static class OperationResultExtensions
    {
        /// <summary>
        /// Checks if the OperationResult is ok. 
        /// </summary>
        /// <param name="AOperationResult"></param>
        /// <returns></returns>
        public static bool IsOK(this OperationResult AOperationResult)
        {
            // Only NoError counts as success, so any member added later is treated as a failure
            // automatically. ExecutionStopped and ExecutionCanceled also make IsOK return false.
            return (AOperationResult == OperationResult.NoError);
        }

        /// <summary>
        /// Checks if the OperationResult is not ok. 
        /// </summary>
        /// <param name="AOperationResult"></param>
        /// <returns></returns>
        public static bool IsNotOK(this OperationResult AOperationResult)
        {
            // Exact negation of IsOK, so a canceled or stopped macro is also reported as not OK.
            // Test IsCanceled first wherever a cancellation must not be handled as an error.
            return (AOperationResult != OperationResult.NoError);
        }

        /// <summary>
        /// Checks if the OperationResult is ExecutionCanceled. 
        /// </summary>
        /// <param name="AOperationResult"></param>
        /// <returns></returns>
        public static bool IsCanceled(this OperationResult AOperationResult)
        {
            // Matches ExecutionCanceled only. ExecutionStopped is a separate member and returns
            // false here, so callers that treat a stop like a cancel must test both.
            return AOperationResult == OperationResult.ExecutionCanceled;
        }
    }
}
