using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Describing the logger priority used for logging.
    /// 
    /// Relevant levels are logger and trace. Logger is persistent wile trace just occure after a macro execution.
    /// </summary>
    public enum LoggerPriority
    {
        /// <summary>
        /// For no logging.
        /// </summary>
        Off = 10,
        /// <summary>
        /// For logging system notes. For example to describe the chosen appearance, or APIs used.
        /// </summary>
        System = 9,
        /// <summary>
        /// For logging fatal crashes, no backup possible. Process should be stopped.
        /// </summary>
        Fatal = 5,
        /// <summary>
        /// For logging errors that does not lead to a fatal crash.
        /// </summary>
        Error = 4,
        /// <summary>
        /// For logging warnings, that should be assigned.
        /// </summary>
        Warn = 3,
        /// <summary>
        /// For logging major steps to verify API calls or rule assignments.
        /// </summary>
        Info = 2,
        /// <summary>
        /// For logging all informations to debug the desctop application.
        /// 
        /// Atomic calls, sequences, content, APIs in general.
        /// </summary>
        Debug = 1
    }

    /// <summary>
    /// References function to combine Seviritylevel, Context, Text -> complete loggerFileString
    /// </summary>
    /// <param name="Severitylevel">see tag</param>
    /// <param name="Context">a identifier implying context to group Severitylevels and texts in a log file (be carful - implies dependencies)</param>
    /// <param name="Text">useful message</param>
    /// <returns>loggerstring</returns>
    public delegate String MakeLogStringFunc(String ASeveritylevel, String AContext, String AText);

    /// <summary>
    /// convention for handling Logging onto certain treads s.t. no continuing actions are delayed
    /// 
    /// compromise - forbidd spagetti functions for logging but not interfaceitis - class on logging needed
    /// </summary>
    public interface ILoggerNX
    {
        /// <summary>
        /// The lowest priority logged. Only message that has higher priority will be written.
        /// </summary>
        LoggerPriority Priority { get; set; }

        /// <summary>
        /// a context for logging, eg by notifying TAttributeIdentification, => named hierarchie
        /// 
        /// eg:
        ///     START -> INF.COLL (data) -> INF.COLL.ROT (lines 10:5000 start, +=20) = FINISH   :::: default throw aways the detail; if level s.t., give it more details
        ///     START -> INF.COLL.STAR = 1234                                       = FINISH   :::: consider the minimum loglevel
        /// </summary>
        /// <param name="AContextTitle">the named context you want to lead in</param>
        /// <returns>a DUMMY and context dependent interface for logging inside a context, relinking to this Root - NOT A CHILD OF A CONTEXT</returns>
        ILoggerNX MakeContext(String AContextTitle);

        /// <summary>
        /// flushs everything to the root's destiny
        /// </summary>
        void Flush();

        /// <summary>
        /// System message: Debug - Info - Warn - Error - Fatal - System
        /// Logs a message ONLY if the currently set logging level is higher or equal.
        /// machine display / dialog message: if possible - fatal messages should be conciderd to be both: here and in a dialog, if the caller does obey.
        /// </summary>
        void System(String AText);

        /// <summary>
        /// System message: Debug - Info - Warn - Error - Fatal - System
        /// Logs a message ONLY if the currently set logging level is higher or equal.
        /// Displays the message on the statusbar of the current view / dialog
        /// </summary>
        void Fatal(String AText);

        /// <summary>
        /// System message: Debug - Info - Warn - Error - Fatal - System
        /// Logs a message ONLY if the currently set logging level is higher or equal.
        /// Displays the message on the statusbar of the current view / dialog
        /// </summary>
        void Error(String AText);

        /// <summary>
        /// System message: Debug - Info - Warn - Error - Fatal - System
        /// Logs a message ONLY if the currently set logging level is higher or equal.
        /// Displays the message on the statusbar of the current view / dialog
        /// </summary>
        void Warn(String AText);

        /// <summary>
        /// System message: Debug - Info - Warn - Error - Fatal - System
        /// Logs a message ONLY if the currently set logging level is higher or equal.
        /// Displays the message on the statusbar of the current view / dialog
        /// </summary>
        void Info(String AText);

        /// <summary>
        /// System message: Debug - Info - Warn - Error - Fatal - System
        /// Logs a message ONLY if the currently set logging level is higher or equal.
        /// Displays the message on the statusbar of the current view / dialog
        /// </summary>
        void Debug(String AText);
    }

    /// <summary>
    /// logger interface with should be used for code completion  - with more logic methods - but not supported here
    /// </summary>
    public static class LoggerExtension
    {
        /// <summary>
        /// example method (explicitly to show feasablity)
        /// </summary>
        /// <param name="ALogger"></param>
        /// <param name="ALoggerPriority"></param>
        /// <returns></returns>
        public static ILoggerNX Logger(this ILoggerNX ALogger, LoggerPriority ALoggerPriority)
        {
            // CODE COMPLETION TEST METHOD - can be called, but has no note
            return ALogger;
        }
    }

    /// <summary>
    /// Collection of LoggerPriority Extention methods.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public static class LoggerPriorityExtension
    {
        /// <summary>
        /// Converts LoggerPriority to string.
        /// </summary>
        /// <param name="ALoggerPriority"></param>
        /// <returns></returns>
        public static String ConvertToString(this LoggerPriority ALoggerPriority)
        {
            // Each member maps to a lowercase name that TryConvertToLoggerPriority maps back, so
            // the two switches must stay in step. An integer cast to LoggerPriority that is not a
            // declared member throws here.
            switch (ALoggerPriority)
            {
                // Numeric values rise with severity, from Debug at 1 to System at 9, with Off at
                // 10 above them. The values 6 to 8 are not declared and would reach the default
                // throw.
                case LoggerPriority.Off: return "off";
                case LoggerPriority.System: return "system";
                case LoggerPriority.Fatal: return "fatal";
                case LoggerPriority.Error: return "error";
                case LoggerPriority.Warn: return "warn";
                case LoggerPriority.Info: return "info";
                case LoggerPriority.Debug: return "debug";

                default:
                    throw new System.IndexOutOfRangeException("{F863C816-9C81-4A6C-A4A1-760A47F10359}" + ALoggerPriority);
            }
        }

        /// <summary>
        /// Try to convert the text to a valid LoggerPriority, if not use the default value.
        /// 
        /// No exceptions are thrown.
        /// </summary>
        /// <param name="AString"></param>
        /// <param name="ADefault"></param>
        /// <param name="AFallback">if nt_null calls action on fallback and returns default</param>
        /// <returns></returns>
        public static LoggerPriority TryConvertToLoggerPriority(this String AString, LoggerPriority ADefault, System.Action<string> AFallback = null)
        {
            // The comparison ignores case, so "WARN" and "Warn" both give Warn. The fallback gets
            // the string as passed, not the lowered form.
            switch (AString.ToLowerInvariant())
            {
                case "off": return LoggerPriority.Off;
                case "system": return LoggerPriority.System;
                case "fatal": return LoggerPriority.Fatal;
                case "error": return LoggerPriority.Error;
                case "warn": return LoggerPriority.Warn;
                case "info": return LoggerPriority.Info;
                case "debug": return LoggerPriority.Debug;

                // Unknown names do not throw. The fallback, when given, receives the original text
                // and ADefault is returned unchanged, whatever its value.
                default:
                    if (AFallback != null) AFallback(AString);
                    return ADefault;
            }
        }
    }
}
