namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Tools for passing error states.
	/// </summary>
	static public class ChannelHelper
	{
		/// <summary>
		/// Log an error message and pass through the error code.
		/// </summary>
		/// <param name="ALogger">Logger to log the error message into.</param>
		/// <param name="AChannelResult">Error code.</param>
		/// <param name="AMessage">Error message to log.</param>
		/// <returns>Error code.</returns>
		static public ChannelResult WriteChannelResult(this ILoggerNX ALogger, ChannelResult AChannelResult, string AMessage)
		{
			// With a null logger the code is passed through without logging.
			if (ALogger != null)
			{
				switch (AChannelResult)
				{
				case ChannelResult.NoError:
					ALogger.Info(AMessage);
					break;
				case ChannelResult.CommandFailed:
				case ChannelResult.CommandFailed_InvalidInformationDoc:
					ALogger.Error(AMessage);
					break;
				case ChannelResult.CommandCanceled:
					ALogger.Info(AMessage);
					break;
				case ChannelResult.UnknownCommand:
					ALogger.Warn(AMessage);
					break;
				case ChannelResult.UndefinedError:
					ALogger.Error(AMessage);
					break;
				// Unlisted values log a fatal note and then the message as an error.
				default:
					ALogger.Fatal("invalid ChannelResult {887672D6-AB76-43BC-B01A-55CFD001ADE1}");
					ALogger.Error(AMessage);
					break;
				}
			}
			return AChannelResult;
		}
	}
}
