using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// pragmas are used to ignore certain warnings
#pragma warning disable CS0618	//suppress crestron SimplSharpPro warnings

/*=============================================================================
  Module    : SOLNOTECBroadcastListener.cs
  Purpose   : Background UDP broadcast receiver. IP are dynamic: sender and
              source endpoint are exposed for logging, not for hard-coding.
              Callbacks decide local action after a packet arrives.
-------------------------------------------------------------------------------
  Binds the wildcard address with address reuse so it receives datagrams
  addressed to this device's limited OR directed subnet broadcast, on any
  local interface. The port must match the sender's.
  Runs a worker thread, not queued work.
=============================================================================*/
namespace SOLNOTEC.Support
{
    /// <summary>
    /// UDP broadcast listener for a fixed destination port.
    /// </summary>
    public class SOLNOTECBroadcastListener : IDisposable
    {
        /// <summary>
        /// Debug hook for high-level events and received messages.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Debug hook for unexpected faults in sockets, threading and message handling.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Callback for a decoded datagram (callback flow control/programming).
        /// </summary>
        public Action<string> onMessageReceived;

        /// <summary>
        /// Callback that includes the sender endpoint with the decoded payload.
        /// </summary>
        public Action<IPEndPoint, string> onMessageReceivedFrom;

        /// <summary>
        /// Configured UDP destination port.
        /// </summary>
        private int mPort;

        /// <summary>
        /// Receive socket bound to the configured port.
        /// </summary>
        private UdpClient mClient;

        /// <summary>
        /// Worker thread that services "mClient" while listening.
        /// </summary>
        private Thread mListenThread;

        /// <summary>
        /// Flag for maintaining the listening while loop.
        /// </summary>
        private volatile bool mListening;

        /// <summary>
        /// Lock object for thread-safe access to mClient and related state.
        /// </summary>
        private readonly object mListenerLock = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="port">
        /// UDP port to bind - the broadcast sender must target the same port.
        /// </param>
        public SOLNOTECBroadcastListener(int port)
        {
            mPort = port;
        }

        /// <summary>
        /// True when our background listen thread is active or starting.
        /// </summary>
        public bool IsRunning
        {
            get { return mListening; }
        }

        /// <summary>
        /// Dispose of the listener. Idempotent. Can be issued from SIMPL.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("Disposing listener");
            Stop();
        }

        /// <summary>
        /// Starts our UDP listener.
        /// </summary>
        /// <remarks>
        /// Binds the port on all local interfaces with address reuse, then
        /// spawns a background thread to receive.
        /// </remarks>
        public void Start()
        {
            UdpClient client = null;
            // Check for and try to run the method.
            try
            {
                // A second Start while running is a no-op.
                if (mListening)
                {
                    return;
                }
                onConsole?.Invoke(string.Format("Start listening on port {0}", mPort));
                client = new UdpClient(AddressFamily.InterNetwork);
                // Reuse options have to be set before Bind, which is why the client is created
                // without a port. They let other sockets share the same port.
                client.ExclusiveAddressUse = false;
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // The wildcard address receives both limited and directed subnet broadcasts on
                // every local interface.
                client.Client.Bind(new IPEndPoint(IPAddress.Any, mPort));
                // Serialize with reads of mClient; thread captures the socket
                // created for this listen session.
                lock (mListenerLock)
                {
                    mClient = client;
                }
                // Set before the thread starts so the worker's first loop check already sees true.
                mListening = true;
                // The worker gets the local socket rather than reading mClient, so a later Stop or
                // Start that swaps mClient cannot change the socket it receives on.
                mListenThread = new Thread(() => { listenData(client); }) { IsBackground = true, Name = string.Format("SOLNOTEC-Broadcast-{0}", mPort) };
                mListenThread.Start();
            }
            // Otherwise exception reporting.
            catch (Exception ex)
            {
                mListening = false;
                lock (mListenerLock)
                {
                    // Clears mClient only if it still holds this attempt's socket, leaving any
                    // other session's socket alone.
                    if (ReferenceEquals(mClient, client))
                    {
                        mClient = null;
                    }
                }
                try { client?.Close(); } catch { }
                onException?.Invoke("Start failed", ex);
            }
        }

        /// <summary>
        /// Stops our UDP listener.
        /// </summary>
        /// <remarks>
        /// Closes the socket so a blocking Receive wakes, then joins the worker
        /// briefly. The loop exits as soon as Receive returns or throws after
        /// Close.
        /// </remarks>
        public void Stop()
        {
            // Check for and try to run the method.
            try
            {
                // Already stopped: returning here lets Dispose and Stop be repeated.
                if (!mListening && mClient == null)
                {
                    return;
                }
                onConsole?.Invoke("Stop listening");
                // Cleared before Close, so the worker that Close wakes sees that listening is over
                // and exits quietly instead of reporting an error.
                mListening = false;
                // Close to unblock the worker; observe state under lock, stop
                // outside it so the worker can lock briefly while Receive
                // throws after Close.
                UdpClient client;
                lock (mListenerLock)
                {
                    client = mClient;
                    mClient = null;
                }
                try
                {
                    client?.Close();
                }
                catch { }
                var thread = mListenThread;
                mListenThread = null;
                // Wait briefly for the worker to exit.
                if (thread != null && !ReferenceEquals(thread, Thread.CurrentThread) && thread.IsAlive && !thread.Join(1500))
                {
                    onConsole?.Invoke("Listen thread did not exit within timeout");
                }
            }
            // Otherwise exception reporting.
            catch (Exception ex)
            {
                onException?.Invoke("Stop listening", ex);
            }
        }

        /// <summary>
        /// Background receive loop; exits when the socket closes or listening stops.
        /// </summary>
        /// <remarks>
        /// Loop body: Receive(ref endpoint) → decode ASCII → callbacks → loop.
        /// Receive blocks until a datagram arrives or the socket is disposed.
        /// </remarks>
        /// <param name="udp">
        /// Socket owned by the worker for this listen session.
        /// </param>
        private void listenData(UdpClient udp)
        {
            onConsole?.Invoke(string.Format("Listen thread started on port {0}", mPort));
            try
            {
                while (mListening)
                {
                    // A fresh endpoint for each receive; Receive overwrites it with the sender's
                    // address.
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] bytes;
                    try
                    {
                        // Blocking receive: waits until a datagram arrives or udp.Close().
                        bytes = udp.Receive(ref remote);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Stop() closed the socket.
                        break;
                    }
                    catch (SocketException ex)
                    {
                        // Closing the socket during Stop can surface as a SocketException. With
                        // listening cleared it is treated as shutdown.
                        if (!mListening)
                        {
                            break;
                        }
                        // Windows-style ICMP noise; ignore and keep listening.
                        if (ex.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            continue;
                        }
                        onException?.Invoke("Receive failed", ex);
                        // Pause so that a persistent socket error does not spin the loop and flood
                        // onException.
                        Thread.Sleep(250);
                        continue;
                    }
                    // Decode and dispatch (exceptions here must not kill recv loop):
                    try
                    {
                        // ASCII decoding turns every byte above 0x7F into '?'.
                        var message = Encoding.ASCII.GetString(bytes);
                        onConsole?.Invoke(string.Format("Received UDP from {1}: '{0}'", message, remote));
                        onMessageReceived?.Invoke(message);
                        onMessageReceivedFrom?.Invoke(remote, message);
                    }
                    catch (Exception ex)
                    {
                        onException?.Invoke("Message handling failed", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised after Stop are an expected part of shutdown and are not
                // reported.
                if (mListening)
                {
                    onException?.Invoke("Listen loop failed", ex);
                }
            }
            finally
            {
                onConsole?.Invoke(string.Format("Listen thread exited on port {0}", mPort));
            }
        }
    }
}
