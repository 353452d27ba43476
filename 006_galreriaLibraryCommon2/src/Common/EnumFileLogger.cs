namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Modes of log entry FileLogger writing / formatting
	/// </summary>
	public enum FileLoggerMode : int
	{
		/// <summary>
		/// Default ASCII version of IZ NX logfile
		/// </summary>
		Default			= 0,

		/// <summary>
		/// Writes only the last logged messages
		/// </summary>
		OnlyTheLastOne = 1,
	};
}
