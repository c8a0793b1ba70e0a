using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

// pragmas are used to ignore certain warnings
#pragma warning disable CS0618	//suppress crestron SimplSharpPro warnings

/*=============================================================================
  Module    : SOLNOTECBroadcast.cs
  Purpose   : Sends UDP datagrams to a broadcast address (limited or
              directed broadcast). Dynamic IP friendly: treats destination and
              source as opaque; callers decide what to say and who receives it.
-------------------------------------------------------------------------------
  Send(message) uses the limited broadcast 255.255.255.255, which stays on the
  local subnet. Pass a directed subnet broadcast (for example x.y.z.255 for a
  /24) to Send(message, broadcastAddress) to choose the destination. Pair the
  sender with a listener on the same port on the other nodes. Empty or null
  messages send an empty datagram.
=============================================================================*/
namespace SOLNOTEC.Support
{
    /// <summary>
    /// Single-purpose UDP transmitter for callback-driven intra-subnet traffic.
    /// </summary>
    public class SOLNOTECBroadcast : IDisposable
    {
        /// <summary>
        /// Debug hook for high-level send activity (not hex dumps; callers
        /// dump their own payloads when needed).
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Debug hook for unexpected faults while sending.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Message hook (not raised by this class).
        /// </summary>
        public Action<string> onMessage;

        /// <summary>
        /// Destination UDP port for every datagram.
        /// </summary>
        private int mPort;

        /// <summary>
        /// Outbound UDP socket.
        /// </summary>
        private UdpClient mClient;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="port">
        /// Destination UDP port (must match the target listener).
        /// </param>
        public SOLNOTECBroadcast(int port)
        {
            mPort = port;
            // IPv4 only and left unbound; the system picks the local port on the first send. An
            // IPv6 destination fails in Send and is reported through onException.
            mClient = new UdpClient(AddressFamily.InterNetwork);
            // Without this the socket refuses to send to broadcast addresses, and every Send would
            // fail.
            mClient.EnableBroadcast = true;
        }

        /// <summary>
        /// Dispose of the underlying socket. Idempotent.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("Disposing broadcast client");
            // Detach the client so it is closed only once.
            var client = mClient;
            // Clearing the field first makes a second Dispose a no-op. It also makes Send report
            // ObjectDisposedException instead of using a closed socket.
            mClient = null;
            // Close errors are swallowed, so Dispose never throws.
            try { client?.Close(); } catch { }
        }

        /// <summary>
        /// Send a datagram to the limited broadcast address
        /// (255.255.255.255) on this instance's port.
        /// </summary>
        /// <param name="message">Message string to transmit.</param>
        public void Send(string message)
        {
            Send(message, IPAddress.Broadcast);
        }

        /// <summary>
        /// Send a datagram to an explicit address on this instance's port.
        /// </summary>
        /// <param name="message">
        /// Message string to put on the wire as literally provided. ASCII
        /// encoded - no termination characters are added.
        /// </param>
        /// <param name="broadcastAddress">
        /// Any valid destination, such as a directed subnet broadcast
        /// (x.y.z.255) or 255.255.255.255. Must not be null.
        /// </param>
        public void Send(string message, IPAddress broadcastAddress)
        {
            // Run the send but check for exceptions.
            try
            {
                // The field is read once so that a Dispose on another thread cannot null it
                // between the check and the send.
                var client = mClient;
                if (client == null)
                {
                    // This is thrown inside the try, so it and every other failure go to
                    // onException rather than the caller. With no handler set they are dropped
                    // silently.
                    throw new ObjectDisposedException("SOLNOTECBroadcastClient");
                }
                if (broadcastAddress == null)
                {
                    throw new ArgumentNullException("broadcastAddress");
                }
                // Write to console.
                onConsole?.Invoke(string.Format("Sending UDP to {0}:{1}: {2}", broadcastAddress, mPort, message));
                // Encoding.ASCII turns characters above 0x7F into '?', unlike
                // SOLNOTECCopy.StringToBytes, which truncates them. A null message sends a
                // zero-length datagram.
                var data = Encoding.ASCII.GetBytes(message ?? string.Empty);
                client.Send(data, data.Length, new IPEndPoint(broadcastAddress, mPort));
                onConsole?.Invoke(string.Format("Sent UDP to {0}:{1}", broadcastAddress, mPort));
            }
            catch (Exception ex)
            {
                onException?.Invoke("Broadcast send failed", ex);
            }
        }
    }
}
