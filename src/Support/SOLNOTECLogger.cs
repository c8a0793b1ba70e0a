/*
 * Writes log lines asynchronously: Log enqueues onto a PCQueue created by Start, whose dequeue
 * handler Write appends each line to a file and then passes it to displayMessage. A file is used
 * only when debug.cfg exists in the working directory at construction or Reset; otherwise lines go
 * only to displayMessage. Log does nothing before Start or after Stop, and _syncRoot serializes
 * Start and Stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        // Delegates
        public Action<string> displayMessage;

        // Members
        private PCQueue<string> _queue;
        /// <summary>
        /// Volatile so a Reset on another thread is seen by Write without locking; null means file
        /// logging is off.
        /// </summary>
        private volatile FileInfo _file;
        private readonly object _syncRoot = new object();

        // Methods

        public SOLNOTECLogger()
        {
            Reset();
        }

        /// <summary>
        /// Reads the queue once into a local so a concurrent Stop cannot null it between the check
        /// and the call; the TryEnqueue result is ignored, so a refused line is dropped silently.
        /// </summary>
        public void Log(string message)
        {
            PCQueue<string> q = _queue;
            if (q == null) return;

            q.TryEnqueue(message);
        }

        public void Start()
        {
            lock (_syncRoot)
            {
                // Already running. Re-adding the handler would emit
                // every log line twice to the console.
                if (_queue != null)
                {
                    return;
                }

                PCQueue<string> newQueue = new PCQueue<string>(
                    name: "Debug",
                    threadPriority: ThreadPriority.Lowest,
                    maxQueueDepth: 100);

                newQueue.onDequeued += Write;

                _queue = newQueue;
            }
        }

        public void Stop()
        {
            lock (_syncRoot)
            {
                PCQueue<string> localQueue = _queue;
                _queue = null;

                if (localQueue == null)
                {
                    return;
                }

                localQueue.Dispose();
            }
        }

        /// <summary>
        /// Each call picks a new timestamped file name, so lines after a Reset go to a new file;
        /// any failure, such as creating the directory, turns file logging off instead of throwing.
        /// </summary>
        public void Reset()
        {

            try
            {
                if (!new FileInfo(@"debug.cfg").Exists)
                {
                    _file = null;
                    return;
                }

                Directory.CreateDirectory("debug");

                string applicationName = Assembly
                    .GetExecutingAssembly()
                    .GetName()
                    .Name;

                // Example: an assembly named "Tool" gives debug/Tool followed by the
                // yyyyMMdd_HHmmss time and ".log".
                _file = new FileInfo(
                    $@"debug/{applicationName}{DateTime.Now:yyyyMMdd_HHmmss}.log");
            }
            catch (Exception)
            {
                _file = null;
            }
        }

        private void Write(string message)
        {
            FileInfo localFile = _file;
            if (localFile != null)
            {
                try
                {
                    // Opens and closes the file for each line, so nothing stays locked between
                    // writes.
                    using (StreamWriter writer = localFile.AppendText())
                    {
                        writer.WriteLine(message);
                    }
                }
                catch (Exception)
                {
                    // Logging is best effort. Never let the logging thread
                    // die because the file is temporarily unavailable.
                }
            }

            // Called even when the file write failed or file logging is off.
            displayMessage?.Invoke(message);
        }
    }
}
