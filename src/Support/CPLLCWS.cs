/*
 * Runs a WebSocket client whose connection lives on one background worker thread per session. Link
 * checks and stores a ws or wss url. Open creates a Session and starts RunSession, which retries
 * ConnectAsync with a growing delay until it connects or the session is cancelled, then stays in
 * ReceiveLoop passing each complete message to onMessageReceived as text. Send, Close and Dispose
 * run on caller threads and reach the live socket through _session under SessionLocker, while
 * SocketLocker keeps a send and a close handshake from overlapping. Each Session has its own
 * cancellation source and CloseHandled flag, so onClosed fires at most once per session.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;


namespace SOLNOTEC.Support {
    // PURPOSE:
    // Long-lived, Crestron-hosted WebSocket *client* that:
    //  - Connects to a remote server
    //  - Retries connecting automatically (with increasing backoff)
    //  - Sends/receives text messages (JSON-friendly)
    //  - Exposes callbacks for observability (UI, RoomView, SIMPL logs)
    // CONTRACT:
    //  - url must be set via Link() before calling Open().
    //  - Safe to call Open() once; class manages its own background thread.
    //  - Use Dispose() on teardown to close gracefully.
    //  - Intentionally minimal: no auth headers, no binary frames.
    public class CPLLCWS : IDisposable {
        // Public (consumer) callbacks. These may be null; class guards all invocations.
        public Action onOpened;
        /// <summary>
        /// Receives text descriptions of failed connect attempts and lost connections through
        /// ReportErrorToCallback; if the handler throws, the exception goes to onException.
        /// </summary>
        public Action<string> onError;
        public Action onClosed;

        // If you want strongly-typed messages later, deserialize in a different layer/a different callback.
        public Action<string> onMessageReceived;

        /// <summary>
        /// Receives a context label and the exception. RunSession suppresses it when the failure
        /// came from its own session being cancelled.
        /// </summary>
        public Action<string, Exception> onException;
        public Action<string> onConsole;

        // -------------------------
        // ------  PROPERTIES  ------
        // -------------------------
        public bool Connected { get; set; }

        // Timeouts (seconds): 0 or negative uses the 10s default
        public int ConnectTimeout { get; set; } = 10;  // Crestron-side default
        /// <summary>
        /// Bounds each SendAsync through a linked token. On timeout, Send only logs and the message
        /// is lost.
        /// </summary>
        public int SendTimeout { get; set; } = 10;  // Crestron-side default

        // Reconnect behavior caps backoff growth (2s, 4s, 6s... capped at MaxRetryDelay)
        public int MaxRetryDelay { get; set; } = 30;	// Crestron-side default
        /// <summary>
        /// State for one lifetime, from the first connect attempt to cleanup. RunSession's finally
        /// disposes both Socket and Cancellation. CloseHandled goes from 0 to 1 exactly once,
        /// through Interlocked.Exchange.
        /// </summary>
        private sealed class Session {
            public ClientWebSocket Socket;
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            public int CloseHandled;
        }

        /// <summary>
        /// Guards _session, _workerThread, Session.Socket and ReconnectTimer. It is held only
        /// briefly and never across network calls.
        /// </summary>
        readonly object SessionLocker = new object();
        /// <summary>
        /// Single-slot semaphore that serialises SendAsync with CloseOutputAsync, since
        /// ClientWebSocket allows only one outstanding send at a time.
        /// </summary>
        readonly SemaphoreSlim SocketLocker = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Read from caller, worker and timer threads. Once true, Open, Send and Reconnect start no
        /// new session.
        /// </summary>
        volatile bool                         _disposed;
        /// <summary>
        /// Non-null while a worker owns a session. Open refuses to start a second one while this is
        /// set.
        /// </summary>
        Session                               _session;
        Thread                                _workerThread;
        string                                _url;
        /// <summary>
        /// Replaced on each Close(true) and disposed by Dispose, so only the latest scheduled
        /// Reconnect is kept.
        /// </summary>
        SOLNOTECTimer                            ReconnectTimer;

        // Set the server url.
        public bool Link(string url) {
            try {
                onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.Link({url})");
                var uri = new Uri(url);
                if (uri.Scheme != "ws" && uri.Scheme != "wss") throw new ArgumentException("Scheme must be ws or wss. Was:" + uri.Scheme + ".");
                _url        = url;
                return true;
            } catch (Exception ex) {
                onException?.Invoke($"WS.Link()", ex);
            }
            return false;
        }

        // Open a WebSocket Client
        public void Open() {
            if (_disposed) {
                onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.Open() attempted after Dispose()");
                return;
            }

            if (string.IsNullOrEmpty(_url)) {
                onException?.Invoke("SOLNOTECSimpleWebSocketClient.Open()", new InvalidOperationException("WS url not set."));
                return;
            }
            // Checking and setting _session inside one lock means concurrent Open calls start only
            // one worker.
            lock (SessionLocker) {
                if (_session != null) {
                    onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.Open() while another session is already open.");
                    return;
                }
                var session = new Session();
                var worker = new Thread(() => RunSession(session)) {
                    IsBackground = true,
                    Name = "CPLLCWS"
                };
                // _session is set before Start so the worker's finally recognises itself as the
                // current session and clears it.
                _session = session;
                _workerThread = worker;
                worker.Start();
            }
        }
        // Co-routine handlng connecting, reading, etc.
        private void RunSession(Session session) {
            int connectAttempts = 0;
            bool openEventSent = false;
            try {
                // The url is read once per session, so a later Link takes effect only at the next
                // Open.
                var uri = new Uri(_url);

                while (true) {
                    if (session.Cancellation.IsCancellationRequested) return;
                    connectAttempts++;
                    onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.Open() Executing ({connectAttempts}) {_url}");

                    // A fresh ClientWebSocket is made for every attempt, because an instance can
                    // be connected only once.
                    var socket = new ClientWebSocket();
                    // Publishing the socket under the lock lets StopSession find and abort it even
                    // while it is still connecting.
                    lock(SessionLocker) {
                        session.Socket = socket;
                    }

                    try {
                        using (var connectCancellation = CancellationTokenSource.CreateLinkedTokenSource(session.Cancellation.Token)) {
                            // The linked token ends the attempt on either the connect timeout or
                            // session cancellation.
                            connectCancellation.CancelAfter(TimeSpan.FromSeconds(ConnectTimeout > 0 ? ConnectTimeout : 10));
                            socket.ConnectAsync(uri, connectCancellation.Token).GetAwaiter().GetResult();
                        }

                        break;
                    } catch (Exception ex) when (IsReconnectableException(ex) && !session.Cancellation.IsCancellationRequested) {
                        ClearSessionSocket(session, socket);

                        // For example, attempt 1 waits 2 s, attempt 3 waits 6 s, and attempt 20
                        // would wait 40 s but is capped at 30. A MaxRetryDelay of 0 or less uses
                        // 30.
                        var delay = Math.Min(connectAttempts * 2, MaxRetryDelay > 0 ? MaxRetryDelay : 30);
                        var reason = DescribeException(ex);
                        onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.Open() Connection failed (attempt {connectAttempts}, {reason}), retrying in {delay}s.");
                        ReportErrorToCallback(reason);

                        // WaitOne returns true as soon as the session is cancelled, so Close or
                        // Dispose cut the back-off short and end the worker.
                        if (session.Cancellation.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(delay))) return;
                    }
                }

                // Cancellation can land just after a successful connect; this check stops onOpened
                // being raised for a session that is being torn down.
                if (session.Cancellation.IsCancellationRequested) return;

                // Marks that onOpened was raised, so the finally raises onClosed only for sessions
                // that actually opened. It also picks the label for the outer exception.
                openEventSent = true;
                Connected = true;
                onConsole?.Invoke("SOLNOTECSimpleWebSocketClient.Open() Connected");
                InvokeSafe(onOpened, "onOpened");

                // Enter receive loop until cancelled or remote closes.
                ReceiveLoop(session);

            } catch (OperationCanceledException) when (session.Cancellation.IsCancellationRequested) {
                // normal shutdown path
            } catch (Exception ex) {
                if (!session.Cancellation.IsCancellationRequested) {
                    onException?.Invoke(openEventSent ? "ConnThreadFunc:After Open" : "SOLNOTECSimpleWebSocketClient.Open()", ex);
                }
            } finally {
                // Runs on every exit. Shared state is cleared only if _session still points at
                // this session, because Close or Dispose may already have detached it and a newer
                // Open may have installed another session that must not be touched.
                ClientWebSocket socket;
                lock (SessionLocker) {
                    socket = session.Socket;
                    session.Socket = null;
                    if (_session == session) {
                        _session = null;
                        _workerThread = null;
                        Connected = false;
                    }
                }

                try { socket?.Dispose(); } catch { }
                try { session.Cancellation.Dispose(); } catch { }

                onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.Open() Session cleanup, Dispose() started.");
                // After Close the flag is already set, and Dispose presets it, so neither path
                // gets a second onClosed from here.
                if (openEventSent) FireClosedOnce(session);
            }
        }
        /// <summary>
        /// These exception types count as transient connect failures that are worth retrying.
        /// </summary>
        private static bool IsReconnectableException(Exception ex) {
            return ex is WebSocketException
                || ex is OperationCanceledException
                || ex is WebException
                || ex is System.IO.IOException
                || ex is SocketException;
        }
        /// <summary>
        /// Joins the whole InnerException chain; for example, "A" wrapping "B" becomes "A inner:B".
        /// </summary>
        private static string DescribeException(Exception ex) {
            var result = new StringBuilder(ex.Message);
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException) {
                result.Append(" inner:").Append(inner.Message);
            }
            return result.ToString();
        }



        // ------------------------------
        // ------  SEND FUNCTIONS  ------
        // ------------------------------
		public void Send(string message) {
            ClientWebSocket socket;
            Session session;
            // Takes a snapshot of session and socket under the lock, then sends outside it so a
            // slow send does not block Close.
            lock(SessionLocker) {
                session = _session;
                socket = session?.Socket;
            }

		string state = (socket == null) ? "null socket" : socket.State.ToString();
            onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.Send() state={state}, message={message}");
            // With no open socket the message is dropped, not queued. Only when there is no
            // session at all does Send start one through Open, so a later Send can succeed; a
            // session still connecting just drops the message.
            if (socket == null || socket.State != WebSocketState.Open) {
                onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.Send() ignoring; socket is null or not open.");
                if (session == null && !_disposed && !string.IsNullOrEmpty(_url)) Open();
                return;
            }
            // Waits with no time limit, so it queues behind any close frame in progress from
            // ReceiveLoop or StopSession.
            SocketLocker.Wait();
            try {
                // A null message is sent as an empty text frame.
                var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(message ?? string.Empty));
                using (var sendCancellation = CancellationTokenSource.CreateLinkedTokenSource(session.Cancellation.Token)) {
                    sendCancellation.CancelAfter(TimeSpan.FromSeconds(SendTimeout > 0 ? SendTimeout : 10));
                    socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, cancellationToken: sendCancellation.Token)
                          .GetAwaiter().GetResult();
                }
            } catch (OperationCanceledException) {
                // Covers both SendTimeout expiry and session cancellation; the message is lost
                // either way.
                onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.Send() ignoring; send was cancelled.");
            } catch (ObjectDisposedException) {
                onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.Send() ignoring; socket is disposed.");
            } catch (Exception ex) {
                onException?.Invoke($"SOLNOTECSimpleWebSocketClient.Send()", ex);
            } finally {
                SocketLocker.Release();
            }
        }

        // --------------------------------
        // ------  RECEIVE FUNCTIONS  ------
        // --------------------------------
        private void ReceiveLoop(Session session) {
            // Runs on the worker until cancellation, a Close frame, or the socket leaving Open.
            // Every handled case returns normally so RunSession's finally does the cleanup.
            ClientWebSocket socket;
            lock (SessionLocker) {
                socket = session.Socket;
            }
            if (socket == null) return;
            // The 8192-byte buffer is reused. A longer message arrives over several ReceiveAsync
            // calls and is joined in the MemoryStream until EndOfMessage; for example, 20000 bytes
            // arrive as 8192 + 8192 + 3616.
            var segment = new ArraySegment<byte>(new byte[8192]);

            try {
                while (!session.Cancellation.IsCancellationRequested &&
                       socket.State == WebSocketState.Open) {
                    using (var ms = new System.IO.MemoryStream()) {
                        WebSocketReceiveResult result;
                        do {
                            result = socket.ReceiveAsync(segment, session.Cancellation.Token).GetAwaiter().GetResult();
                            // The peer's Close frame is answered through CloseOutputAsync under
                            // SocketLocker, so the reply cannot overlap a Send.
                            if (result.MessageType == WebSocketMessageType.Close) {
                                // Log details then close our side
                                onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.ReceiveLoop() closing; Close {result.CloseStatus} : {result.CloseStatusDescription}");
                                SocketLocker.Wait();
                                try {
                                    StopSessionSocket(socket);
                                } finally {
                                    SocketLocker.Release();
                                }
                                return; // leave loop so the worker thread can end the session
                            }
                            // Only result.Count bytes are valid in the buffer. Text and binary
                            // frames are appended alike, and only Close is handled specially.
                            ms.Write(segment.Array, segment.Offset, result.Count);
                        } while (!result.EndOfMessage);

                        // Decode & surface (raw string). Upper layers can deserialize.
                        string text = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                        // A throwing handler is reported, and the loop keeps receiving.
                        try { onMessageReceived?.Invoke(text); } catch (Exception ex) { onException?.Invoke("ReceiveLoop:onMessageReceived Delegate Exception", ex); }
                    }
                }
            } catch (OperationCanceledException) when (session.Cancellation.IsCancellationRequested) {
                // normal shut down path
            } catch (ObjectDisposedException) when (session.Cancellation.IsCancellationRequested) {
                // normal shut down path
		    } catch (Exception ex) when (ex is WebSocketException || ex is System.IO.IOException || ex is ObjectDisposedException) {
                // The filter also catches ObjectDisposedException when the session is not
                // cancelled. If cancellation arrived in the meantime, the loop leaves quietly.
                if (session.Cancellation.IsCancellationRequested) return;
                var reason = DescribeException(ex);
                onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.ReceiveLoop() connection lost ({reason}); state {socket.State}");
                // Nothing reconnects from here. The session ends in RunSession's finally, and a
                // new connection needs Open, Close(true), or a Send made while no session exists.
                ReportErrorToCallback("Connection error: " + reason);
            } 
        }
        /// <summary>
        /// Sends the close frame only from Open or CloseReceived. It does not wait for the peer's
        /// reply beyond the 2 s token, and it swallows every failure.
        /// </summary>
        private void StopSessionSocket(ClientWebSocket socket) {
            try {
                if (socket.State != WebSocketState.Open && socket.State != WebSocketState.CloseReceived) return;
                using (var closeCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2))) {
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, closeCancellation.Token).GetAwaiter().GetResult();
                }
            } catch {
                // The surrounding receive loop will return on cancellation/dispose.
            }
        }

		// --------------------------------
		// ------  DISPOSE FUNCTIONS  -----
		// --------------------------------
        public void Close(bool reset = false) {
            onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.Close(asReset:{reset})");
            try {
                Session session;
                Thread worker;
                // The session is detached under the lock, but stopped outside it. StopSession
                // joins the worker, and the worker's finally needs SessionLocker, so holding the
                // lock here would stall the join until its timeout.
                lock (SessionLocker) {
                    session = _session;
                    worker = _workerThread;
                    _session = null;
                    _workerThread = null;
                }
                if (session != null) {
                    StopSession(session, worker);
                    Connected = false;

                    // Unlike the worker path, this raises onClosed even when the session never
                    // connected; CloseHandled prevents a duplicate.
                    FireClosedOnce(session);
                }
                // Reopening is deferred to Reconnect through a new SOLNOTECTimer, and any earlier
                // timer is disposed first.
                if(reset && !_disposed) {
                    lock(SessionLocker) {         
                        ReconnectTimer?.Dispose();
                        ReconnectTimer = new SOLNOTECTimer(Reconnect, 1, false, false);                   
                    }
                }
            } catch (Exception ex) {
                onException?.Invoke($"WS.Close():", ex);
            }
        }
        /// <summary>
        /// Tears down in a fixed order: a polite close frame if the socket is open and the send
        /// lock frees within 2 s, then Cancel to release the blocked receive or back-off wait, then
        /// Abort, then a join of up to 3 s. The join is skipped when running on the worker itself,
        /// for example Close called from onMessageReceived.
        /// </summary>
        private void StopSession(Session session, Thread worker) {
            ClientWebSocket socket;
            lock (SessionLocker) {
                socket = session.Socket;
            }

            if (socket != null && socket.State == WebSocketState.Open) {
                // The bounded wait stops a stuck Send from holding up teardown. If the lock is not
                // free, the close frame is skipped and Abort ends the socket.
                if (SocketLocker.Wait(TimeSpan.FromSeconds(2))) {
                    try {
                        StopSessionSocket(socket);
                    } finally {
                        SocketLocker.Release();
                    }
                }
            }

            try {
                session.Cancellation.Cancel();
            } catch {
                // Dispose may race with a final close from the receive loop.
            }

            try {
                socket?.Abort();
            } catch {
                // A socket dispose from the worker may satisfy this race.
            }

            if (worker != null && worker != Thread.CurrentThread && !worker.Join(TimeSpan.FromSeconds(3))) {
                onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.StopSession() worker did not stop; socket may be shutting down.");
            }
        }
        /// <summary>
        /// Clears Session.Socket only if it still holds this failed attempt's socket, then disposes
        /// that socket.
        /// </summary>
        private void ClearSessionSocket(Session session, ClientWebSocket socket) {
            lock (SessionLocker) {
                if (session.Socket == socket) session.Socket = null;
            }

            try { socket.Dispose(); } catch { }
        }
        /// <summary>
        /// Exchange returns the previous value, so only the first caller sees 0 and raises
        /// onClosed.
        /// </summary>
        private void FireClosedOnce(Session session) {
            if (Interlocked.Exchange(ref session.CloseHandled, 1) != 0) return;
            InvokeSafe(onClosed, "onClosed");
        }

        private void ReportErrorToCallback(string text) {
            try {
                onError?.Invoke(text);
            } catch (Exception ex) {
                onException?.Invoke("SOLNOTECSimpleWebSocketClient.InvokeOnError() Delegate Exception", ex);
            }
        }

        private void InvokeSafe(Action action, string name) {
            if (action == null) return;
            try {
                action();
            } catch (Exception ex) {
                onException?.Invoke(name, ex);
            }
        }
        /// <summary>
        /// Runs once per instance. It presets CloseHandled so disposing raises no onClosed, and it
        /// drops the timer so no Reconnect follows.
        /// </summary>
        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            onConsole?.Invoke("SOLNOTECSimpleWebSocketClient.Dispose()");
            try {
                Session session;
                Thread worker;
                lock (SessionLocker) {
                    ReconnectTimer?.Dispose();
                    ReconnectTimer = null;

                    session = _session;
                    worker = _workerThread;
                    _session = null;
                    _workerThread = null;
                }

                if (session != null) {
                    Interlocked.Exchange(ref session.CloseHandled, 1);
                    StopSession(session, worker);
                }

                // Let the caller know we're done (after attempting a clean close).
                Connected = false;
            } catch (Exception ex) {
                onException?.Invoke("SOLNOTECSimpleWebSocketClient.Dispose()", ex);
            }
        }
        /// <summary>
        /// The ReconnectTimer callback. It re-checks _disposed because the timer can fire after
        /// Dispose has begun.
        /// </summary>
        private void Reconnect() {
            onConsole?.Invoke($"SOLNOTECSimpleWebSocketClient.Reconnect() disposing and reopening.");
            if (!_disposed)
                Open();
        }
	}
}
