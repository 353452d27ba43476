/*
 * COM-visible factory that creates one file logger and hands out a TLoggerBridge in front of it.
 * Create builds a TFileLoggerStub, wraps it with a TLoggerContext in the bridge, passes the bridge
 * to LoggerStuff.LogSystemInfo and sets Status. Flush and Close act on the stub, and Close
 * detaches the bridge, so loggers handed out earlier then ignore all calls. Every member except
 * the Status getter locks on this instance.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Logger
    {
    [ClassInterface (ClassInterfaceType.None)]
    [Guid ("49E6CB6E-0F7F-4812-AD03-C338EAC7D3F7"), ComVisible (true), AutomationProxy (true)]
    public class CoFileLoggerNX : IFileLoggerNX
        {
        private TFileLoggerStub _FileLogger;

        private FileLoggerStatus _Status;

        private TLoggerBridge _LoggerBridge;

        public FileLoggerStatus Status { get { return this._Status; } }

        public string FileName { get { lock (this) return this._FileLogger?.FileName; } }

        public CoFileLoggerNX ()
            {
            this._FileLogger = null;

            this._Status = FileLoggerStatus.IsNotInitialized;
            }

        public ILoggerNX Create (string ADirectory, string AName, LoggerPriority ALoggerPriority)
            {
            lock (this)
                {

                // A second Create while a logger exists writes an error through the existing
                // bridge and returns it. After Close or a failed creation _FileLogger is null, so
                // a new logger can be built.
                if (this._FileLogger != null)
                    {
                    this._LoggerBridge.Error ("logger - multiple creation not allowed - {119AD4E0-FF4F-48ED-B43C-BB6B441A682F}");
                    return this._LoggerBridge;
                    }
                
                try
                    {
                    this._FileLogger = new TFileLoggerStub (
					    ADirectory: ADirectory,
					    AName: AName,
					    ALoggerPriority: ALoggerPriority,
					    AFileLogerMode: FileLoggerMode.OnlyTheLastOne);

                    this._LoggerBridge = new TLoggerBridge (new TLoggerContext (this._FileLogger, LoggerStuff.StandardMakeLogString));

                    LoggerStuff.LogSystemInfo (this._LoggerBridge);

                    this._Status = FileLoggerStatus.IsLogging;
                    }
                catch (Exception)
                    {
                    // Failure sets Status to Exception. The return value is null if the failure
                    // happened before the bridge was built; otherwise it is the new bridge.
                    this._FileLogger = null;
                    
                    this._Status = FileLoggerStatus.Exception;
                    }

                return this._LoggerBridge;
                }
            }

        public void Flush ()
            {
            lock (this)
                this._FileLogger?.Flush ();
            }

        public void Close ()
            {
            lock (this)
                {
                this._FileLogger?.Close ();
                
                this._Status = FileLoggerStatus.IsClosed;

                this._FileLogger = null;
                
                if (this._LoggerBridge != null)
                    this._LoggerBridge.BaseLogger = null;
                }
            }
        }
    }
