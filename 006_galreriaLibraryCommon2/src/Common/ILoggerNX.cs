using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Docu LoggerPriority
    // Severity of recordable logmessages
    // ========================================================================
    /// <summary>
    /// Severity of recordable log messages
    /// </summary>
    [Guid("B0FBA9D8-679D-4759-8CC1-638DC3281732")]
    [ComVisible(true)]
  public enum LoggerPriority
  {
    /// <summary>
    /// logging disabled
    /// </summary>
    Off = 10,
    /// <summary>
    /// log messages from logging system itself
    /// </summary>
    System = 9,
    /// <summary>
    /// error that could/will lead to an abortion/crash
    /// </summary>
    Fatal = 5,
    /// <summary>
    /// error that didn't abort/crash
    /// </summary>
    Error = 4,
    /// <summary>
    /// unexpected behaviour
    /// </summary>
    Warn = 3,
    /// <summary>
    /// more detailed information
    /// </summary>
    Info = 2,
    /// <summary>
    /// most detailed informations
    /// </summary>
    Debug = 1
    }

    // ========================================================================
    // Docu ILoggerNX
    // Interface for logging informations/errors...
    // ========================================================================
    /// <summary>
    /// Interface for logging informations/errors...
    /// </summary>
    [Guid("0A20592C-3143-4E70-A95F-DDA2DD0E5823")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface ILoggerNX
    {
        // ======================== getter ===============================
        /// <summary>
        /// The current (logger) context
        /// </summary>
        LoggerPriority Priority { get; }

        /// <summary>
        /// Creates a nested context
        /// </summary>
        /// <param name="ATitle">name of the new context</param>
        /// <returns>new logger context</returns>
        ILoggerNX MakeContext(string ATitle);

        /// <summary>
        /// Records a system info with current context
        /// </summary>
        /// <param name="AText">text to log</param>
        void System(string AText);

        /// <summary>
        /// Records a fatal error
        /// </summary>
        /// <param name="AText">text to log</param>
        void Fatal(string AText);

        /// <summary>
        /// Records an error
        /// </summary>
        /// <param name="AText">text to log</param>
        void Error(string AText);

        /// <summary>
        /// Records a warning
        /// </summary>
        /// <param name="AText">text to log</param>
        void Warn(string AText);

        /// <summary>
        /// Records an info
        /// </summary>
        /// <param name="AText">text to log</param>
        void Info(string AText);

        /// <summary>
        /// Records a debug message
        /// </summary>
        /// <param name="AText">text to log</param>
        void Debug(string AText);
    }

  /// <summary>
  /// Makes a log message
  /// </summary>
  /// <param name="ALevelName">message priority</param>
  /// <param name="AText">text to log</param>
  public delegate string MakeLogStringFunc(string ALevelName, string AContext, string AText);
}
