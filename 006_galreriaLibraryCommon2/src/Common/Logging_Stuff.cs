using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Logger that discards every message.
	/// </summary>
	public class TNullLoggerNX : ILoggerNX
	{
		#region ILoggerNX Members

		/// <summary>
		/// Debigging depth.
		/// </summary>
		public LoggerPriority Priority
		{get{return LoggerPriority.Off;} set{}}

		/// <summary>
		/// Nothing to flush.
		/// </summary>
		public void Flush()
		{
		}

		/// <summary>
		/// Open debuging window.
		/// </summary>
		/// <param name="ATitle">Title of logger console.</param>
		/// <returns>Itself.</returns>
		public ILoggerNX MakeContext(string ATitle)
		{
			// Every context is this same instance, so contexts cost nothing and also log nothing.
			return this;
		}

		/// <summary>
		/// Report system info.
		/// </summary>
		/// <param name="AText">Info to report.</param>
		public void System(string AText)
		{
		}

		/// <summary>
		/// Report debigging stuff.
		/// </summary>
		/// <param name="AText">Info to report.</param>
		public void Debug(string AText)
		{
		}

		/// <summary>
		/// Report errors.
		/// </summary>
		/// <param name="AText">Info to report.</param>
		public void Error(string AText)
		{
		}

		/// <summary>
		/// Report critical failure.
		/// </summary>
		/// <param name="AText">Info to report.</param>
		public void Fatal(string AText)
		{
		}

		/// <summary>
		/// Report information of any kind.
		/// </summary>
		/// <param name="AText">Info to report.</param>
		public void Info(string AText)
		{
		}

		/// <summary>
		/// Report warnings.
		/// </summary>
		/// <param name="AText">Info to report.</param>
		public void Warn(string AText)
		{
		}

		#endregion
	}

	/// <summary>
	/// Helper methods for logging InvoluteNX events.
	/// </summary>
	static public class LoggerStuff
	{
		/// <summary>
		/// Global model for logging events.
		/// </summary>
		/// <param name="ALevelName">Event type.</param>
		/// <param name="AContext">Event context.</param>
		/// <param name="AText">Event info to report.</param>
		/// <returns>Formatted log line.</returns>
		static public string StandardMakeLogString(string ALevelName, string AContext, string AText)
		{
			// An unnamed thread is shown by its managed thread id instead.
			string lthread = Thread.CurrentThread.Name;
			// 355 is only the initial capacity. Longer lines still grow the builder.
			StringBuilder lresult = new StringBuilder(355);
			// Invariant culture keeps month abbreviations and separators the same on every
			// machine.
			lresult.Append(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss,fff", CultureInfo.InvariantCulture));
			lresult.Append(" [");
			// Pads to 11, 6 and 27 characters so columns line up. Padding never truncates, so a
			// longer thread name, level or context shifts the rest of that line.
			lresult.Append((lthread ?? Thread.CurrentThread.ManagedThreadId.ToString()).PadLeft(11));
			lresult.Append("] ");
			lresult.Append(ALevelName.PadRight(6));
			lresult.Append(" ");
			lresult.Append(AContext.PadRight(27));
			lresult.Append(" - ");
			lresult.Append(AText);
			return lresult.ToString();
		}

		/// <summary>
		/// Report the execution environment state.
		/// </summary>
		/// <param name="ALogger">Logging provider.</param>
		static public void LogSystemInfo(this ILoggerNX ALogger)
		{
			// A null logger makes every helper here return silently.
			if (ALogger == null)
				return;
			// All environment lines are written under the "Environment" context.
			var Log = ALogger.MakeContext("Environment");
			Log.System("current culture: '" + System.Globalization.CultureInfo.CurrentCulture.ToString() + "'");
			Log.System("version: '" + Environment.Version?.ToString() + "'");
			Log.System("processor count: '" + Environment.ProcessorCount.ToString() + "'");
			Log.System("user domain name: '" + Environment.UserDomainName + "'");
			Log.System("machine name: '" + Environment.MachineName + "'");
			Log.System("current directory: '" + System.IO.Directory.GetCurrentDirectory() + "'");
			Log.System("is 64bit operating system: '" + Environment.Is64BitOperatingSystem.ToString() + "'");
			Log.System("is 64bit process: '" + Environment.Is64BitProcess.ToString() + "'");
		}

		/// <summary>
		/// Report the storage memory state.
		/// </summary>
		/// <param name="ALogger">Logging provider.</param>
		static public void LogSystemDiskSpace(this ILoggerNX ALogger)
		{
			if (ALogger == null)
				return;
			var Log = ALogger.MakeContext("Environment");
			foreach (var iDrive in System.IO.DriveInfo.GetDrives())
			{
				// Guarded per drive, so one inaccessible drive is logged and the loop carries on
				// with the rest.
				try
				{
					if (iDrive.IsReady)
					{
						// Available space is what this user may use. Total free space ignores
						// per-user quotas.
						Log.System("on: '" + iDrive.Name + "' - free space - available: '" + iDrive.AvailableFreeSpace.BytesToHandySize() + "' / total: '" + iDrive.TotalFreeSpace.BytesToHandySize() + "' of total disk size: '" + iDrive.TotalSize.BytesToHandySize() + "'");
					}
					else
					{
						Log.System("not ready: '" + iDrive.Name + "'");
					}
				}
				catch (Exception Ex)
				{
					Log.System("on: '" + iDrive.Name + "' - no access ' (" + Ex.Message.Trim() + ")");
				}
			}
		}

		/// <summary>
		/// Report the execution memory state.
		/// </summary>
		/// <param name="ALogger">Logging provider.</param>
		static public void LogSystemMemory(this ILoggerNX ALogger)
		{
			if (ALogger == null)
				return;
			var Log = ALogger.MakeContext("Environment");
			Log.System("physical memory mapped to the process context: '" + (Environment.WorkingSet).BytesToHandySize() + "'");
			// Passing false reads the heap size without forcing a collection first.
			Log.System("heap memory - gc: '" + GC.GetTotalMemory(false).BytesToHandySize() + "'");
		}

		/// <summary>
		/// Report the assmebly version.
		/// </summary>
		/// <param name="ALogger">Logging provider.</param>
		/// <param name="ACodeBaseAssembly">Executung assempbly.</param>
		static public void LogAssemblyInfo(this ILoggerNX ALogger, Assembly ACodeBaseAssembly)
		{
			// no target, no brainer - nothing to log
			if (ALogger == null)
				return;
			// locked and loaded
			if (ACodeBaseAssembly != null)
				ALogger.MakeContext("Assembly").System("location: " + ACodeBaseAssembly.Location + " (" + ACodeBaseAssembly.GetName().Version?.ToString() + " - " + ACodeBaseAssembly.ImageRuntimeVersion + ")");
		}

		/// <summary>
		/// Logging event.
		/// </summary>
		/// <param name="ALogger">Logging provider.</param>
		/// <param name="AException">Event to log.</param>
		/// <param name="AMessage">Event message.</param>
		/// <param name="AMessageGUID">Unique event specification.</param>
		/// <param name="AWithStackTrace">Include callstack.</param>
		static public void LogException(this ILoggerNX ALogger, Exception AException, string AMessage, string AMessageGUID, bool AWithStackTrace = true)
		{
			if (ALogger == null)
				return;
			// A null exception still leaves one fatal line carrying its own GUID, so the call is
			// never silent.
			if (AException == null)
			{
				if (ALogger != null)
					ALogger.Fatal("exception without message {77D362E6-004A-42F9-852A-E7A1D3ED2C56}");
				return;
			}
			// The message is flattened to one line by FitMessage, so the summary stays a single
			// log entry.
			ALogger.Fatal(AMessage + " (" + AException.Source + ": " + AException.GetType().Name + " - " + FitMessage(AException.Message) + ") " + AMessageGUID);
			if (!AWithStackTrace)
				return;
			if (AException.StackTrace != null)
			{
				// Splits only on "\r\n"; frames separated by a bare "\n" stay in one entry. Each
				// frame becomes its own fatal line.
				foreach (var callLine in AException.StackTrace.Split(new[] { "\r\n" }, System.StringSplitOptions.None))
				{
					ALogger.Fatal("-> " + callLine);
				}
			}
		}

		/// <summary>
		/// Trim exception message.
		/// </summary>
		/// <param name="AExeptionMessage">Exception message</param>
		/// <returns>Prettified message.</returns>
		static public string FitMessage(this string AExeptionMessage)
		{
			// A null message yields an empty string rather than an exception.
			if (AExeptionMessage == null)
				return System.String.Empty;
			// Each CRLF becomes " -> "; for example "a\r\nb" gives "a -> b".
			return Regex.Replace(AExeptionMessage, "\r\n", " -> ");
		}
	}
}
