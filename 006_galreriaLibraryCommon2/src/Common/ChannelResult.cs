namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Describing possible results returned by a measuring device jobs.
    /// </summary>
    public enum ChannelResult
    {
        /// <summary>
        /// Describing the code for no error.
        /// </summary>
        NoError,
        /// <summary>
        /// Identifies that the measuring device has been calibrated yet.
        /// </summary>
        NotCalibrated,
        /// <summary>
        /// Identifies that the reference sphere diameter are out of a defined tolerance.
        /// </summary>
        ReferenceSphereDiameterDoesNotMatchTolerance,
        /// <summary>
        /// Identifies that the measured form deviation of a calibrated trace are out of a defined tolerance.
        /// </summary>
        FormDeviationDoesNotMatchTolerance,
        /// <summary>
        /// Identifies that a time out occurred.
        /// </summary>
        TimeOut,
        /// <summary>
        /// Identifies that a overflow occurred resp. that the measuring device reached a limiit switch.
        /// </summary>
        Over,
        /// <summary>
        /// Identifies that the an error occurred during the measurement (see ErrorString for more information).
        /// </summary>
        MeasureFailed,
        /// <summary>
        /// Identifies that the data are outside of the measuring device range.
        /// </summary>
        DataOverRange,
        /// <summary>
        /// Identifies that the meas. job exceeded the vality area resp. the MVA
        /// </summary>
        ExeededValidityArea,
        /// <summary>
        /// Identifies that the position of the measuring device is wrong.
        /// </summary>
        PositionError,
        /// <summary>
        /// Identifies that the calibration process of the calibration ball failed.
        /// </summary>
        CalibrationFailed,
        /// <summary>
        /// Identifies that the calibration motion failed.
        /// </summary>
        CalibrationMotionFailed,
        /// <summary>
        /// Identifies that the data has not enough profile and trace lines.
        /// </summary>
        FlankLinesNotEnough,
        /// <summary>
        /// Identifies that the data has not enough tooth streaks.
        /// </summary>
        HelixStreaksNotEnough,
        /// <summary>
        /// Identifies that the data are outside the supported profile range (up to EN 30/20).
        /// </summary>
        WrongFlankForADXMover0,
        /// <summary>
        /// Identifies that a Strain Gauge during a device workplace is not inserted.
        /// </summary>
        StrainGaugeNotInserted,
        /// <summary>
        /// Undefined error.
        /// </summary>
        UndefinedError = 1024,
        /// <summary>
        /// Members from here on carry explicit numbers: 0x30 is 48, 0x1000 is 4096 and 0xF000 is
        /// 61440. The members above UndefinedError have none and count up from NoError = 0 to
        /// StrainGaugeNotInserted = 15, so inserting one there shifts every later implicit value.
        /// </summary>
        CommandFailed = 0x30,
        CommandFailed_InvalidInformationDoc = 0x31,
        /// <summary>
        /// The file the command names does not exist
        /// </summary>
        CommandFailed_FileNotFound = 0x32,
        CommandCanceled = 0x1000,
        UnknownCommand = 0xF000,
    }

    /// <summary>
    /// Collection of ChannelResult Extention methods.
    /// </summary>
    public static class ChannelResultExtensions
    {
        /// <summary>
        /// Checks if a ChannelResult is not OK.
        /// </summary>
        /// <param name="AChannelCode"></param>
        /// <returns></returns>
        public static bool IsNotOK(this ChannelResult AChannelCode)
        {
            // Every value except NoError counts as not OK, CommandCanceled included. NoError is 0,
            // so a ChannelResult that was never assigned reads as NoError and this returns false.
            return (AChannelCode != ChannelResult.NoError) ? true : false;
        }
    }
}
