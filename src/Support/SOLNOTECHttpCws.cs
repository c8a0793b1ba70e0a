/*
 * Receives HTTP requests on one URL prefix and turns them into callbacks. Link starts an
 * HttpListener, a bounded PCQueue and a background thread running Run. Run blocks on GetContext,
 * reports non-root paths through onUrl and enqueues each request body, and the queue hands bodies
 * back through OnMessageReceived to onReceived. Each taken request is answered with 200, or with
 * 500 when handling throws. The listener, queue and thread are swapped as one set under _syncRoot,
 * and Link always tears down the previous set through UnLink first. Stopping and closing the
 * listener makes the blocked GetContext throw, which ends Run's loop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;


namespace SOLNOTEC.Support
{
    /// <summary>
    /// Callers set the public delegates before Link; each is invoked with ?. so any of them may be
    /// left null.
    /// </summary>
    public class SOLNOTECHttpCws : IDisposable
    {
        // Delegates
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Fires only when Link fails because IsAlreadyLinkedException judges the prefix already
        /// registered or in use.
        /// </summary>
        public Action onDuplicate;
        /// <summary>
        /// Receives the request body text, after optional CR/LF replacement, once the queue
        /// dequeues it.
        /// </summary>
        public Action<string> onReceived;
        /// <summary>
        /// Receives the raw URL without its leading slash, called on the listener thread; a request
        /// for "/" alone never calls it.
        /// </summary>
        public Action<string> onUrl;

        // Members
        private HttpListener _listener;
        private PCQueue<string> _queue;
        private Thread _thread;
        private bool _removeCRLF;

        /// <summary>
        /// Guards only the swap of listener, queue and thread; the slow start and stop work happens
        /// outside the lock.
        /// </summary>
        private readonly object _syncRoot = new object();

        // Properties
        private HttpListener listener { get => _listener; set => _listener = value; }
        private PCQueue<string> queue { get => _queue; set => _queue = value; }
        private Thread thread { get => _thread; set => _thread = value; }
        public bool IsSupported => HttpListener.IsSupported;
        public bool IsListening
        {
            get
            {
                // Read once into a local so a concurrent UnLink that nulls the field cannot change
                // it between the null check and IsListening; any exception while reading the state
                // counts as not listening.
                HttpListener current = listener;

                try
                {
                    return (current != null) && current.IsListening;
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// When true, Run replaces every '\n' and '\r' in a body with a space, so "a\r\nb" becomes
        /// "a  b" with two spaces.
        /// </summary>
        public bool RemoveCRLF { get => _removeCRLF; set => _removeCRLF = value; }

        // Methods

        public bool Link(string url)
        {
            // Everything is built into locals and published under the lock only after Start
            // succeeds, so a failure leaves the fields null rather than half set.
            onConsole?.Invoke($"Linking To {url}");

            // Drops any previous link first, so the same prefix can be linked again without
            // clashing with the old listener.
            UnLink();

            HttpListener newListener = null;
            PCQueue<string> newQueue = null;

            try
            {
                newListener = new HttpListener();
                newListener.Prefixes.Add(url);
                newListener.Start();
                onConsole?.Invoke($"Started {url}");

                // Depth 100 bounds how many bodies may wait; when TryEnqueue refuses one, Run
                // reports an overflow and that body is lost.
                newQueue = new PCQueue<string>(
                name: "HTTP",
                threadPriority: ThreadPriority.Normal,
                maxQueueDepth: 100);

                newQueue.onDequeued += OnMessageReceived;
                newQueue.onException += (ctx, ex) =>
                    onException?.Invoke("queue error via " + ctx, ex);

                // The listener and queue are passed into Run rather than read from the fields, so
                // an old thread keeps working on its own objects after a later Link replaces them.
                Thread newThread = new Thread(() => Run(newListener, newQueue))
                {
                    IsBackground = true,
                    Name = $"SOLNOTEC.HttpCws.{url}"
                };

                lock (_syncRoot)
                {
                    listener = newListener;
                    queue = newQueue;
                    thread = newThread;
                }

                // Started only after the fields are set, so an UnLink right after Link returns can
                // find and join this thread.
                newThread.Start();
                return true;
            }
            catch (HttpListenerException ex)
            {
                // Stops, closes and disposes whatever was created before the failure; either
                // argument may still be null here.
                CleanUpFailedLink(newListener, newQueue);

                if (IsAlreadyLinkedException(ex))
                {
                    onConsole?.Invoke($"{url} is Already Linked (already registered) or already in use ({ex.ErrorCode}): {ex.Message}");
                    onDuplicate?.Invoke();
                }
                else
                {
                    onException?.Invoke("Link Error", ex);
                }
                return false;
            }
            catch (Exception ex)
            {
                CleanUpFailedLink(newListener, newQueue);
                onException?.Invoke("Link Error", ex);
                return false;
            }
        }

        /// <summary>
        /// Treats a failure as already linked when its error code is one of two specific values or
        /// its message contains one of four phrases, compared case-insensitively; anything else is
        /// reported as a real link error.
        /// </summary>
        private static bool IsAlreadyLinkedException(HttpListenerException ex)
        {
            if (ex.ErrorCode == 183)
            {
                return true;
            }

            if (ex.ErrorCode == 32)
            {
                return true;
            }

            // A null message becomes empty so the IndexOf calls cannot throw.
            string message = ex.Message ?? string.Empty;

            return message.IndexOf("prefix already in use", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("registration already exists", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("already in use", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("conflicts with an existing registration", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Each step has its own try, so a failing Stop still lets Close and Dispose run.
        /// </summary>
        private static void CleanUpFailedLink(HttpListener listenerToClean, PCQueue<string> queueToClean)
        {
            try
            {
                if (listenerToClean != null && listenerToClean.IsListening)
                {
                    listenerToClean.Stop();
                }
            }
            catch
            {
                // Finalization is best effort.
            }

            try
            {
                listenerToClean?.Close();
            }
            catch
            {
                // Finalization is best effort.
            }

            try
            {
                queueToClean?.Dispose();
            }
            catch
            {
                // Finalization is best effort.
            }
        }

        /// <summary>
        /// Dispose only unlinks, so the instance can be linked again afterwards.
        /// </summary>
        public void Dispose()
        {
            UnLink();
        }

        /// <summary>
        /// Takes the current set out under the lock and nulls the fields, then stops it outside the
        /// lock; a concurrent second call sees only nulls and returns early, so teardown runs once
        /// per link.
        /// </summary>
        public void UnLink()
        {
            HttpListener localListener;
            PCQueue<string> localQueue;
            Thread localThread;

            lock (_syncRoot)
            {
                localListener = listener;
                localQueue = queue;
                localThread = thread;

                listener = null;
                queue = null;
                thread = null;
            }

            if (localListener == null && localQueue == null && localThread == null)
            {
                return;
            }

            try
            {
                onConsole?.Invoke("Stopping Http Cws...");

                try
                {
                    // Stopping is what unblocks GetContext in Run; the catch allows the listener
                    // to be already stopped or disposed.
                    if (localListener != null && localListener.IsListening)
                    {
                        localListener.Stop();
                    }
                }
                catch
                {
                    // HttpListenerException/ObjectDisposedException during
                    // shutdown is expected.
                }

                try
                {
                    localListener?.Close();
                }
                catch
                {
                    // Close may race with Stop/Abort from another thread.
                }

                // Join only from a non-listener thread — joining our own
                // thread would deadlock.
                if (localThread != null
                    && !ReferenceEquals(localThread, Thread.CurrentThread)
                    && !localThread.Join(TimeSpan.FromSeconds(3)))
                {
                    // After three seconds the thread is left running as a background thread and
                    // teardown continues.
                    onConsole?.Invoke("WARNING: listener thread did not exit in time");
                }

                // Disposed after the join so the listener thread has normally finished enqueuing;
                // if the join timed out, that thread may still be running.
                localQueue?.Dispose();
            }
            catch (Exception ex)
            {
                onException?.Invoke("Stopping Http Cws...", ex);
            }
        }

        /// <summary>
        /// Runs as the queue's dequeue handler; an exception from onReceived is reported and
        /// swallowed so it never reaches the queue.
        /// </summary>
        private void OnMessageReceived(string message)
        {
            try
            {
                onReceived?.Invoke(message);
            }
            catch (Exception ex)
            {
                onException?.Invoke("Receive Callback Error", ex);
            }
        }

        /// <summary>
        /// Loops while the listener reports listening; each pass serves one request and closes its
        /// response in finally.
        /// </summary>
        private void Run(HttpListener listenerToUse, PCQueue<string> queueToUse)
        {
            onConsole?.Invoke("Debug: Starting CORE3 Driver...");

            while (listenerToUse.IsListening)
            {
                HttpListenerContext context = null;

                try
                {
                    // Blocks until a request arrives or the listener is stopped.
                    context = listenerToUse.GetContext();

                    string requestUrl = context.Request.RawUrl ?? "/";

                    // Example: RawUrl "/start?x=1" reaches onUrl as "start?x=1"; a null RawUrl
                    // counts as "/" and is skipped.
                    if (requestUrl != "/")
                    {
                        string decodedUrl = requestUrl.StartsWith("/")
                            ? requestUrl.Substring(1)
                            : requestUrl;

                        try
                        {
                            // An onUrl exception is reported, and the request still goes on to
                            // body handling and a 200.
                            onUrl?.Invoke(decodedUrl);
                        }
                        catch (Exception ex)
                        {
                            onException?.Invoke("URL Handler Exception", ex);
                        }
                    }

                    if (context.Request.HasEntityBody)
                    {
                        string message;

                        // Uses the request's declared encoding, falling back to UTF-8 when none is
                        // given.
                        using (StreamReader reader = new StreamReader(
                            context.Request.InputStream,
                            context.Request.ContentEncoding ?? Encoding.UTF8))
                        {
                            message = reader.ReadToEnd();
                        }

                        if (RemoveCRLF)
                        {
                            message = message
                                .Replace('\n', ' ')
                                .Replace('\r', ' ');
                        }

                        onConsole?.Invoke("Incoming: " + message);

                        // A refused body does not change the status; the client still gets 200.
                        if (!queueToUse.TryEnqueue(message))
                        {
                            onConsole?.Invoke("Receive Overflow Error");
                        }
                    }

                    // The status is set last, so the 500 in the general handler applies only when
                    // something earlier in this pass threw.
                    context.Response.StatusCode = 200;
                    context.Response.StatusDescription = "OK";
                }
                catch (HttpListenerException) when (!listenerToUse.IsListening)
                {
                    // These exception types end the loop quietly only once the listener has
                    // stopped; while it is still listening they fall to the general handler.
                    break;
                }
                catch (InvalidOperationException) when (!listenerToUse.IsListening)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    // A disposed listener always ends the loop.
                    break;
                }
                catch (Exception ex)
                {
                    onException?.Invoke("Listener Loop Error", ex);

                    // context is null only when GetContext itself threw.
                    if (context == null)
                    {
                        // Prevent a tight spin when GetContext() faults
                        // while still listening.
                        Thread.Sleep(250);
                    }
                    else
                    {
                        try
                        {
                            context.Response.StatusCode = 500;
                        }
                        catch
                        {
                            // Response may already be closed.
                        }
                    }
                }
                finally
                {
                    // Closing the response sends it to the client, and this runs for every taken
                    // request, including failed ones.
                    if (context != null)
                    {
                        try
                        {
                            context.Response.Close();
                        }
                        catch
                        {
                            // Response already closed.
                        }
                    }
                }
            }

            onConsole?.Invoke("Debug: Exiting CORE3 Driver...");
        }
    }
}
