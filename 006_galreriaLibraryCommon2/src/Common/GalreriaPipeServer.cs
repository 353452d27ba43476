using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Hilfsklasse zum Starten eines Pipeservers in einer Garbage bzw. ein Server das auf Verbindungen und letztendlich 
    /// Zeichenfolgen lauscht.
    /// </summary>
    public class GalreriaPipeServer
    {
        /// <summary>
        /// Name des Pipeservers.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Created inside the listener task, not in the constructor.
        /// </summary>
        private NamedPipeServerStream _PipeServer;

        /// <summary>
        /// Ereignis zum raisen wenn eine Zeichenfolge per Pipe empfangen wird.
        /// </summary>
        public event PipeServerEventHandler OnMessageRecieved;

        /// <summary>
        /// The size of one read; longer messages are assembled over several reads.
        /// </summary>
        readonly int BufferSize = 256;

        /// <summary>
        /// Konstruktor zum Starten versehen mit einem Namen worüber sich auch 
        /// Clients verbinden können.
        /// </summary>
        /// <param name="AName">Name des Servers</param>
        public GalreriaPipeServer(string AName)
        {
            Name = AName;
        }

        private void NotifyMessage(string AMessage)
        {
            if (OnMessageRecieved != null)
            {
                OnMessageRecieved(AMessage);
            }
        }

        /// <summary>
        /// Statische Funktion zum Senden einer Zeichenfolge an einen bestehenden Pipeserver. Pipe einfach aufmachen, schreiben, schließen.
        /// </summary>
        /// <param name="APipeName">Name des Servers</param>
        /// <param name="AMessage">Die Nachricht/Zeichenfolge</param>
        public static void WriteToPipe(string APipeName, string AMessage)
        {
            using (NamedPipeClientStream _PipeClient = new NamedPipeClientStream(
                ".",
                APipeName,
                PipeDirection.Out,
                PipeOptions.Asynchronous))
            {
                try
                {
                    // Waits up to 20 s. A failed connect is swallowed and the message is not sent,
                    // with no error for the caller.
                    _PipeClient.Connect(20 * 1000);
                }
                catch
                {
                    return;
                }
                // Disposing the writer flushes and closes the pipe; the server takes the close as
                // the end of the message.
                using (StreamWriter _Writer = new StreamWriter(_PipeClient))
                {
                    _Writer.Write(AMessage);
                }
            }
        }

        // the message goes to the WPF dispatcher where there is one; without WPF (none under Mono) it is handed on here
        private static void Dispatch(Action AAction)
        {
            try
            {
                // Application is referenced only in DispatchToApplication, so a missing WPF
                // assembly fails when that method is compiled and is caught here.
                DispatchToApplication(AAction);
            }
            catch (FileNotFoundException)
            {
                AAction();
            }
        }

        private static void DispatchToApplication(Action AAction)
        {
            if (Application.Current != null)
                Application.Current.Dispatcher.Invoke(AAction);
            else
                AAction();
        }

        /// <summary>
        /// Anfangen das man sich mit Clients verbinden kann und rumlauschen kann was reinkommt.
        /// </summary>
        public void StartListening()
        {
            // Runs the whole accept loop as one task; any exception ends it for good, and nothing
            // restarts it.
            Task _Listener = new Task(() =>
            {
                System.Text.Decoder _Decoder = Encoding.UTF8.GetDecoder();
                byte[] _ByteBuffer = new byte[BufferSize];
                // Sized for the most characters 256 UTF-8 bytes can decode to.
                char[] _CharBuffer = new char[Encoding.UTF8.GetMaxCharCount(BufferSize)];
                int _ReadDataLength = 0;
                StringBuilder msg = new StringBuilder();
                try
                {
                    // A single server instance, so only one client is served at a time.
                    _PipeServer = new NamedPipeServerStream(
                            Name,
                            PipeDirection.In,
                            1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous);
                    while (true)
                    {
                        _PipeServer.WaitForConnection();
                        do
                        {
                            msg.Length = 0;
                            do
                            {
                                _ReadDataLength = _PipeServer.Read(_ByteBuffer, 0, BufferSize);
                                if (_ReadDataLength > 0)
                                {
                                    // The decoder keeps an incomplete UTF-8 sequence at the end of
                                    // one read for the next, so a character split across reads is
                                    // not garbled.
                                    int _CharCount = _Decoder.GetCharCount(_ByteBuffer, 0, _ReadDataLength);
                                    _Decoder.GetChars(_ByteBuffer, 0, _ReadDataLength, _CharBuffer, 0);
                                    msg.Append(_CharBuffer, 0, _CharCount);
                                }
                            } while (_ReadDataLength > 0);
                            // Drops any incomplete sequence left over, so it cannot leak into the
                            // next message.
                            _Decoder.Reset();
                            if (msg.Length > 0)
                            {
                                // msg is cleared and reused for the next message; both dispatch
                                // paths run the action before returning, so the text is taken
                                // first.
                                Dispatch(new Action(() =>
                            {
                                NotifyMessage(msg.ToString());
                            }));
                            }
                        } while (_ReadDataLength > 0);
                        // Frees the single instance for the next client.
                        _PipeServer.Disconnect();
                    }
                }
                catch (Exception)
                {
                }
            });
            _Listener.Start();
        }
    }
}
