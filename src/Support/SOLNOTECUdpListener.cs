/*
 * Receives UDP datagrams on one port and passes each to callbacks on a background thread. Link
 * creates and binds a UdpClient on all local addresses with address reuse and broadcast enabled.
 * Start links on demand and runs ReceiveLoop on that client. Stop clears _running, closes the
 * client so the blocked Receive ends, and waits for the thread. _udp is swapped under locker,
 * while the volatile _running is checked by the loop between datagrams.
 */
using System;
namespace SOLNOTEC.Support {
    public class SOLNOTECUdpListener : IDisposable {
        public Action<string>                            onConsole;
        /// <summary>
        /// Gets the datagram decoded as UTF-8 after onDataBytes has run.
        /// </summary>
        public Action<System.Net.IPEndPoint,string>      onDataString;
        /// <summary>
        /// Raised first for each datagram, with the raw received array and the sender.
        /// </summary>
        public Action<System.Net.IPEndPoint,byte[]>      onDataBytes;
        public Action<string,Exception>                  onException;

        readonly object locker = new object();
        int                                   _port;
        System.Net.Sockets.UdpClient          _udp;
        /// <summary>
        /// No byte-order mark is emitted, and invalid byte sequences are replaced instead of
        /// throwing, so decoding cannot fail on bad input.
        /// </summary>
        System.Text.UTF8Encoding              udpMessageEncoding = new System.Text.UTF8Encoding(
            encoderShouldEmitUTF8Identifier:false, throwOnInvalidBytes:false
        );
        volatile bool                         _running;
        System.Threading.Thread               _receiveThread;
        /// <summary>
        /// When true, each datagram's size and sender are logged before the callbacks run.
        /// </summary>
        bool                                  _traceRx = true;

        /// <summary>
        /// The constructor only stores the port; nothing is bound until Link or Start.
        /// </summary>
        public SOLNOTECUdpListener(int port = 30007) {
            _port = port;
        }

        public bool IsRunning { get { return _running; } }
        public bool    traceRx    { get { return _traceRx; } set { _traceRx = value; } }

        public void Dispose() {
            onConsole?.Invoke("SOLNOTECUdpListener.Dispose()");
            Stop();
        }

        public bool Link() {
            System.Net.Sockets.UdpClient _makeUdpClient = null;
            try {
                onConsole?.Invoke($"SOLNOTECUdpClient({_port}).Link(listening)");
                // Closes any existing client first so the port is rebound. If a loop is reading
                // that client, its Receive fails, and once the client is disposed the loop clears
                // _running and exits.
                DisposeUdpClient();
                _makeUdpClient = new System.Net.Sockets.UdpClient();
                // Socket options are set before Bind because they must take effect at bind time.
                _makeUdpClient.Client.SetSocketOption(
                    System.Net.Sockets.SocketOptionLevel.Socket,
                    System.Net.Sockets.SocketOptionName.ExclusiveAddressUse, false
                );
                _makeUdpClient.Client.SetSocketOption(
                    System.Net.Sockets.SocketOptionLevel.Socket,
                    System.Net.Sockets.SocketOptionName.ReuseAddress, true
                );
                _makeUdpClient.Client.SetSocketOption(
                    System.Net.Sockets.SocketOptionLevel.Socket,
                    System.Net.Sockets.SocketOptionName.Broadcast, true
                );
                _makeUdpClient.Client.Bind(
                    new System.Net.IPEndPoint(
                        System.Net.IPAddress.Any,
                        _port
                    )
                );
                // _udp is published only after Bind succeeds, so it never holds a half-configured
                // client.
                lock (locker){
                    _udp = _makeUdpClient;
                }
                return true;
            } catch (Exception ex) {
                // On failure the new client is closed, and _udp stays null because it was cleared
                // above.
                try { _makeUdpClient?.Close(); } catch {}
                onException?.Invoke("SOLNOTECUdpClient.Link()",ex);
            }
            return false;
        }

        public void Start() {
            try {
                onConsole?.Invoke($"SOLNOTECUdpClient({_port}).Start()");

                // A second Start while running is ignored.
                if (_running) return;
                System.Net.Sockets.UdpClient _linkedUdpClient;
                lock(locker) {
                    _linkedUdpClient = _udp;
                }
                if(_linkedUdpClient == null) {
                    if (!Link()) return;
                    lock(locker) {
                        _linkedUdpClient = _udp;
                    }
                }

                _running        = true;
                // The thread gets the client captured here rather than reading _udp, so it keeps
                // using the same instance after _udp is cleared.
                _receiveThread  = new System.Threading.Thread(() => ReceiveLoop(_linkedUdpClient)) {
                    IsBackground = true,
                    Name         = $"SOLNOTECUdpClient({_port}).ReceiveLoop"
                };

                _receiveThread.Start();
            } catch (Exception ex) {
                _running = false;
                onException?.Invoke($"SOLNOTECUdpClient.Start()",ex);
            }
        }

        public void Stop() {
            try {
                // _running is cleared before the client is closed, so the loop's catch treats the
                // failure as shutdown and exits without reporting it.
                _running = false;
                DisposeUdpClient();
                System.Threading.Thread _toStop = _receiveThread;
                _receiveThread = null;
                // The join is skipped when Stop runs on the receive thread itself, for example
                // from a callback. Otherwise it waits at most 1.5 s.
                if (_toStop != null && _toStop != System.Threading.Thread.CurrentThread && _toStop.IsAlive) {
                    if (!_toStop.Join(1500)) {
                        onConsole?.Invoke("SOLNOTECUdpClient.Stop(): timed out waiting for receive thread.");
                    }
                }
            } catch (Exception ex) {
                onException?.Invoke("SOLNOTECUdpClient.Stop():",ex);
            }
        }
        void DisposeUdpClient() {
            System.Net.Sockets.UdpClient _toClose;
            lock(locker) {
                _toClose = _udp;
                _udp = null;
            }
            try { _toClose?.Close(); } catch {}
        }

        void ReceiveLoop(System.Net.Sockets.UdpClient client) {
            onConsole?.Invoke("SOLNOTECUdpClient.ReceiveLoop() Entered");
            while (_running) {
                byte[] buf;
                // A fresh endpoint is made for each datagram, and Receive fills it in with the
                // sender's address.
                System.Net.IPEndPoint remoteSender = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                try {
                    buf = client.Receive(ref remoteSender);
                } catch (ObjectDisposedException) {
                    _running = false;
                    break;
                } catch (System.Net.Sockets.SocketException se) {
                    if (!_running) break;
                    // ConnectionReset is skipped with no report or pause. Other socket errors are
                    // reported, and the 250 ms sleep keeps a repeating error from spinning the
                    // loop.
                    if (se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset) continue;
                    onException?.Invoke("SOLNOTECUdpClient.ReceiveLoop()",se);
                    System.Threading.Thread.Sleep(250);
                    continue;
                } catch (Exception ex) {
                    if (!_running) break;
                    onException?.Invoke("SOLNOTECUdpClient.ReceiveLoop()",ex);
                    System.Threading.Thread.Sleep(250);
                    continue;
                }

                try {
                    if(_traceRx) {
                        onConsole?.Invoke($"SOLNOTECUdpClient({_port}):Data {buf.Length} Bytes from {remoteSender}");
                    }
                    onDataBytes?.Invoke(remoteSender, buf);
                    if(onDataString != null) {
                        onDataString(remoteSender, udpMessageEncoding.GetString(buf));
                    }
                } catch (Exception ex) {
                    onException?.Invoke("SOLNOTECUdpClient.ReceiveLoop()",ex);
                }
            }
            onConsole?.Invoke("SOLNOTECUdpClient.ReceiveLoop() Exited");
        }
    }
}
