/*
 * Wraps a single IPv4 UdpClient bound to the configured port on all local addresses, optionally
 * joined to the multicast group given as the IP. Start creates and configures the socket and
 * launches a background thread that reports each datagram through onDataBytes and then
 * onDataString. Stop clears _isRunning, closes the socket and waits briefly for that thread. Send
 * and SendAsync encode text with textEncoding and send through the running socket, or through a
 * short-lived socket when not started. The public methods catch their own failures, reporting most
 * of them through onException or onConsole rather than throwing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
    {
    ////////////////////////////////////////////////////////////
    /// <summary>
    /// 
    /// SOLNOTEC.Support.SOLNOTECUdp : A Modern UDP helper class for both unicast and multicast with async send
    /// 
    /// Description
    /// 
    /// SOLNOTECUdp supports IPv4 unicast and multicast messaging with a background receive thread.
    /// In multicast mode the client joins the configured group after binding to the configured port.
    /// Send and SendAsync transmit strings or byte arrays to the configured endpoint or to a given one.
    ///
    /// </summary>
    ////////////////////////////////////////////////////////////

    public class SOLNOTECUdp : IDisposable
        {
        #region Events

        public Action<string> onConsole;
        public Action<IPEndPoint, string> onDataString;
        public Action<IPEndPoint, byte[]> onDataBytes;
        public Action<string, Exception> onException;

        #endregion

        #region Objects and Properties
        /// <summary>
        /// The same port is used for the local bind and as the destination port of the default
        /// endpoint.
        /// </summary>
        string _ip;
        int _port;
        bool _multicast;
        bool _loopback;
        bool _broadcast;
        bool _reuseAddress;
        UdpClient _udp;
        IPEndPoint _endPoint;
        Thread _thread;
        private readonly object _udpLock = new object();
        /// <summary>
        /// Used for both outgoing strings and incoming text. It is read per datagram, so a change
        /// applies from the next one.
        /// </summary>
        private Encoding _textEncoding = Encoding.UTF8;
        public Encoding textEncoding
            {
            get { return _textEncoding; }
            set { _textEncoding = value; }
            }
        public bool IsRunning { get { return _isRunning; } }
        volatile private bool _isRunning;

        public bool traceRx
            {
            get { return _traceRx; }
            set { _traceRx = value; }
            }
        /// <summary>
        /// Defaults to true, logging the size and sender of every received datagram.
        /// </summary>
        bool _traceRx = true;

        #endregion

        #region Constructors 

        public SOLNOTECUdp(string ip, int port, bool multicast = false, bool loopback = false, bool broadcast = true, bool reuseAddress = true)
            {
            _ip = ip?.Trim();
            _port = port;
            _multicast = multicast;
            _loopback = loopback;
            _broadcast = broadcast;
            _reuseAddress = reuseAddress;

            // _endPoint stays null when the IP is not a literal address, such as a host name or an
            // empty or null string. Sends to the default endpoint then fail with
            // ArgumentNullException, and the multicast join is reported as failed.
            _endPoint = IPAddress.TryParse(_ip ?? string.Empty, out var ipAddress) ? new IPEndPoint(ipAddress, _port) : null;
            }

        #endregion

        #region Control Methods 

        /// <summary>
        /// Starts the UDP client and its background receive thread. Safe to call multiple times (no-op after first).
        /// </summary>
        public void Start()
            {
            UdpClient udp = null;

            try
                {
                // When already running, a second call only returns. A stopped instance can be
                // started again and gets a new socket and thread.
                if (_isRunning)
                    return;

                onConsole?.Invoke($"RESTART - Starting UDP client on {_ip}:{_port} | multicast={_multicast} | loopback={_loopback} | broadcast={_broadcast} | reuseAddress={_reuseAddress}");

                // An unparsable IP is only reported; the socket is still bound, so receiving
                // works, but sends to the default endpoint will fail.
                if (_endPoint == null)
                    onException?.Invoke("UdpClient.Start", new ArgumentException($"Invalid remote IP '{_ip}'"));

                udp = new UdpClient(AddressFamily.InterNetwork);

                try
                    {
                    udp.DontFragment = true;
                    }
                catch (Exception ex)
                    {
                    // Some platforms do not support this socket option. Safe to ignore.
                    onConsole?.Invoke("UDP - DontFragment skipped: " + ex.Message);
                    }

                try
                    {
                    udp.MulticastLoopback = _loopback;
                    }
                catch (Exception ex)
                    {
                    onConsole?.Invoke("UDP - MulticastLoopback skipped: " + ex.Message);
                    }

                udp.EnableBroadcast = _broadcast;

                try
                    {
                    // ReuseAddress only has effect when set before the Bind below; a failure is
                    // reported but does not stop Start.
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, _reuseAddress);
                    }
                catch (Exception ex)
                    {
                    onException?.Invoke("UdpClient.Start", ex);
                    }

                // IMPORTANT:
                // Clear ExclusiveAddressUse before Bind, so other stacks/services
                // are allowed to share the client port behaviour as much as
                // Windows permits for this socket configuration.
                try
                    {
                    udp.Client.ExclusiveAddressUse = false;
                    }
                catch
                    {
                    // Not all platforms expose this cleanly.
                    }

                // Binding to IPAddress.Any on _port makes this both the local receive port and the
                // source port of every send made through _udp.
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, _port));

                if (_multicast)
                    {
                    try
                        {
                        if (_endPoint == null)
                            throw new ArgumentException($"Invalid remote IP '{_ip}'");

                        onConsole?.Invoke($"UDP - adding multicast group {_endPoint.Address}");
                        // A failed join is reported, and the client keeps running without the
                        // group membership.
                        udp.JoinMulticastGroup(_endPoint.Address);
                        }
                    catch (Exception ex)
                        {
                        onException?.Invoke("UDP - JoinMulticastGroup", ex);
                        }
                    }

                lock (_udpLock)
                    {
                    _udp = udp;
                    }

                // Set before the thread starts because ReceiveLoop exits at once when _isRunning
                // is false.
                _isRunning = true;

                // The thread gets this UdpClient instance directly, so it keeps using it after
                // Stop clears _udp, and it is ended when that instance is closed.
                _thread = new Thread(() => ReceiveLoop(udp))
                    {
                    IsBackground = true,
                    Name = $"UDP-Client-Receive:{_port}"
                    };
                _thread.Start();
                }
            catch (Exception ex)
                {
                // Undo a partial start: clear the flag, drop _udp only if it was already published
                // as this socket, and close the socket.
                _isRunning = false;

                lock (_udpLock)
                    {
                    if (ReferenceEquals(_udp, udp))
                        _udp = null;
                    }

                try { udp?.Close(); }
                catch { }

                onException?.Invoke("UdpClient.Start", ex);
                }
            }

        /// <summary>
        /// Stops the background receive thread and closes the UDP client. Safe to call multiple times.
        /// </summary>
        public void Stop()
            {
            try
                {
                if (!_isRunning)
                    return;

                onConsole?.Invoke("RESTART - Stopping UDP client");
                // Cleared before Close so the receive loop treats the resulting exception as
                // shutdown and breaks instead of reporting it.
                _isRunning = false;

                UdpClient udp;

                lock (_udpLock)
                    {
                    udp = _udp;
                    _udp = null;
                    }

                try { udp?.Close(); }
                catch { }

                Thread thread = _thread;
                _thread = null;

                try
                    {
                    // The join is skipped when Stop runs on the receive thread itself, such as
                    // from a data callback. It is also capped at 500 ms so Stop cannot hang on a
                    // stuck thread.
                    if (thread != null && !ReferenceEquals(thread, Thread.CurrentThread) && thread.IsAlive)
                        thread.Join(500);
                    }
                catch { }
                }
            catch (Exception ex)
                {
                onException?.Invoke("UdpClient.Stop", ex);
                }
            }

        /// <summary>
        /// Disposes the UDP client and stops the background receive thread.
        /// </summary>
        public void Dispose()
            {
            Stop();
            }

        #endregion

        #region Receive Methods 

        /// <summary>
        /// Background loop that receives UDP datagrams and raises callbacks.
        /// This method blocks while waiting for a datagram.
        /// </summary>
        private void ReceiveLoop(UdpClient udp)
            {
            onConsole?.Invoke("UDP - Receive loop started");

            while (_isRunning)
                {
                byte[] data;
                // A fresh endpoint each pass; Receive overwrites it with the datagram's source
                // address and port.
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);

                try
                    {
                    data = udp.Receive(ref sender);
                    }
                catch (ObjectDisposedException)
                    {
                    // Client disposed while blocked - exit receive loop
                    break;
                    }
                catch (SocketException sockEx)
                    {
                    if (!_isRunning)
                        break;

                    // Ignore harmless connection reset reports
                    if (sockEx.SocketErrorCode == SocketError.ConnectionReset)
                        continue;

                    onException?.Invoke("UDP Receive", sockEx);
                    // The 250 ms pause keeps a repeating socket error from spinning the thread and
                    // flooding onException.
                    Thread.Sleep(250);
                    continue;
                    }
                catch (Exception ex)
                    {
                    if (!_isRunning)
                        break;

                    onException?.Invoke("UDP Receive", ex);
                    Thread.Sleep(250);
                    continue;
                    }

                if (traceRx)
                    onConsole?.Invoke($"UDP - rx {data.Length} bytes from {sender}");

                // Each callback has its own try, so an exception in the byte handler still lets
                // the text handler run for the same datagram.
                try { onDataBytes?.Invoke(sender, data); }
                catch (Exception ex) { onException?.Invoke("Rx Bytes", ex); }

                try { onDataString?.Invoke(sender, textEncoding.GetString(data)); }
                catch (Exception ex) { onException?.Invoke("Rx Text", ex); }
                }

            onConsole?.Invoke("UDP - Receive loop exited");
            }

        #endregion

        #region Transmit Methods 

        // Sync Send
        /// <summary>Send string to default ip and port - defined at Construct.</summary>
        public void Send(string data)
            {
            Send(data, _endPoint);
            }

        /// <summary>Send string to ip and port specified.</summary>
        public void Send(string data, IPEndPoint ep)
            {
            try
                {
                // Null or empty text sends nothing and logs nothing.
                if (string.IsNullOrEmpty(data))
                    return;

                onConsole?.Invoke("UDP - tx:" + data);

                // With UTF-8, "Hi" becomes 2 bytes and "é" also 2 bytes, each string sent as one
                // datagram.
                var bytes = textEncoding.GetBytes(data);
                Send(bytes, ep);
                }
            catch (Exception ex) { onException?.Invoke("UdpClient.Send", ex); }
            }

        /// <summary>Send bytes array to default ip and port - defined at Construct.</summary>
        public void Send(byte[] data)
            {
            Send(data, _endPoint);
            }

        /// <summary>Send bytes array to ip and port specified.</summary>
        public void Send(byte[] data, IPEndPoint ep)
            {
            try
                {
                if (data == null || data.Length == 0)
                    return;

                // A null endpoint, including the default one when the IP did not parse, becomes an
                // exception that the catch below reports.
                if (ep == null)
                    throw new ArgumentNullException(nameof(ep), $"Invalid remote IP '{_ip}'");

                onConsole?.Invoke($"UDP - tx {data.Length} bytes to {ep}");

                UdpClient udp;
                lock (_udpLock)
                    {
                    udp = _udp;
                    }

                // Sending through the bound client keeps _port as the source port, so replies come
                // back to ReceiveLoop.
                if (udp != null)
                    {
                    udp.Send(data, data.Length, ep);
                    return;
                    }

                // When not started, a temporary socket is created and closed for each datagram,
                // and its source port is chosen by the system rather than being _port.
                using (var fallbackSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                    fallbackSocket.EnableBroadcast = _broadcast;
                    fallbackSocket.SendTo(data, ep);
                    }
                }
            catch (Exception ex) { onException?.Invoke("UdpClient.Send", ex); }
            }

        // Async Send 
        /// <summary>Async (fire-and-forget) send a string message to the remote endpoint.</summary>
        public void SendAsync(string data) => _ = SendStringAsync(data, _endPoint);

        /// <summary>Async (fire-and-forget) send to given ep.</summary>
        public void SendAsync(string data, IPEndPoint ep) => _ = SendStringAsync(data, ep);

        /// <summary>
        /// Every exception is caught inside, so the task discarded by the SendAsync overloads does
        /// not fault and nothing is thrown back to the caller.
        /// </summary>
        private async Task SendStringAsync(string data, IPEndPoint ep)
            {
            try
                {
                if (string.IsNullOrEmpty(data))
                    return;

                onConsole?.Invoke("UDP - tx async:" + data);

                var bytes = textEncoding.GetBytes(data);
                // ConfigureAwait(false) lets the continuation run on any thread, since nothing
                // after the send needs the caller's context.
                await SendBytesAsync(bytes, ep).ConfigureAwait(false);
                }
            catch (Exception ex) { onException?.Invoke("UdpClient.SendAsync (string)", ex); }
            }

        // Async Send 
        /// <summary>Async (fire-and-forget) send a byte[] to the remote endpoint.</summary>
        public void SendAsync(byte[] data) => _ = SendBytesAsync(data, _endPoint);

        /// <summary>Async (fire-and-forget) send to given ep</summary>
        public void SendAsync(byte[] data, IPEndPoint ep) => _ = SendBytesAsync(data, ep);

        private async Task SendBytesAsync(byte[] data, IPEndPoint ep)
            {
            try
                {
                if (data == null || data.Length == 0)
                    return;

                if (ep == null)
                    throw new ArgumentNullException(nameof(ep), $"Invalid remote IP '{_ip}'");

                onConsole?.Invoke($"UDP - tx async {data.Length} bytes to {ep}");

                UdpClient udp;
                lock (_udpLock)
                    {
                    udp = _udp;
                    }

                if (udp != null)
                    {
                    await udp.SendAsync(data, data.Length, ep).ConfigureAwait(false);
                    return;
                    }

                // The blocking fallback send runs on the thread pool, so the awaiting caller is
                // not held up by socket creation and SendTo.
                await Task.Run(() =>
                    {
                    using (var fallbackSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                        {
                        fallbackSocket.EnableBroadcast = _broadcast;
                        fallbackSocket.SendTo(data, ep);
                        }
                    }).ConfigureAwait(false);
                }
            catch (Exception ex) { onException?.Invoke("UdpClient.SendAsync (bytes)", ex); }
            }
        #endregion
        }
    }
