using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Zenlelio.DortaRa.InvoluteNX.Common.Logger;

namespace Zenlelio.DortaRa.InvoluteNX.Common.HelpProvider
{
	/// <summary>
	/// The Guid and the explicit member values are part of the COM contract; changing either breaks
	/// clients built against them.
	/// </summary>
	[Guid("27FC1FDF-FDA6-4CEE-96F7-9F79FBA88EB0")]
	[ComVisible(true)]
	public enum HelpProviderStatus
	{
		/// <summary>
		/// Zero marks the running state, while the not-ready states sit apart at 99 and 100.
		/// </summary>
		IsRunning = +0,
		IsNotInitialized = 99,
		IsNotAvailable = 100
	}

	[Guid("718E01A3-CAB8-4DB8-80E6-090833FD1276")]
	[ComVisible(true)]
	public interface IHelpProviderNX
	{
		HelpProviderStatus Status { get; }

		void Show(int AHelpID);
	}

	[Guid("EB35A93D-6249-46A2-A61C-9E35FA7657B5")]
	[ComVisible(true)]
	public interface IHelpSystemNX
	{
		/// <summary>
		/// Instantiate an OnlineHelp Provider that reads the Files for the help from the local hard drive.
		/// </summary>
		/// <param name="ADirectory">Directory that contains the "assets" and "content" directory of the online help system.</param>
		/// <param name="ALanguageCode">Two digit code that contains the Code of the used language. Must correspond to the corresponding directory.</param>
		/// <param name="ADefaultLanguageCode">Two digit code that contains the Code of the fallback language. Used when there is no content to the help ID and Language Code. Must correspond to the corresponding directory.</param>
		/// <param name="ALogger">Logger to output messages from the Help Provider.</param>
		/// <returns>Help Provider to display the Online Help</returns>
		IHelpProviderNX CreateLocalProvider_HTML5(string ADirectory, string ALanguageCode, string ADefaultLanguageCode, ILoggerNX ALogger);
	}
}
