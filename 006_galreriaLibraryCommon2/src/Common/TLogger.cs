/*
 * Routes log text from callers to a shared destination. TLoggerContext instances filter each
 * message against the priority held on a root TLoggerStub, format it through a MakeLogStringFunc
 * delegate and hand it to that stub. TTraceLoggerStub writes straight to System.Diagnostics.Trace.
 * TFileLoggerStub only queues lines in a TLoggerPipe: a background thread drains the queue into
 * day- and run-numbered log files and starts a new file after MaxLines, while a second thread zips
 * files from earlier days and deletes old archives. TMatrix2x2 is a separate 2x2 matrix type with
 * a rotation factory and products for vectors and points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Every context made from one root shares that root's stub, so Priority, Flush and Close act
    /// on the same destination whichever context they are called on.
    /// </summary>
    public class TLoggerContext : ILoggerNX
    {
        private readonly TLoggerStub _RootLogger;
        private readonly String _ContextTitle;
        private readonly MakeLogStringFunc _MakeLogString;

        /// <summary>
        /// Starts with an empty context title, so a MakeContext call on this instance uses the
        /// child title unchanged.
        /// </summary>
        public TLoggerContext(TLoggerStub ARootLogger, MakeLogStringFunc AMakeLogString)
        {
            _RootLogger = ARootLogger;
            _ContextTitle = String.Empty;
            _MakeLogString = AMakeLogString;
            return;
        }

        protected TLoggerContext(TLoggerStub ARootLogger, String AContext, MakeLogStringFunc AMakeLogString)
        {
            _RootLogger = ARootLogger;
            _ContextTitle = AContext;
            _MakeLogString = AMakeLogString;
            return;
        }

        public void Close()
        {
            _RootLogger.Close();
        }

        public void Flush()
        {
            _RootLogger.Flush();
        }

        public LoggerPriority Priority
        {
            get
            {
                return _RootLogger.Priority;
            }
            set
            {
                _RootLogger.Priority = value;
                // The change is written with WriteMessage directly, skipping the level check, so
                // it is logged even when the new priority is Off.
                _RootLogger.WriteMessage(_MakeLogString("LOGGER", _ContextTitle, "logger priority: '" + _RootLogger.Priority.ConvertToString() + "'"));
                return;
            }
        }

        public ILoggerNX MakeContext(String AContextTitle)
        {
            // Titles are joined with a dot: a context titled "INF" asked for "COLL" yields
            // "INF.COLL". The result links back to the root stub, not to this context.
            return new TLoggerContext(_RootLogger, String.IsNullOrEmpty(_ContextTitle) ? AContextTitle : _ContextTitle + "." + AContextTitle, _MakeLogString);
        }

        public void System(String AText)
        {
            // A lower enum value means more output; a message is kept when the root priority is at
            // or below its level. With Priority Warn (3), Error (4) is written and Info (2)
            // dropped; Off (10) is above System (9), so nothing passes.
            if (Priority <= LoggerPriority.System)
            {
                _RootLogger.WriteMessage(_MakeLogString("SYSTEM", _ContextTitle, AText));
            }
            return;
        }

        public void Fatal(String AText)
        {
            if (Priority <= LoggerPriority.Fatal)
            {
                _RootLogger.WriteMessage(_MakeLogString("FATAL", _ContextTitle, AText));
            }
            // The root is flushed even when the Fatal text itself was filtered out.
            _RootLogger.Flush();
            return;
        }

        public void Error(String AText)
        {
            if (Priority <= LoggerPriority.Error)
            {
                _RootLogger.WriteMessage(_MakeLogString("ERROR", _ContextTitle, AText));
            }
            return;
        }

        public void Warn(String AText)
        {
            if (Priority <= LoggerPriority.Warn)
            {
                _RootLogger.WriteMessage(_MakeLogString("WARN", _ContextTitle, AText));
            }
            return;
        }

        public void Info(String AText)
        {
            if (Priority <= LoggerPriority.Info)
            {
                _RootLogger.WriteMessage(_MakeLogString("INFO", _ContextTitle, AText));
            }
            return;
        }

        public void Debug(String AText)
        {
            if (Priority <= LoggerPriority.Debug)
            {
                _RootLogger.WriteMessage(_MakeLogString("DEBUG", _ContextTitle, AText));
            }
            return;
        }
    }

    /// <summary>
    /// The destination that contexts write to; it also holds the priority all its contexts filter
    /// by. Close and Flush do nothing unless a subclass overrides them.
    /// </summary>
    public abstract class TLoggerStub
    {
        public abstract void WriteMessage(String AMessage);

        public LoggerPriority Priority { get; set; }

        public virtual void Close()
        {
            return;
        }

        public virtual void Flush()
        {
            return;
        }
    }

    public class TTraceLoggerStub : TLoggerStub
    {
        /// <summary>
        /// Example: ("INFO", "INF.COLL", "start") gives "[INFO] INF.COLL - start".
        /// </summary>
        public static String MakeLogString(String ALevelName, String AContext, String AText)
        {
            return "[" + ALevelName + "] " + AContext + " - " + AText;
        }

        public override void WriteMessage(String AMessage)
        {
            Trace.WriteLine(AMessage);
            return;
        }

        public override void Flush()
        {
            Trace.Flush();
            return;
        }
    }

    /// <summary>
    /// Queue Structure to handle a logger attempt not blocking the calling thread
    /// </summary>
    public class TLoggerPipe
    {
        /// <summary>
        /// Singly linked queue node. The node at the tail always stays empty and is filled by the
        /// next Add.
        /// </summary>
        protected class TPipeItem
        {
            public String Text;
            public TPipeItem Next;
        }

        #region members

        /// <summary>
        /// Producers write at Current, the tail; the consumer reads from Root, the head. _Count is
        /// the number of filled nodes between them.
        /// </summary>
        private TPipeItem Current;
        private TPipeItem Root;
        private int _Count;
        private bool _IsClosed;
        /// <summary>
        /// Starts signaled and is taken and released around each Add, so concurrent producers
        /// append one at a time; _Signal_hasContent wakes the consumer.
        /// </summary>
        private readonly AutoResetEvent _Signal = new AutoResetEvent(true);
        private readonly AutoResetEvent _Signal_hasContent = new AutoResetEvent(false);
        #endregion

        public bool IsClosed
        {
            get
            {
                return _IsClosed;
            }
            private set
            {
                // The value is ORed in, so once closed the pipe never reopens.
                _IsClosed |= value;
            }
        }

        /// <remarks>if IsClosed then Count must be zero</remarks>
        public bool IsCompleted
        {
            get
            {
                // The count is read once, so both parts of the test use the same value.
                int _LastCount = _Count; // lock value
                return IsClosed && (_LastCount == 0);
            }
        }

        public TLoggerPipe()
        {
            _Count = 0;
            Current = new TPipeItem();
            Root = Current;
        }

        public void Add(String AText, bool AConsiderClosed = true)
        {
            // After Close, normal adds are dropped; Close passes false so its own marker still
            // gets in.
            if (IsClosed & AConsiderClosed)
            {
                return;
            }
            _Signal.WaitOne();
            Current.Text = AText;
            Current.Next = new TPipeItem();
            Current = Current.Next;
            // The consumer is woken early only once more than 35 lines are queued; smaller batches
            // wait for the one-second timeout in WaitForContent or for FlushContent.
            if (Interlocked.Increment(ref _Count) > 35)
            {
                _Signal_hasContent.Set();
            }
            _Signal.Set();
            return;
        }

        /// <summary>
        /// Marks the pipe closed first so no new lines slip in after the marker, then wakes the
        /// consumer so it drains what remains.
        /// </summary>
        public void Close()
        {
            IsClosed = true;
            Add("... [CLOSED]", false);
            FlushContent();
            return;
        }

        public void FlushContent()
        {
            _Signal_hasContent.Set();
            return;
        }

        public void WaitForContent()
        {
            while (true)
            {
                // Waits at most one second per round and returns once anything is queued or the
                // pipe is closed, so a few lines still get written within about a second.
                _Signal_hasContent.WaitOne(1000);
                int _LastCount = _Count; // lock value
                if (_LastCount > 0 || IsClosed)
                {
                    break;
                }
            }
            return;
        }

        /// <summary>
        /// Meant for the single consumer thread. When nothing is queued it returns false with ALine
        /// empty; otherwise it takes the head text and moves Root to the next node.
        /// </summary>
        internal bool Get(out String ALine)
        {
            ALine = String.Empty;
            if (_Count == 0)
            {
                return false;
            }

            ALine = Root.Text;
            Root = Root.Next;
            Interlocked.Decrement(ref _Count);
            return true;
        }
    }

    /// <summary>
    /// file logger covering the frequent dayChange, to separate different initial runs of a program resp. - launches and to keept a certain fileSize
    /// if notified the filename is called with dot-adding and the index
    /// 
    /// e.g. LoggerDirectory ... \log
    ///      LoggerName ......... _EES
    /// actual day an program-run
    /// _EES.2012-163.0.0.log, .1, .2, .3
    /// 
    /// after change of day :
    /// _EES.2012-164.0.0.log
    /// </summary>
    /// <remarks>backup can be done later on</remarks>
    public class TFileLoggerStub : TLoggerStub
    {
        private readonly Thread _ThreadWritePipe;
        private readonly Thread _ThreadCompressLogging;
        private readonly TLoggerPipe _LoggingPipe;
        /// <summary>
        /// Only non-null while a Flush is waiting; the writer sets it after each pass.
        /// </summary>
        private ManualResetEvent _FlushIndicator;
        private readonly String _Directory;
        private readonly String _Title;
        private readonly String _FileNameStart;
        private readonly int _Year;
        private readonly int _DayOfYear;
        /// <summary>
        /// Last number in the file name; it goes up by one at each rollover.
        /// </summary>
        private int _ContiniueIndex;
        private UInt32 _CurrentLinesInFile;
        private readonly FileLoggerMode _FileLoggerMode;

        public String FileName { get; protected set; }

        public UInt32 MaxLines
        {
            get { return _MaxLines; }
            set
            {
                if (value <= 0) throw new ArgumentException("TFileLoggerStub.MaxLines must be greater than 0 {78BADCEC-1D46-43EC-A377-F386C5D55AEF}");
                _MaxLines = value;
            }
        }
        private UInt32 _MaxLines = 1000000;

        readonly Char[] _FileNameSeparators = { '.', '-' };

        public TFileLoggerStub(String ADirectory, String AName, LoggerPriority ALoggerPriority, FileLoggerMode AFileLogerMode = FileLoggerMode.Default)
        {
            Priority = ALoggerPriority;
            _FileLoggerMode = AFileLogerMode;
            _Title = AName;
            _Directory = ADirectory;

            // Find Files of the current day
            var fileNamesInDirectory = Directory.CreateDirectory(_Directory).EnumerateFiles(_Title + ".*.*.*.log");

            var now = DateTime.Now;
            _Year = now.Year;
            _DayOfYear = now.DayOfYear;
            int indexOfDay = -1;
            foreach (var fi in fileNamesInDirectory)
            {
                // A name like "_EES.2012-163.2.0.log" splits on '.' and '-' into _EES, 2012, 163,
                // 2, 0, log, so the third number is the run index. An unparseable year or day
                // becomes Int32.MaxValue and never matches today.
                var splits = fi.Name.Split(_FileNameSeparators);
                if (Utilities.TryParseInt(splits[1], Int32.MaxValue) == _Year && Utilities.TryParseInt(splits[2], Int32.MaxValue) == _DayOfYear)
                {
                    indexOfDay = Math.Max(indexOfDay, Utilities.TryParseInt(splits[3], Int32.MinValue));
                }
            }
            // If today's highest run is 2, this run uses 3; with no files from today, -1 becomes
            // 0.
            indexOfDay++;

            _CurrentLinesInFile = 0;
            _ContiniueIndex = 0;


            // For title "_EES" on day 163 of 2012 and run 3, this gives "_EES.2012-163.3." and the
            // first file "_EES.2012-163.3.0.log".
            _FileNameStart = Path.Combine(_Directory, _Title + "." + _Year + "-" + _DayOfYear + "." + indexOfDay + ".");
            FileName = _FileNameStart + _ContiniueIndex + ".log";

            _LoggingPipe = new TLoggerPipe();

            // The writer is a background thread and does not keep the process alive. The compress
            // thread is not marked as background.
            _ThreadWritePipe = new Thread(DoWritePipe) { Priority = ThreadPriority.BelowNormal, IsBackground = true };
            _ThreadWritePipe.Start();
            _ThreadCompressLogging = new Thread(DoCompressLogging) { Priority = ThreadPriority.Lowest };
            // The directory enumeration is handed over unevaluated; the compress thread performs
            // the actual listing when it iterates.
            _ThreadCompressLogging.Start(fileNamesInDirectory);
            return;
        }

        private void DoWritePipe()
        {
            // Runs until the pipe is closed and empty, so lines queued before Close are still
            // written.
            while (!_LoggingPipe.IsCompleted)
            {
                _LoggingPipe.WaitForContent();
                try
                {
                // The file is opened for append on every pass and closed after it, so it is not
                // held open between passes.
                using (var streamOut = File.AppendText(FileName))
                {
                    while (true)
                    {
                        string currentLine; // do not touch
                        if (!_LoggingPipe.Get(out currentLine))
                        {
                            break;
                        }

                        streamOut.WriteLine(currentLine);
                        _CurrentLinesInFile++;
                    }
                }
                }
                catch (IOException)
                {
                    // file temporarily unavailable; remaining lines are written on the next pass
                }
                catch (UnauthorizedAccessException)
                {
                    // access temporarily denied; remaining lines are written on the next pass
                }
                // SPLIT ONLY GIVEN LINES -> NO TIME SPLIT. THIS INCLUDES AN IMPLICIT COMPRESSION.
                if (_CurrentLinesInFile > _MaxLines)
                {
                    // NEW FILENAME
                    _CurrentLinesInFile = 0;
                    // Rollover is checked only after a whole pass, so a file can grow past
                    // MaxLines by one pass's lines. The next file takes the following continuation
                    // number, e.g. "...3.1.log".
                    _ContiniueIndex++;
                    FileName = _FileNameStart + _ContiniueIndex + ".log";
                }
                // Releases a Flush caller waiting on this pass.
                _FlushIndicator?.Set();
            }
        }

        private void DoCompressLogging(object AData)
        {
            try
            {
                IEnumerable<FileInfo> fileNamesInDirectory = AData as IEnumerable<FileInfo>;
                if (fileNamesInDirectory == null) return;

                switch (_FileLoggerMode)
                {
                    // Deletes every file that matched the log pattern in the directory listing.
                    case FileLoggerMode.OnlyTheLastOne:
                        foreach (var fi in fileNamesInDirectory)
                        {
                            fi.Delete();
                        }
                        return;

                    case FileLoggerMode.Default:
                    default:
                        {
                            var filesToZip = fileNamesInDirectory.Where(fileInfo =>
                            {
                                var splits = fileInfo.Name.Split(_FileNameSeparators);
                                // A log name splits into six parts, so anything with fewer than
                                // five is not treated as a log file.
                                if (splits.Length < 5) return false;
                                var year = Utilities.TryParseInt(splits[1], Int32.MinValue);
                                var day = Utilities.TryParseInt(splits[2], Int32.MinValue);
                                if (year == Int32.MinValue || day == Int32.MinValue) return false;

                                // Only files from earlier days are archived; today's files,
                                // including the one being written, are left alone.
                                return year < _Year || (year == _Year && day < _DayOfYear);
                            });
                            // Count() lists the directory once, and the foreach below lists it
                            // again.
                            if (filesToZip.Count() == 0) return;

                            // One archive per day of this run, e.g. "_EES.2012-164.log.zip",
                            // holding one entry per older log file.
                            using (var zipStream = new FileStream(Path.Combine(_Directory, _Title + "." + _Year + "-" + _DayOfYear + ".log.zip"), FileMode.OpenOrCreate))
                            {
                                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
                                {
                                    foreach (var fi in filesToZip)
                                    {
                                        using (var zippedFileWriter = new StreamWriter(archive.CreateEntry(fi.Name, CompressionLevel.Optimal).Open()))
                                        {
                                            using (var currentlyLoggingFileReader = new StreamReader(fi.FullName))
                                            {
                                                while (true)
                                                {
                                                    string logLine;
                                                    if ((logLine = currentlyLoggingFileReader.ReadLine()) == null)
                                                    {
                                                        break;
                                                    }
                                                    zippedFileWriter.WriteLine(logLine);
                                                }
                                            }
                                        }
                                        // Each source file is deleted only after its entry has
                                        // been fully written.
                                        fi.Delete();
                                    }
                                }
                            }
                            var currentTime = DateTime.UtcNow;
                            var directoryInfo = new DirectoryInfo(_Directory);
                            fileNamesInDirectory = directoryInfo.EnumerateFiles(_Title + ".*.log.zip");
                            foreach (var cfi in fileNamesInDirectory)
                            {
                                // Archives last written more than 15 whole days ago are removed.
                                if ((currentTime - cfi.LastWriteTimeUtc).Days > 15)
                                {
                                    cfi.Delete();
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures are reported through this logger's own queue, so they show up in the
                // log file.
                WriteMessage("...!!!... file logger exception (" + ex.Message + ") {56A9347F-033F-4B34-9507-2BD3B2FB6B7F}");
            }
        }

        /// <summary>
        /// Closing the pipe lets the writer drain the queue and exit. The compress thread gets a
        /// higher priority so it can finish, and each thread is given up to 10 seconds to end.
        /// </summary>
        public override void Close()
        {
            _LoggingPipe.Close();
            try
            {
                if (_ThreadCompressLogging.IsAlive)
                {
                    _ThreadCompressLogging.Priority = ThreadPriority.AboveNormal;
                }
            }
            catch (Exception)
            {
                //NO ELEGANT EXIT POSSIBLE
            }
            _ThreadCompressLogging.Join(10 * 1000); // 10 seconds
            _ThreadWritePipe.Join(10 * 1000); // 10 seconds
        }

        public override void Flush()
        {
            // Serializes concurrent Flush calls, since they all share the single _FlushIndicator
            // field.
            lock (this)
            {
                _FlushIndicator = new ManualResetEvent(initialState: false);
                _LoggingPipe.FlushContent();
                // Returns once the writer finishes a pass or after 10 seconds, whichever comes
                // first.
                _FlushIndicator.WaitOne(millisecondsTimeout: 10000); // 10sec
                _FlushIndicator = null;
            }
        }

        public override void WriteMessage(String AMessage)
        {
            _LoggingPipe.Add(AMessage);
        }
    }

    /// <summary>
    /// Elements are indexed [row, column].
    /// </summary>
    public class TMatrix2x2
    {
        public static TMatrix2x2 Identity { get { return new TMatrix2x2(1.0, 0.0, 0.0, 1.0); } }

        private readonly double[,] _Data = new double[2, 2];

        public TMatrix2x2(double A00, double A01, double A10, double A11)
        {
            _Data[0, 0] = A00;
            _Data[0, 1] = A01;
            _Data[1, 0] = A10;
            _Data[1, 1] = A11;
        }

        public double this[int i, int j]
        {
            get
            {
                return _Data[i, j];
            }
            set
            {
                _Data[i, j] = value;
            }
        }

        /// <summary>
        /// Builds [[cos, -sin], [sin, cos]], a counter-clockwise rotation by AFie radians; for AFie
        /// = π/2 it maps (1, 0) to (0, 1).
        /// </summary>
        public static TMatrix2x2 Rotation(double AFie)
        {
            var result = Identity;
            result[0, 0] = Math.Cos(AFie);
            result[1, 0] = Math.Sin(AFie);
            result[1, 1] = result[0, 0];
            result[0, 1] = -result[1, 0];
            return result;
        }

        public double[,] ToArray()
        {
            var result = new double[2, 2];
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    result[i, j] = this[i, j];
                }
            }
            return result;
        }

        public static TVector2D operator *(TMatrix2x2 a, TVector2D b)
        {
            // Treats b[0] and b[1] as the column vector (x, y) and returns the product matrix
            // times vector.
            return new TVector2D(a[0, 0] * b[0] + a[0, 1] * b[1], a[1, 0] * b[0] + a[1, 1] * b[1]);
        }

        public static System.Windows.Point operator *(TMatrix2x2 a, System.Windows.Point b)
        {
            return new System.Windows.Point(a[0, 0] * b.X + a[0, 1] * b.Y, a[1, 0] * b.X + a[1, 1] * b.Y);
        }
    }
}
