/*
 * Defines the COM-visible file logger contract: a status enum with fixed numeric values and an
 * interface whose Create returns an ILoggerNX for a directory, name and priority.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Logger
{
	[Guid("E8AB94AC-AB03-480D-AE4C-0CB2D15567DB")]
	[ComVisible(true)]
	public enum FileLoggerStatus
	{
		IsLogging = +0,
		/// <summary>
		/// Implicitly 1, following IsLogging = 0.
		/// </summary>
		IsNotInitialized,
		IsClosed = 5,
		Exception = 0xFFFF
	}

	[Guid("C1BD62C8-183E-489A-8A37-A144708DA7FD")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[TypeLibType(TypeLibTypeFlags.FOleAutomation)]
	public interface IFileLoggerNX
	{
		FileLoggerStatus Status { get; }

		ILoggerNX Create(string ADirectory, string AName, LoggerPriority ALoggerPriority);

		void Flush();

		void Close();
	}
}
