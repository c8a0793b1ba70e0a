/*
 * Wraps a System.Timers.Timer that fires once, or repeatedly when autoReset is true, after a delay
 * given in seconds or, with ms set, in milliseconds. Each tick calls one target: the
 * ElapsedEventHandler if given, else the onElapsed callback, else the onTimedout delegate. The
 * timer starts in the constructor. Dispose stops it, and ticks that reach TimerElapsed afterwards
 * return without calling out.
 */
using System;
using System.Timers;

namespace SOLNOTEC.Support
    {
    ///////////////////////////////////////////////
    /// <summary>
    /// SOLNOTEC.Support.SOLNOTECTimer
    /// A simple timer class for Crestron SIMPL#Pro projects
    /// </summary>
    ///////////////////////////////////////////////

    #region Helper Class for Timed Events 

    public class SOLNOTECTimer : IDisposable
        {
        #region Events

        public Action onTimedout;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public delegate void onElapsed();         // user's function to call on timeout

        #endregion

        #region Object and Properties

        private Timer _myTimeOut;                 // internal timer object
        private onElapsed _callback;              // the user's callback to be called on the timeout
        private ElapsedEventHandler _handler;     // the user's (sender, args) callback to be called on the timeout
        volatile private bool _isDisposed;

        #endregion

        #region Constructors

        public SOLNOTECTimer(onElapsed callback, double seconds, bool autoReset = false, bool ms = false)
            {
            _callback = callback;
            TimerInit(seconds, autoReset: autoReset, ms: ms);
            }

        // (sender, args) callback; "long" keeps plain delegate { } callers with a double on the onElapsed constructor
        public SOLNOTECTimer(ElapsedEventHandler callback, long seconds, bool autoReset = false, bool ms = false)
            {
            _handler = callback;
            TimerInit(seconds, autoReset: autoReset, ms: ms);
            }

        public SOLNOTECTimer(double seconds, bool autoReset = false, bool ms = false)
            {
            TimerInit(seconds, autoReset: autoReset, ms: ms);
            }

        #endregion

        #region Methods

        public void Dispose()
            {
            if (_isDisposed)
                return;

            // Set before the timer is stopped, so a tick already dispatched to the thread pool
            // sees it in TimerElapsed and returns.
            _isDisposed = true;
            onConsole?.Invoke("RESTART - dispose of SOLNOTECTimer");

            Timer timer = _myTimeOut;
            _myTimeOut = null;

            if (timer == null)
                return;

            timer.Enabled = false;
            timer.Dispose();
            }

        private void TimerInit(double seconds, bool autoReset = false, bool ms = false)
            {
            // Converts to milliseconds: 1.5 seconds becomes 1500, while with ms true 1.5 stays
            // 1.5.
            double elapsed = ms ? seconds : (seconds * 1000.0);

            // Zero, negative or NaN delays create no timer, so that instance never fires and
            // Dispose has nothing to stop.
            if (!(elapsed > 0))
                return;

            // Timer rejects intervals above Int32.MaxValue milliseconds, so longer delays are
            // clamped to about 24.8 days.
            if (elapsed > int.MaxValue)
                elapsed = int.MaxValue;

            _myTimeOut = new Timer(elapsed)
                {
                AutoReset = autoReset
                };
            _myTimeOut.Elapsed += TimerElapsed;
            _myTimeOut.Enabled = true;
            }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
            {
            // Ticks arrive on thread-pool threads and can overlap when a callback runs longer than
            // a repeating interval.
            if (_isDisposed)
                return;

            try
                {
                if (_handler != null)
                    _handler(this, e);
                else if (_callback != null)
                    _callback();
                else
                    onTimedout?.Invoke();
                }
            catch (Exception ex)
                {
                onException?.Invoke("TimerElapsed", ex);
                }
            }
        #endregion
        }
    #endregion
    }
