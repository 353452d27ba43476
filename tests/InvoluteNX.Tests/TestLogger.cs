/*
 * Test double for the kernel's logger interface that keeps every logged message in memory, tagged
 * with its level, so tests can inspect what was logged.
 */
using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace InvoluteNX.Tests
{
    /// <summary>Records what the kernel logs.</summary>
    public class TestLogger : ILoggerNX
    {
        /// <summary>
        /// Each entry is the upper-case level name, a space, then the text; for example,
        /// Warn("low") adds "WARN low".
        /// </summary>
        public readonly List<string> Lines = new List<string>();

        public LoggerPriority Priority { get; set; } = LoggerPriority.Debug;
        /// <summary>
        /// Returns this same logger, so messages from every context land in the one Lines list.
        /// </summary>
        public ILoggerNX MakeContext(string ATitle) => this;
        public void Flush() { }
        public void System(string AText) => Lines.Add("SYSTEM " + AText);
        public void Fatal(string AText) => Lines.Add("FATAL " + AText);
        public void Error(string AText) => Lines.Add("ERROR " + AText);
        public void Warn(string AText) => Lines.Add("WARN " + AText);
        public void Info(string AText) => Lines.Add("INFO " + AText);
        public void Debug(string AText) => Lines.Add("DEBUG " + AText);
    }
}
