/*
 * Keeps one TCP client connection on a dedicated background thread and reports traffic and link
 * changes through callbacks. Link tears down any previous link, bumps linkGeneration and starts
 * _link, which loops connect, receive and optional reconnect; each step checks its generation
 * number so a thread left from an earlier link stops touching Client and Stream. linkLock guards
 * Client and Stream, writeLock only serialises writes, the stop event interrupts connect and
 * reconnect waits, and settled tells a waiting Link that the first attempt finished. Receive and
 * link-state callbacks run on the link thread.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTcp : IDisposable
    {
        #region Callbacks

        public Action<string>           onConsole;          
        public Action<string, Exception> onException;       
        public Action<Exception>        onInvalidAddress;   
        public Action<byte[]>           onRx;               
        public Action<string>           onRxTrim;           
        public Action                   onConnected;        
        public Action                   onDisconnected;     
        public Action                   onReconnecting;     
        public Action                   onReconnected;      
        public Action                   onHeartbeat;        
                                                            
        #endregion // Callbacks

        #region State

        string Ip; 
        int Port;  

        TcpClient Client;               
        NetworkStream Stream;           

        Thread linkThread;              
        /// <summary>
        /// Cleared by _disconnect and by the ending current link thread; read without a lock by Tx
        /// and _linkHosted.
        /// </summary>
        volatile bool linked;           
        /// <summary>
        /// Incremented by every Link and _disconnect; a link thread owns the link only while its
        /// captured value matches.
        /// </summary>
        int linkGeneration;                       
        /// <summary>
        /// Set once by Dispose; Link and UnLink refuse to run after it.
        /// </summary>
        volatile bool detached;         

        readonly object linkLock = new object();      
        readonly object writeLock = new object();     
        readonly ManualResetEvent stop = new ManualResetEvent(false);   
        readonly ManualResetEvent settled = new ManualResetEvent(false); 

        /// <summary>
        /// Values below are seconds; keep-alive values and writeTimeout are converted to
        /// milliseconds where applied, and heartbeatInterval 0 turns the heartbeat off.
        /// </summary>
        int keepalive               = 10;   
        int keepaliveInterval       = 10;   
        int connectTimeout_         = 10;   
        int reconnectDelay_         = 5;    
        int writeTimeout_           = 10;   
        int heartbeatInterval_      = 0;    
        int heartbeatTimeout_       = 15;   
        bool rxTrace                = true; 
        /// <summary>
        /// When false, _link ends the thread after the first connection drops or the first connect
        /// fails.
        /// </summary>
        bool autoReconnect_         = false;

        #endregion // State

        #region Properties

        public int keepAliveStart { get => keepalive; set => keepalive = value; }
        public int keepAliveRepeat { get => keepaliveInterval; set => keepaliveInterval = value; }
        public int connectTimeout { get => connectTimeout_; set => connectTimeout_ = value; }
        public int reconnectDelay { get => reconnectDelay_; set => reconnectDelay_ = value; }
        public int writeTimeout { get => writeTimeout_; set => writeTimeout_ = value; }
        public int heartbeatInterval { get => heartbeatInterval_; set => heartbeatInterval_ = value; }
        public int heartbeatTimeout { get => heartbeatTimeout_; set => heartbeatTimeout_ = value; }
        public bool traceRx { get => rxTrace; set => rxTrace = value; }
        public bool autoReconnect { get => autoReconnect_; set => autoReconnect_ = value; }

        public bool isLinked => linked;                  
        /// <summary>
        /// Client.Connected reflects the socket state after its last I/O, so a silently dropped
        /// link can still read as connected until a read or write fails.
        /// </summary>
        public bool isConnected
        {
            get
            {
                lock (linkLock)
                {
                    try { return Client != null && Stream != null && Client.Connected; }
                    catch { return false; }
                }
            }
        }

        #endregion // Properties

        #region Fire Engine: Connect

        /// <summary>
        /// Returns false at once when waitForFirstAttempt is false, which does not mean failure.
        /// Otherwise it blocks until the first attempt settles or connectTimeout plus 2 seconds
        /// pass (12 s with the defaults) and returns whether a connection is up at that moment;
        /// with autoReconnect the thread keeps trying either way.
        /// </summary>
        public bool Link(string ipAddress, int ipPort, bool waitForFirstAttempt = true)
        {
            onConsole?.Invoke($"[SOLNOTECTcp.Link] Linking to {ipAddress}:{ipPort}");

            if (detached)
            {
                onException?.Invoke("[SOLNOTECTcp.Link]", new ObjectDisposedException("SOLNOTECTcp"));

                return false;
            }

            _disconnect(); // New link supersedes any existing one

            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                onInvalidAddress?.Invoke(new ArgumentException("[SOLNOTECTcp.Link] ipAddress is required"));

                return false;
            }

            Ip = ipAddress.Trim();
            Port = ipPort;

            // _disconnect has just set stop, so both events are reset before the new thread can
            // wait on them.
            stop.Reset();
            settled.Reset();

            linked = true;


            // The new generation is captured for the thread; the increment in _disconnect already
            // invalidated the old one.
            int instance = Interlocked.Increment(ref linkGeneration);

            linkThread = new Thread(() => _link(instance))
            {
                IsBackground = true, 
                Name = $"SOLNOTECTcp.{Ip}:{Port}",
            };

            linkThread.Start();
           
            if (!waitForFirstAttempt)
                return false;

            settled.WaitOne(TimeSpan.FromSeconds(connectTimeout + 2));

            return isConnected;
        }

        /// <summary>
        /// Both tests are needed: linked turns false on UnLink, and the generation test catches a
        /// newer Link that set linked true again.
        /// </summary>
        bool _linkHosted(int instance) => linked && instance == Volatile.Read(ref linkGeneration);

        /// <summary>
        /// settled is set after the first attempt only, so Link stops waiting once, connected or
        /// not. After a connection the receive loop blocks until the link drops, then the
        /// connection is closed and onDisconnected fires; without autoReconnect the thread ends
        /// there, otherwise it waits reconnectDelay seconds on stop and tries again. onReconnected
        /// fires only when a connect succeeds after an earlier success.
        /// </summary>
        void _link(int instance)
        {                                                 
            bool firstAttempt = true;
            bool wasConnected = false;
            int reconnectCount = 0;

            try
            {
                while (_linkHosted(instance))
                {            
                    bool connected = _connect(firstAttempt, instance);
                    
                    if (firstAttempt)
                    {
                        firstAttempt = false;

                        if (_linkHosted(instance))
                            settled.Set();    
                    }

                    if (connected)
                    {
                        reconnectCount = 0;  
                                             
                        if (wasConnected)     
                            onReconnected?.Invoke();

                        
                        wasConnected = true;

                        _receiveLoop(instance);

                        _close(instance);

                        if (!_linkHosted(instance))
                            break;

                        onConsole?.Invoke($"[SOLNOTECTcp._link] Connection lost {Ip}:{Port}");

                        onDisconnected?.Invoke();
                    }
                    else
                    if (!autoReconnect && _linkHosted(instance))
                        onDisconnected?.Invoke();  // Failed-first-connect signal for the non-resilient mode

                    if (!autoReconnect || !_linkHosted(instance))
                        break;

                    onConsole?.Invoke($"[SOLNOTECTcp._link] Reconnecting {Ip}:{Port} in {reconnectDelay}s (attempt {++reconnectCount})");

                    onReconnecting?.Invoke();                   
                                       
                    if (stop.WaitOne(TimeSpan.FromSeconds(reconnectDelay)))
                        break;   // Interrupted (UnLink/Dispose) — stops reconnecting
                }
            }
            catch (ThreadAbortException)
            {
                // Ignore
            }
            catch (Exception e)
            {
                onException?.Invoke("[SOLNOTECTcp._link]", e);
            }
            finally
            {
                // Only the thread still holding the current generation resets shared state, so a
                // superseded thread never clears linked or closes a newer link's socket; setting
                // settled releases a Link still waiting if the thread ended early.
                if (instance == Volatile.Read(ref linkGeneration))
                {
                    linked = false;                       
                    _close(instance);
                    settled.Set();           
                }

                onConsole?.Invoke($"[SOLNOTECTcp._link] Connection thread ended {Ip}:{Port}");
            }
        }

        /// <summary>
        /// notify is true only on the first attempt, so onInvalidAddress fires at most once per
        /// Link for an unknown host. Returns true only after Client and Stream are published.
        /// </summary>
        bool _connect(bool notify, int instance)
        {
            onConsole?.Invoke($"[SOLNOTECTcp._connect] Connecting {Ip}:{Port}");

            _close(instance);                              
            
            TcpClient client = null;  

            try
            {
                client = new TcpClient();
                IAsyncResult attempt = client.BeginConnect(Ip, Port, null, null);  // Bounded connect: EndConnect alone, with no timeout, can block for ~21s on failure
                // WaitAny returns 0 when the connect completes, 1 when stop is set by _disconnect,
                // and WaitHandle.WaitTimeout after connectTimeout seconds.
                int which = WaitHandle.WaitAny(new[] { attempt.AsyncWaitHandle, stop }, TimeSpan.FromSeconds(connectTimeout));

                if (which != 0) 
                {
                    onConsole?.Invoke(which == 1 ? "[SOLNOTECTcp._connect] Connect interrupted" : "[SOLNOTECTcp._connect] Connect timed out");

                    try { client.Close(); } catch { }

                    return false;
                }

                client.EndConnect(attempt);                    
                client.NoDelay = true;
                _client_enableKeepAlive(client);                                               
                
                var stream = client.GetStream();

                // Reads never time out; the receive loop polls with a one-second limit instead.
                stream.ReadTimeout = Timeout.Infinite;   
                stream.WriteTimeout = writeTimeout * 1000;

                lock (linkLock)
                {
                    // The link may have been superseded while connecting; publishing this client
                    // then would overwrite a newer link's socket.
                    if (!_linkHosted(instance))
                    {
                        try { client.Close(); } catch { }

                        return false;
                    }

                    Client = client;
                    Stream = stream;
                }

                onConsole?.Invoke($"[SOLNOTECTcp._connect] Connected {Ip}:{Port}");

                onConnected?.Invoke();
                
                return true;
            }
            catch (SocketException e)
            {
                try { client?.Close(); } catch { } 

                onConsole?.Invoke($"[SOLNOTECTcp._connect] Connect failed {Ip}:{Port} ({e.SocketErrorCode})");

                if (notify && e.SocketErrorCode == SocketError.HostNotFound)
                    onInvalidAddress?.Invoke(e);
                   
                return false;
            }
            catch (ObjectDisposedException)
            {
                try { client?.Close(); } catch { }

                return false; // Instance was torn down while connecting
            }
            catch (Exception e)
            {
                try { client?.Close(); } catch { }
                
                onException?.Invoke("[SOLNOTECTcp._connect]", e);
                
                return false;
            }
        }

        #endregion // Fire Engine: Connect

        #region Fire Engine: Dispose & Disconnect

        /// <summary>
        /// detached is set first so later Link and UnLink calls refuse. The two events are closed
        /// only once the link thread is known to be gone; if it did not exit within 3 seconds, or
        /// Dispose runs on the link thread itself, they stay open because that thread may still
        /// wait on or set them.
        /// </summary>
        public void Dispose()
        {
            if (detached) return;   

            detached = true;                                  

            onConsole?.Invoke($"[SOLNOTECTcp.Dispose] Disposing");

            if (!_disconnect())
                return;

            try
            {
                stop.Close();              
            }
            catch { }

            try
            {
                settled.Close();           
            }
            catch { }

            
        }

        public void UnLink()
        {
            if (detached)
                return;

            onConsole?.Invoke($"[SOLNOTECTcp.UnLink] Unlinking from {Ip}:{Port}");

            _disconnect();
        }

        /// <summary>
        /// Invalidates the link in order: clearing linked and bumping the generation make
        /// _linkHosted false, setting stop wakes a connect or reconnect wait, and closing the
        /// socket makes a blocking Poll or Read fail. It then joins the thread for up to 3 seconds
        /// and returns true only when no thread is left running.
        /// </summary>
        bool _disconnect()
        {
            linked = false;

            Interlocked.Increment(ref linkGeneration);    

            stop.Set();                          

            _close();                            

            Thread t = linkThread;

            linkThread = null;

            if (t == null)
                return true;  

            if (t == Thread.CurrentThread)
                return false;    // Running on the link thread — _link's hosted-check stops it

            try
            {
                if (t.Join(TimeSpan.FromSeconds(3)))
                    return true;

                onConsole?.Invoke($"[SOLNOTECTcp._disconnect] Link thread did not exit");
            }
            catch (Exception e)
            {
                onException?.Invoke("[SOLNOTECTcp._disconnect]", e);
            }

            return false;
        }

        /// <summary>
        /// Unconditional close, used by _disconnect after the generation has already moved on.
        /// </summary>
        void _close()
        {                                                  
            lock (linkLock)
            {
                try { Stream?.Close(); } catch { }      

                try { Client?.Close(); } catch { }

                Stream = null;
                Client = null; 
            }
        }

        /// <summary>
        /// Closes only while instance is the current generation, so a stale thread cannot close a
        /// newer connection.
        /// </summary>
        void _close(int instance)
        {
            lock (linkLock)
            {
                if (instance != Volatile.Read(ref linkGeneration))
                    return;

                try { Stream?.Close(); } catch { }
                 
                try { Client?.Close(); } catch { }

                Stream = null;
                Client = null;
            }
        }

        /// <summary>
        /// Closes only if the current Stream is the one a failed write used, so a failure on an old
        /// connection leaves a newer one open.
        /// </summary>
        void _close(NetworkStream stream)
        {
            lock (linkLock)
            {
                if (stream == null || !ReferenceEquals(Stream, stream))              
                    return;

                try { Stream?.Close(); } catch { }
                try { Client?.Close(); } catch { }

                Stream = null;
                Client = null;
            }
        }

        #endregion // Fire Engine: Dispose & Disconnect

        #region OPTION: Enable/Disable KeepAlive

        /// <summary>
        /// Both act only on the connection open now; each new connection has keep-alive switched on
        /// again by _connect.
        /// </summary>
        public void disableKeepAlive()
        {
            lock (linkLock)
                _client_useKeepAlive(Client, 0);
        }

        public void enableKeepAlive()
        {
            lock (linkLock)
                _client_useKeepAlive(Client, 1);
        }

        void _client_enableKeepAlive(TcpClient client)
        {
            try
            {
                if (client?.Client == null) return;

                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

                _client_useKeepAlive(client, 1);
            }
            catch (Exception e)
            {
                onConsole?.Invoke($"[SOLNOTECTcp._client_enableKeepAlive] failed: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the 12-byte value of three unsigned 32-bit fields that KeepAliveValues takes:
        /// on/off, idle time and probe interval in milliseconds; the defaults give 1, 10000 and
        /// 10000. Where the platform rejects the call, the failure is only logged.
        /// </summary>
        void _client_useKeepAlive(TcpClient client, int mode)
        {
            try
            {
                if (client?.Client == null) return;

                onConsole?.Invoke($"[SOLNOTECTcp._client_useKeepAlive] mode={mode} idle={keepAliveStart}s interval={keepAliveRepeat}s");

                int size = Marshal.SizeOf(typeof(uint));

                byte[] optionValues = new byte[size * 3];

                Buffer.BlockCopy(BitConverter.GetBytes((uint)mode), 0, optionValues, 0, size);                   
                Buffer.BlockCopy(BitConverter.GetBytes((uint)(keepAliveStart * 1000)), 0, optionValues, size, size);      
                Buffer.BlockCopy(BitConverter.GetBytes((uint)(keepAliveRepeat * 1000)), 0, optionValues, size * 2, size);    

                client.Client.IOControl(IOControlCode.KeepAliveValues, optionValues, null);

            }
            catch (Exception e)
            {
                onConsole?.Invoke($"[SOLNOTECTcp._client_useKeepAlive] failed (non-Windows?): " + e.Message);
            }
        }

        #endregion // OPTION: Enable/Disable KeepAlive

        /// <summary>
        /// Re-reads Client and Stream under linkLock each pass, so a closed or replaced connection
        /// ends the loop. Each pass polls for up to a second; on silence it drives the heartbeat,
        /// on data it reads up to 8192 bytes for onRx and onRxTrim. Every exit returns to _link,
        /// which closes the connection.
        /// </summary>
        void _receiveLoop(int instance)
        {   
            onConsole?.Invoke($"[SOLNOTECTcp._receiveLoop] Receive loop started");
            
            byte[] buffer = new byte[8192]; 
            int read;

            bool idle = false;
            // The char buffer fits the worst case for 8192 bytes, and one Decoder lives for the
            // whole loop so a multi-byte UTF-8 character split across two reads is decoded once
            // complete.
            char[] decode = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            DateTime last = DateTime.UtcNow;

            Decoder trim = Encoding.UTF8.GetDecoder();

            while (_linkHosted(instance))
            {
                NetworkStream stream;
                Socket socket;
                
                lock (linkLock)                  
                {
                    if (instance != Volatile.Read(ref linkGeneration)) break;

                    socket = Client?.Client;
                    stream = Stream;
                }
                
                if (socket == null || stream == null)
                    return;
                
                try
                {
                    if (!socket.Poll(1000000, SelectMode.SelectRead))   // 1s timeout; re-check between waits so a dropped/replaced stream is noticed
                    {
                        // With heartbeatInterval 20 and heartbeatTimeout 15, onHeartbeat fires
                        // once after 20 idle seconds, and if no byte has arrived by 35 seconds the
                        // loop breaks as a lost link; any received byte resets idle and the clock.
                        if (heartbeatInterval > 0 && onHeartbeat != null)
                        {                                                              
                            double idleFor = (DateTime.UtcNow - last).TotalSeconds;     // Idle = the loop produced no bytes

                            if (!idle && idleFor >= heartbeatInterval)
                            {
                                idle = true;

                                onConsole?.Invoke($"[SOLNOTECTcp._receive] Heartbeat, {idleFor:F1}s idle");

                                try
                                {
                                    onHeartbeat();
                                }
                                catch (Exception e) { onException?.Invoke("[SOLNOTECTcp._receive] Heartbeat exception", e); }
                            }
                            else if (idle && idleFor >= heartbeatInterval + heartbeatTimeout)
                            {
                                onConsole?.Invoke($"[SOLNOTECTcp._receive] Heartbeat unanswered ({heartbeatTimeout}s), marking link lost");
                                
                                break;            // No traffic despite the heartbeat — treat the link as lost
                            }
                        }

                        continue;
                    }

                    read = stream.Read(buffer, 0, buffer.Length);    
                }
                catch (ObjectDisposedException)
                {
                    break; // Stream closed by UnLink — not an error
                }
                catch (System.IO.IOException e)
                { 
                    onConsole?.Invoke($"[SOLNOTECTcp._receive] Internal link lost: " + e.Message); 
                    break; 
                }
                catch (SocketException e) 
                {
                    onConsole?.Invoke($"[SOLNOTECTcp._receive] Link lost: {e.SocketErrorCode}"); 
                    break; 
                }

                // Poll also reports readable when the peer has closed, which shows up here as a
                // zero-byte read.
                if (read == 0) { 
                    onConsole?.Invoke($"[SOLNOTECTcp._receive] Remote closed the connection"); 
                    break; 
                }
                
                last = DateTime.UtcNow;
                idle = false;

                if (traceRx)
                    onConsole?.Invoke($"[SOLNOTECTcp._receive] Rx {read} bytes: {BitConverter.ToString(buffer, 0, read).Replace('-',' ')}");

                try
                {
                    // onRx gets its own copy because buffer is reused by the next read.
                    var data = new byte[read]; 
                    Buffer.BlockCopy(buffer, 0, data, 0, read);

                    onRx?.Invoke(data);

                    int chars = trim.GetChars(buffer, 0, read, decode, 0);
                    
                    if (chars > 0)
                        onRxTrim?.Invoke(new string(decode, 0, chars).Trim());
                }   
                catch (Exception e) { onException?.Invoke("[SOLNOTECTcp._receive] Rx exception", e); }
            }
        }
        
        /// <summary>
        /// The default terminator is a single carriage return; the joined text goes out as UTF-8
        /// through TxSend.
        /// </summary>
        public void TxAppend(string data, string append = "\r")
        {
            onConsole?.Invoke($"[SOLNOTECTcp.TxAppend] Send " + data);
            
            Tx(data + append);
        }

        #region Tx Overloads

        /// <summary>
        /// These overloads discard TxSend's result.
        /// </summary>
        public void Tx(string data) { TxSend(data); }
        
        public void Tx(byte[] data) { TxSend(data); }
        
        public bool TxSend(string data)
        {
            onConsole?.Invoke($"[SOLNOTECTcp.TxString] Send \'" + data + "\' (string)");

            return TxSend(Encoding.UTF8.GetBytes(data ?? string.Empty));  // ASCII codepage would garble non-ASCII
        }

        /// <summary>
        /// Takes the stream under linkLock but writes outside it, so a write blocking for up to
        /// writeTimeout seconds does not hold up _close or the receive loop. Returns false when not
        /// linked or without a stream, and true for null or empty data on a live link without
        /// writing. A write failure closes that connection only if still current; the receive loop
        /// then finds no stream and _link reconnects when enabled.
        /// </summary>
        public bool TxSend(byte[] data)
        {
            onConsole?.Invoke($"[SOLNOTECTcp.TxArray] Send '{data?.Length ?? 0}' bytes");

            NetworkStream stream;

            lock (linkLock)                    // Snapshot the stream for this write
                stream = Stream;

            if (!linked || stream == null)  
            {
                onConsole?.Invoke($"[SOLNOTECTcp.TxArray] Not connected, dropping frame: " + BitConverter.ToString(data ?? new byte[0]).Replace('-', ' '));
                return false;
            }

            if (data == null || data.Length == 0)
                return true;

            try
            { 
                lock (writeLock)  // TcpClient is full-duplex; only back-to-back writes must not interleave
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                }

                return true;
            }
            catch (System.IO.IOException e) 
            { 
                onConsole?.Invoke($"[SOLNOTECTcp.TxArray] Link lost mid-write: " + e.Message + " — closing"); 
                _close(stream);
                return false; 
            }
            catch (SocketException e) { 
                onConsole?.Invoke($"[SOLNOTECTcp.TxArray] Link lost mid-write: " + e.Message + " — closing"); 
                _close(stream); 
                return false; 
            }
            catch (ObjectDisposedException e) { 
                onConsole?.Invoke($"[SOLNOTECTcp.TxArray] Link lost mid-write: " + e.Message + " — closing"); 
                _close(stream); 
                return false; 
            }
            catch (Exception e)
            {
                onException?.Invoke("[SOLNOTECTcp.TxArray]", e);
                
                return false;
            }
        }
        #endregion // Tx Overloads
    }
}
