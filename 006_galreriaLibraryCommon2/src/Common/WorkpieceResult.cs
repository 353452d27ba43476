using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Defining the result of a evaluation.
    /// 
    /// Evaluations are numbered with positive numbers. A negative number indicates an internal error or a not suported measurment.
    /// </summary>
    /// @trace #495 
    /// <listheader>
    /// <item><term>Term</term><description>Description.</description></item>
    /// </listheader>
    public enum WorkpieceResult
    {
        /// <summary>
        /// Identifies that the evaluation matches the rules and no error occurred.
        /// </summary>
        NoError = 0,
        /// <summary>
        /// Identifies that the evaluation has been canceled.
        /// </summary>
        EvaluationCanceled = -1,
        /// <summary>
        /// Identifies that the txt upload file has and inconsistencies.
        /// </summary>
        UploadFileInconsistency = -2,
        /// <summary>
        /// Identifies that a profile is not reliable.
        /// </summary>
        NonreliableProfile = -3,
        /// <summary>
        /// Identifies that a assignment of a trace dot to a gear feature is not possible.
        /// </summary>
        NoFeatureForCirclePoint = -4,
        /// <summary>
        /// Identifies that is no circle update function available.
        /// </summary>
        NoCircleUpdateAvailable = -5,
        /// <summary>
        /// Identifies that is no target diameter available.
        /// </summary>
        NoTargetDiameterAvailable = -6,
        /// <summary>
        /// Identifies that all traces are corrupted.
        /// </summary>
        NoRelevantTracesAvailable = -7,
        /// <summary>
        /// Identifies that there are to less traces available.
        /// </summary>
        NotEnoughTracesAvailable = -8,
        /// <summary>
        /// Identifies that the helix for the gear with given centredistance is corrupted.
        /// </summary>
        HelixDoesNotMatch = -9,
        /// <summary>
        /// Identifies that the position is outside of the profile diameter area.
        /// </summary>
        OutOfProfileDiameterArea = -10,
        /// <summary>
        /// Identifies that the calculation of a envelope base circle in a nominal profile failed.
        /// </summary>
        FailedToCalculateEnvBaseCircle = -11,
        /// <summary>
        /// Identifies that a acces to evaluation results failed, because there is no evaluation.
        /// </summary>
        NoEvaluationAvailable = -12,
        /// <summary>
        /// Identifies that the file header parameters to do not match tho the workpiece parameters.
        /// </summary>
        ParameterHeaderInconsistency = -13,
        /// <summary>
        /// Identifies that it was not possible to create or obtain a reference for the evaluation
        /// </summary>
        NoReferenceAvailable = -14,
        /// <summary>
        /// Some channel parameters are missing
        /// </summary>
        NoChannelParameters = -15,
        /// <summary>
        /// This value continues the negative series of internal errors after -15.
        /// </summary>
        NoMeasurementFile = -16,
        /// <summary>
        /// From here on, error values are positive: 9, 16, 32, 64 and 82. IsNotOK still reports
        /// them as errors, because it only tests against NoError.
        /// </summary>
        ObjectNotFound = 9,
        InvalidNominalParameter = 16,
        InvalidEvaluationInformation = 32,
        NotEnoughPoints = 64,
        NoLicence = 82,
        /// <summary>
        /// GeneralError is 268435455, the largest value with the top four bits clear. The engine
        /// codes below are cast unchecked and so become negative ints: 0x80010001, for example,
        /// becomes -2147418111. They therefore never collide with the small negative internal codes
        /// or with this value.
        /// </summary>
        GeneralError = 0x0FFFFFFF,

        //
        //	Mapping of Engine Error Codes into feature Evaluation...
        //

        /// <summary>
        /// Generic Engine Error
        /// </summary>
        ENGINE_ERROR_GENERIC = unchecked((int)0x80010001), //** GENERIC ENGINE ERROR
        /// <summary>
        /// Engine Error: Not enough data points for line regression
        /// </summary>
        ENGINE_ERROR_NOT_ENOUGH_DATA_POINTS_FOR_LINE_REGRESSION = unchecked((int)0x80010009),
        /// <summary>
        /// Winner Circle
        /// </summary>
        EXE_030303WCR_ERROR__ITERATION_EXCEEDS_THE_LIMIT = unchecked((int)0x80010006),
        /// <summary>
        /// To few data points, iteration failed
        /// </summary>
        EXE_BORDERBUS_ERROR__TOO_FEW_DATA_POINTS_ENTERED = unchecked((int)0x80010017),
        /// <summary>
        /// Surface evaluation
        /// </summary>
        EXE_SURFACE_ROUGHNESS_ERROR__ARRAY_INDEX_OUT_OF_BOUNDS = unchecked((int)0x80020006),
        /// <summary>
        /// Wave evalutaion
        /// </summary>
        EXE_ERROR_TOO_FEW_PN_FOR_WLE = unchecked((int)0x8001004A),
        /// <summary>
        /// Tangent error
        /// </summary>
        EXE_0x80010064EX_ERROR__AFFECTED_BY_USING_SECANT = unchecked((int)0x80010064),
        /// <summary>
        /// underwent forcast
        /// </summary>
        EXE_SPARK_GAP_ERROR__FORECAST_EXCEEDS_EXTREME = unchecked((int)0x8001001A),
        /// <summary>
        /// Color has no concern with Evaluation, but it came in. Hence mapping Exe_Color_Error_Invalid_Frequency
        /// </summary>
        EXE_COLOR_ERROR__INVALID_FREQUENCY_IN_X_DIRECTION = unchecked((int)0x8003000E),
        /// <summary>
        /// Queue Length Eval: No continuum found
        /// </summary>
        EXE_QUEUE_LENGTH_ERROR__NO_CONTINUUM_FOUND = unchecked((int)0x80010002),
        /// <summary>
        /// Description name no result
        /// </summary>
        EXE_GENERAL_ERROR__NO_EXPRESSION_FOUND = unchecked((int)0x80020102),
        /// <summary>
        /// String return by engine is not a formula
        /// </summary>
        EXE_GENERAL_ERROR__RETURN_VALUE_MEANINGLESS = unchecked((int)0x80020122),
        /// <summary>
        /// Winner ball trace error
        /// </summary>
        EXE_ERROR__BALL_TRACE_INSUFFICIENT_POINTS = unchecked((int)0x80010007),
        /// <summary>
        /// Pitch Eval error.
        /// </summary>
        EXE_0x80010016_ERROR__TOO_FEW_POINTS_FOR_INTERMIDIATE_COMPUTING = unchecked((int)0x80010016),

        //
        // Feature Name : Error Codes...
        //

        /// <summary>
        /// General error, most likely due to unimplemented feature, or whose handling hasnt been designed yet..
        /// </summary>
        EvaluationError = -300,

        /// <summary>
        /// Engine Result without concern, passed... May not be an error.
        /// </summary>
        EvaluationResultWithoutConcern = 0x40010017,

        /// <summary>
        /// Roll distance eval: Too few points for line regression
        /// </summary>
        RDError_FewPtRegression = -320,

        /// <summary>
        /// Against Surface revaluation
        /// </summary>
        SurfRError_AgainstTolerance = -321,

        /// <summary>
        /// Wave lnegth evaluation
        /// </summary>
        WLError_FewPtRegression = -322,

        /// <summary>
        /// Tangent Error.
        /// </summary>
        TError_TooManyIterations = -323,

        /// <summary>
        /// No known error handling for this case..
        /// </summary>
        UnknownEngineError = -324,

        /// <summary>
        /// Underwent Forecase Eval: Forecast exceeds Extreme - removed by apple=> dimage
        /// </summary>
        USCurvError_ForeCastExceedsExtreme = -325,

        /// <summary>
        /// Queue Length Eval: No continuum found
        /// </summary>
        QLError_NoContinuum = -326,

        /// <summary>
        /// Description: No name assigned.
        /// </summary>
        DError_NameNotFound = -327,

        /// <summary>
        /// Description: Some things inside the string, but not a description. Ex no name value
        /// </summary>
        DError_CommentMeaningless = -328,

        /// <summary>
        /// Description: We dont use this..
        /// </summary>
        DError_StringHasNoConcern = -329,

        /// <summary>
        /// Winner Circle fails. Too few Data Points.
        /// </summary>
        WinCError_FewPt = -330,

        /// <summary>
        /// Winner Ball trace: Too few Data Points.
        /// </summary>
        WBError_FewPt = -331,

        /// <summary>
        /// Surface: Index out of bound.
        /// </summary>
        SSurfError_OutOfBound = -332,

        /// <summary>
        /// Surface: Too few data points for regression.
        /// </summary>
        SError_FewPtRegression = -333, // for VDA 2009 common use
        /// <summary>
        /// Pitch Eval Too few Data points.
        /// </summary>
        PEVError_FewPt = -334,
    }

    /// <summary>
    /// Collection of WorkpieceResult Extention methods.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public static class WorkpieceResultExtensions
    {
        /// <summary>
        /// Checks if WorkpieceResult result is an error.
        /// </summary>
        /// <param name="AWorkpieceCode"></param>
        /// <returns></returns>
        public static bool IsNotOK(this WorkpieceResult AWorkpieceCode)
        {
            // Only NoError counts as OK. EvaluationCanceled, EvaluationResultWithoutConcern and
            // any integer cast to this enum without a declared member all return true here.
            return (AWorkpieceCode != WorkpieceResult.NoError) ? true : false;
        }

        /// <summary>
        /// Checks if WorkpieceResult is a cancled evaluation.
        /// </summary>
        /// <param name="AWorkpieceCode"></param>
        /// <returns></returns>
        public static bool IsCanceled(this WorkpieceResult AWorkpieceCode)
        {
            // Only -1 matches here. A canceled evaluation is also reported by IsNotOK, so test
            // IsCanceled first wherever cancellation must be handled differently from other
            // errors.
            return AWorkpieceCode == WorkpieceResult.EvaluationCanceled;
        }
    }
}
