/*
 * Forwards each ILoggerNX call to a replaceable BaseLogger. With BaseLogger null, calls do
 * nothing, Priority reads Off and setting it is ignored.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common.Logger
    {
    public class TLoggerBridge : ILoggerNX
        {
        public ILoggerNX BaseLogger { get; set; }

        public LoggerPriority Priority
            {
            get => this.BaseLogger?.Priority ?? LoggerPriority.Off;
            set { if (this.BaseLogger != null) this.BaseLogger.Priority = value; }
            }

        public void Flush () => this.BaseLogger?.Flush ();

        public TLoggerBridge (ILoggerNX ABaseLogger)
            {
            this.BaseLogger = ABaseLogger;
            }

        public void Debug (string AText) => this.BaseLogger?.Debug (AText);

        public void Error (string AText) => this.BaseLogger?.Error (AText);

        public void Fatal (string AText) => this.BaseLogger?.Fatal (AText);

        public void Info (string AText) => this.BaseLogger?.Info (AText);

        /// <summary>
        /// Returns the base logger's context itself, not a bridge, so detaching BaseLogger does not
        /// silence contexts made earlier; returns null when detached.
        /// </summary>
        public ILoggerNX MakeContext (string ATitle) => this.BaseLogger?.MakeContext (ATitle);

        public void System (string AText) => this.BaseLogger?.System (AText);

        public void Warn (string AText) => this.BaseLogger?.Warn (AText);
        }
    }
