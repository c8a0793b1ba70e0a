/*
 * Runs a single-client TCP server. Link starts a listener on all local addresses and a background
 * accept thread, and UnLink or Dispose tears both down. The accept thread calls HandleClient
 * directly, so clients are served one at a time and the next AcceptTcpClient only runs after the
 * current client disconnects. Received bytes go to onRx and their UTF-8 text to onRxTrim, while
 * reports go out through onConsole, onException and the connect and disconnect delegates.
 * _listener and _connectedClient are shared between the caller's thread and the accept thread
 * under _listenerLock, and the volatile _isLinked flag tells both loops when to stop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
    {
    /////////////////////////////////////////////////////
    /// <summary>
    /// A C# TCP server async socket library for SIMPL#Pro
    /// Work for System Builder with Crestron console commands
    /// Maintains two ports - One to listen for connections and one to talk to the connected client
    /// </summary>
    /////////////////////////////////////////////////////

    public class SOLNOTECTcpListener : IDisposable
        {
        #region Events

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<Exception> onInvalidAddress;
        /// <summary>
        /// onRx gets each read as its own byte array, and onRxTrim gets the same read decoded as
        /// UTF-8 and trimmed, so a read of "ok\r\n" arrives as "ok".
        /// </summary>
        public Action<byte[]> onRx;
        public Action<string> onRxTrim;
        /// <summary>
        /// onConnected and onDisconnected follow the listener, not a client: onConnected fires once
        /// Link has the port open, and onDisconnected fires when UnLink closes a listener that was
        /// linked. Client arrivals and departures use onClientConnected and onClientDisconnected
        /// instead.
        /// </summary>
        public Action onConnected;
        public Action onDisconnected;
        public Action<IPEndPoint> onClientConnected;
        public Action<IPEndPoint> onClientDisconnected;
        public Action onReconnecting;
        public Action onReconnected;

        #endregion

        #region Objects and Properties

        private int _port;
        private TcpListener _listener;    // Listens for incoming connections
        private TcpClient _connectedClient;    // Current connected client (can be null)
        private Thread _acceptThread;     //  Accepts the next client connection
        /// <summary>
        /// Guards _listener and _connectedClient, which UnLink on the caller's thread and the
        /// accept thread both read and replace.
        /// </summary>
        private readonly object _listenerLock = new object();

        public bool isLinked { get { return _isLinked; } }
        /// <summary>
        /// UnLink clears this before anything is closed, so the accept and read loops treat the
        /// exceptions that follow as shutdown rather than as errors.
        /// </summary>
        volatile private bool _isLinked;

        public bool traceRx
            {
            get { return _traceRx; }
            set { _traceRx = value; }
            }
        /// <summary>
        /// Defaults to true; when set, every read logs its byte count through onConsole.
        /// </summary>
        bool _traceRx = true;

        #endregion

        #region Methods 

        /// <summary>
        /// Start the listener and begin accepting clients in the background.
        /// </summary>
        /// <param name="ipPort">TCP port to listen on.</param>
        public bool Link(int ipPort)
            {
            onConsole?.Invoke(String.Format("Opening TCP server on port {0}...", ipPort));
            // Closing any previous listener and client first lets Link be called again, for
            // example to move to another port. If a previous listener was linked, this also raises
            // onDisconnected before the new onConnected.
            UnLink();

            TcpListener newListener = null;

            try
                {
                _port = ipPort;
                newListener = new TcpListener(IPAddress.Any, _port);
                newListener.Start();

                lock (_listenerLock)
                    {
                    _listener = newListener;
                    }

                // Set before the thread starts because AcceptLoop exits at once if it finds
                // _isLinked false.
                _isLinked = true;

                _acceptThread = new Thread(AcceptLoop)
                    {
                    IsBackground = true,
                    Name = String.Format("TCP-Listener-Accept:{0}", _port)
                    };
                _acceptThread.Start();

                onConsole?.Invoke(String.Format("TCP server opened on port {0}. Waiting for client...", _port));
                // Raised when listening starts, before any client has connected.
                Invoke(onConnected, "onConnected");

                return true;
                }
            catch (SocketException sex)
                {
                // Stop the half-started listener so a failed Link leaves no listener open.
                try { newListener?.Stop(); } catch { }
                lock (_listenerLock) { _listener = null; }
                _isLinked = false;

                // A SocketException from creating or starting the listener, such as a port already
                // in use, is reported through onInvalidAddress; every other failure goes through
                // onException.
                onInvalidAddress?.Invoke(sex);
                return false;
                }
            catch (Exception ex)
                {
                try { newListener?.Stop(); } catch { }
                lock (_listenerLock) { _listener = null; }
                _isLinked = false;

                onException?.Invoke("Listen", ex);
                return false;
                }
            }

        /// <summary>
        /// Stops the listener and closes the connected client, if any.
        /// </summary>
        public void Dispose()
            {
            UnLink();
            }

        /// <summary>
        /// Stops the listener and closes the connected client, if any.
        /// </summary>
        public void UnLink()
            {
            TcpListener listener;
            TcpClient client;
            Thread thread;
            bool wasLinked;

            // Clearing the flag first makes the accept and read loops treat the exceptions caused
            // by the closes below as shutdown, so they exit quietly.
            wasLinked = _isLinked;
            _isLinked = false;

            // Both references are taken and nulled under the lock, so a client that HandleClient
            // tries to publish afterwards sees _isLinked false and closes itself.
            lock (_listenerLock)
                {
                listener = _listener;
                client = _connectedClient;

                _listener = null;
                _connectedClient = null;
                }

            // Nothing to close means UnLink already ran or Link never succeeded, so repeated
            // calls, such as Dispose after UnLink, raise no events.
            if (listener == null && client == null && _acceptThread == null)
                return;

            onConsole?.Invoke("RESTART - close the TCP server");

            // Stopping the listener makes a blocked AcceptTcpClient throw, and closing the client
            // ends a blocked Read; together they let the accept thread finish.
            try { listener?.Stop(); }
            catch { }

            try { client?.Close(); }
            catch { }

            thread = _acceptThread;
            _acceptThread = null;

            // When UnLink is called from a callback on the accept thread itself, joining would
            // only wait out the timeout, since a thread cannot see its own exit. The join is
            // therefore skipped, and the loop ends on its own once control returns.
            if (thread != null && !ReferenceEquals(thread, Thread.CurrentThread))
                {
                try
                    {
                    // Avoid hanging forever if something went weird.
                    if (!thread.Join(TimeSpan.FromSeconds(3)))
                        onConsole?.Invoke("TCP accept thread did not exit within timeout");
                    }
                catch (Exception ex)
                    {
                    onException?.Invoke("TCP accept thread Join", ex);
                    }
                }

            // wasLinked limits onDisconnected to one call per successful Link.
            if (wasLinked)
                Invoke(onDisconnected, "onDisconnected");
            }

        /// <summary>
        /// Waits for the next client connection. Allows repeated reconnects.
        /// </summary>
        void AcceptLoop()
            {
            onConsole?.Invoke("Starting accept loop");

            try
                {
                // Each pass serves at most one client; _isLinked and the listener are checked
                // again after every client session ends.
                while (_isLinked)
                    {
                    TcpListener listener;

                    lock (_listenerLock)
                        {
                        listener = _listener;
                        }

                    if (listener == null)
                        break;

                    onConsole?.Invoke("...blocking on AcceptTcpClient()");

                    TcpClient client;

                    try
                        {
                        client = listener.AcceptTcpClient();
                        }
                    catch (ObjectDisposedException)
                        {
                        break;
                        }
                    catch (InvalidOperationException)
                        {
                        // Listener was stopped while blocked.
                        break;
                        }
                    catch (SocketException ex)
                        {
                        // A socket error after UnLink is expected shutdown. Otherwise it is logged
                        // and the loop waits 250 ms before retrying, so a repeating error does not
                        // spin the CPU.
                        if (!_isLinked)
                            break;

                        onConsole?.Invoke(String.Format("AcceptTcpClient socket exception: {0}", ex.SocketErrorCode));
                        Thread.Sleep(250);
                        continue;
                        }

                    // Blocks this thread until the client disconnects, which is why only one
                    // client is served at a time.
                    HandleClient(client);
                    }

                return;
                }
            catch (ThreadAbortException)
                {
                // Graceful enough for shutdown.
                return;
                }
            catch (Exception ex)
                {
                onException?.Invoke("AcceptLoop", ex);
                return;
                }
            finally
                {
                onConsole?.Invoke("Exiting accept loop");
                }
            }

        /// <summary>
        /// Receives data from the connected client.
        /// </summary>
        /// <param name="client">Client connection.</param>
        void HandleClient(TcpClient client)
            {
            IPEndPoint remoteEndPoint = null;

            try
                {
                // Publishing under the lock pairs with UnLink. Either UnLink already cleared
                // _isLinked and the client is closed here, or UnLink later finds it in
                // _connectedClient and closes it.
                lock (_listenerLock)
                    {
                    if (!_isLinked)
                        {
                        client.Close();
                        return;
                        }

                    _connectedClient = client;
                    }

                // Probe an idle client, so one that is gone without closing fails the read below
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 5);
                client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5);

                remoteEndPoint = client.Client.RemoteEndPoint as IPEndPoint;
                onConsole?.Invoke(String.Format("Client connected from {0}", remoteEndPoint));
                Invoke(onClientConnected, remoteEndPoint, "onClientConnected");

                NetworkStream stream = client.GetStream();

                // One buffer is reused for the whole session; each read is copied out before onRx,
                // so the next read cannot overwrite what the callback received.
                byte[] myReadBuffer = new Byte[10000];
                // GetMaxCharCount sizes the char buffer for a full byte buffer plus a partial
                // character left from the previous read, so GetChars cannot overflow it.
                char[] myCharBuffer = new Char[Encoding.UTF8.GetMaxCharCount(myReadBuffer.Length)];
                // A single Decoder for the session keeps the unfinished bytes of a multi-byte
                // character split across two reads. That character is then decoded whole on the
                // next read instead of as replacement characters.
                Decoder UTF8Decoder = Encoding.UTF8.GetDecoder();

                int numberOfBytesRead;

                // Read returns 0 when the client closes its side, which ends the session.
                // _isLinked is only checked between reads, so a blocked Read is ended by UnLink
                // closing the client.
                while (_isLinked && ((numberOfBytesRead = stream.Read(myReadBuffer, 0, myReadBuffer.Length)) != 0))
                    {
                    if (traceRx)
                        onConsole?.Invoke(String.Format(".Rx {0}", numberOfBytesRead));

                    try
                        {
                        var DataBytes = new byte[numberOfBytesRead];

                        Buffer.BlockCopy(myReadBuffer, 0, DataBytes, 0, numberOfBytesRead);
                        onRx?.Invoke(DataBytes);

                        // Chars can be 0 when a read holds only the start of a multi-byte
                        // character; in that case onRxTrim is not called for that read.
                        int Chars = UTF8Decoder.GetChars(myReadBuffer, 0, numberOfBytesRead, myCharBuffer, 0);

                        if (Chars > 0)
                            onRxTrim?.Invoke(new string(myCharBuffer, 0, Chars).Trim());
                        }
                    catch (Exception ex)
                        {
                        // Callback and decode errors are reported per read and do not end the
                        // session.
                        onException?.Invoke("Rx", ex);
                        }
                    }
                }
            catch (IOException ex)
                {
                // Read failures after UnLink are expected and not logged; while still linked, they
                // mean the connection broke.
                if (_isLinked)
                    onConsole?.Invoke("HandleClient IO exception - socket closed: " + ex.Message);
                }
            catch (SocketException sex)
                {
                if (_isLinked)
                    onConsole?.Invoke(String.Format("HandleClient socket exception: {0}", sex.SocketErrorCode));
                }
            catch (ObjectDisposedException)
                {
                // Normal when this client or listener is closed during shutdown.
                }
            finally
                {
                // Only clear the shared reference if it still points at this client.
                lock (_listenerLock)
                    {
                    if (ReferenceEquals(_connectedClient, client))
                        _connectedClient = null;
                    }

                // Closed here too, because a session can end through the peer closing or an error,
                // not only through UnLink.
                try { client.Close(); } catch { }

                onConsole?.Invoke(String.Format("Client disconnected from {0}", remoteEndPoint));
                Invoke(onClientDisconnected, remoteEndPoint, "onClientDisconnected");
                }
            }

        /// <summary>
        /// Runs a lifecycle callback so that an exception from caller code is reported through
        /// onException under the given area name. It does not escape into Link, UnLink or the
        /// accept thread.
        /// </summary>
        void Invoke(Action action, string area)
            {
            if (action == null)
                return;

            try
                {
                action();
                }
            catch (Exception ex)
                {
                onException?.Invoke(area, ex);
                }
            }

        void Invoke(Action<IPEndPoint> action, IPEndPoint endPoint, string area)
            {
            if (action == null)
                return;

            try
                {
                action(endPoint);
                }
            catch (Exception ex)
                {
                onException?.Invoke(area, ex);
                }
            }
        #endregion
        }
    }
