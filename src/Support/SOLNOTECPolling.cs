/*
 * Calls onTimedout at a repeating interval and lengthens that interval after failures. Start sets
 * the base interval, Failed and Succeeded adjust a failure count that BackOff turns into a doubled
 * interval, and PollNow fires one immediate poll. Each timer change goes through Restart(int),
 * which bumps _generation and replaces the SOLNOTECTimer; OnTimer drops callbacks whose generation
 * is stale, so a replaced or stopped timer cannot poll late. _callbackBusy keeps onTimedout calls
 * from overlapping, and other state changes happen under _syncRoot.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        // Delegates
        public Action onTimedout;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        // Members
        private SOLNOTECTimer _timer;
        /// <summary>
        /// Incremented by every Invalidate; each timer callback carries the value current when its
        /// timer was created.
        /// </summary>
        private int _generation;
        /// <summary>
        /// 1 while onTimedout runs; set and cleared with Interlocked and Volatile, outside the
        /// lock.
        /// </summary>
        private int _callbackBusy;
        /// <summary>
        /// Interval currently in use.
        /// </summary>
        private int _interval;
        /// <summary>
        /// Base interval from Start.
        /// </summary>
        private int _seconds;
        /// <summary>
        /// Consecutive failures, capped at 16.
        /// </summary>
        private int _failures;

        /// <summary>
        /// Upper limit in seconds for the backed-off interval, unless the base interval is already
        /// larger.
        /// </summary>
        public int backoffMaximum = 300;

        private readonly object _syncRoot = new object();

        // Methods

        public void Start(int seconds)
        {
            // A value of 0 or less leaves no timer, so Failed, Succeeded and PollNow do nothing
            // until Start gets a positive value.
            onConsole?.Invoke($"Polling Starting With {seconds}");

            lock (_syncRoot)
            {
                _seconds = seconds;
                _failures = 0;
                Restart(seconds);
            }
        }

        public void Stop()
        {
            onConsole?.Invoke("Polling Stopping");

            lock (_syncRoot)
            {
                Invalidate();
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke("Disposing Polling...");

            Stop();
        }

        /// <summary>
        /// Restarts the timer at the current interval, so the next regular poll is a full interval
        /// away, then runs one poll on the thread pool under the new generation; does nothing when
        /// stopped.
        /// </summary>
        public void PollNow()
        {
            onConsole?.Invoke($"Start immediate polling to fetch once");

            int generation;

            lock (_syncRoot)
            {
                if (_timer == null)
                {
                    return;
                }

                generation = Restart(_interval);
            }

            ThreadPool.QueueUserWorkItem(delegate
            {
                OnTimer(generation);
            });
        }

        public void Failed()
        {
            onConsole?.Invoke("Polling Failed");

            lock (_syncRoot)
            {
                if (_failures < 16)
                {
                    _failures++;
                }

                // The timer changes only if the backed-off interval differs from the current one.
                Restart();
            }
        }

        public void Succeeded()
        {
            onConsole?.Invoke("Polling Succeeded");

            lock (_syncRoot)
            {
                _failures = 0;
                Restart();
            }
        }

        /// <summary>
        /// Leaves the running timer alone when the interval is unchanged, so repeated Succeeded
        /// calls do not keep delaying the next poll.
        /// </summary>
        private void Restart()
        {
            onConsole?.Invoke($"Polling Restarting : {_failures}");

            if (_timer == null)
            {
                return;
            }

            int next = BackOff();

            if (next == _interval)
            {
                return;
            }

            onConsole?.Invoke($"polling new interval is : {next}");
            Restart(next);
        }

        /// <summary>
        /// Example: base 10 s with 3 failures loops twice, 10 to 20 to 40; with 0 or 1 failure it
        /// stays 10; with 16 failures it stops at 300 by default.
        /// </summary>
        private int BackOff()
        {
            onConsole?.Invoke($"Calculating Backoff");
            int maximum = Math.Max(_seconds, backoffMaximum);
            int candidate = _seconds;

            for (int i = 1; i < _failures && candidate < maximum; i++)
            {
                candidate = Math.Min(maximum, candidate * 2);
            }

            return candidate;
        }

        /// <summary>
        /// Returns the generation the new timer's callbacks carry; PollNow uses it for its
        /// immediate poll.
        /// </summary>
        private int Restart(int seconds)
        {
            onConsole?.Invoke($"Restarting Polling seconds {seconds}");
            Invalidate();

            _interval = seconds;

            if (seconds <= 0)
            {
                return _generation;
            }

            int generation = _generation;

            _timer = new SOLNOTECTimer(delegate
            {
                OnTimer(generation);
            }, (double)seconds, true, false);

            return generation;
        }

        /// <summary>
        /// Callers hold _syncRoot.
        /// </summary>
        private void Invalidate()
        {
            _generation++;
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// Runs on timer or thread-pool threads without the lock; a stale generation returns at
        /// once, and a call finding another still running is skipped, not queued.
        /// </summary>
        private void OnTimer(int generation)
        {
            if (generation != Volatile.Read(ref _generation))
            {
                return;
            }

            if (Interlocked.Exchange(ref _callbackBusy, 1) == 1)
            {
                onConsole?.Invoke("Skipping Poll Callback Because Poll is busy.");
                return;
            }

            try
            {
                onConsole?.Invoke("Polling OnTimer");

                onTimedout?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke("Polling OnTimer Exception", ex);
            }
            finally
            {
                Volatile.Write(ref _callbackBusy, 0);
            }
        }
    }
}
