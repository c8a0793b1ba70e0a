using System;
using System.Timers;

/*=============================================================================
  Module    : SOLNOTECAnalog.cs
  Purpose   : Reusable analog value for the Crestron 16-bit (0-65535) domain.
              Holds a value plus a change event, press-and-hold ramping, single
              increments, and conversions between percentages and Crestron's
              16-bit values. Self-contained and suitable for Simpl#Pro.
-------------------------------------------------------------------------------
  Momentary behavior: Raise()/Lower() step the value once when pressed and,
  while held, keep stepping after "startTimer" milliseconds until released
  or the limit is reached.

  Thread safety: All reads and writes to "uShortValue" happen under an internal
  lock. Notifications are raised outside that lock and in change order, and a
  change from one thread is not lost if another thread changes the value while
  the notification is in flight. The event is safe to subscribe and
  unsubscribe at any time. The "Min", "Max", "incrementTimer" and "startTimer"
  properties are configured by the caller and are not themselves synchronized.

  After Stop()/release the value remains in "uShortValue"; changing Min/Max
  afterwards does not modify the stored value until the next step or the next
  explicit "uShortValue" assignment.
=============================================================================*/
namespace SOLNOTEC.Support
{
    /// <summary>
    /// Analog value stored as an unsigned 16-bit integer and optionally ramped
    /// while a button is held down.
    /// </summary>
    /// <remarks>
    /// Allows C# code to easily implement ramping analog values in the Crestron
    /// 16-bit domain with a single C# implementation and reusable library.
    /// <para>
    /// While a button is held in Raise or Lower state the internal
    /// "uShortValue" is stepped until it reaches the corresponding limit or
    /// Stop() is called (for example when the button is released).
    /// Thread-safe: reads and writes of "uShortValue" (including via
    /// Raise/Lower/Ramp) take a shared internal lock. onAnalog invokes outside
    /// that lock in change order. A value changed on one thread while an
    /// in-flight notification is running is not dropped.
    /// </para>
    /// </remarks>
    public partial class SOLNOTECAnalog : IDisposable
    {
        /// <summary>
        /// Event to signal that the value of this class changed.
        /// </summary>
        public event SOLNOTECAnalogChanged onAnalog;

        /// <summary>
        /// Public setting to debug in Visual Studio.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Constant: 0 percent value in Crestron 0-65535.
        /// </summary>
        public const ushort Crestron0Percent = 0;

        /// <summary>
        /// Constant: 1 percent value in Crestron 0-65535.
        /// </summary>
        public const ushort Crestron1Percent = 658;

        /// <summary>
        /// Constant: 99 percent value in Crestron 0-65535.
        /// </summary>
        public const ushort Crestron99Percent = 65142;

        /// <summary>
        /// Constant: 100 percent value in Crestron 0-65535.
        /// </summary>
        public const ushort Crestron100Percent = 65535;

        /// <summary>
        /// Lock object guarding access to all internal state.
        /// </summary>
        private readonly object mSolnotecSyncRoot = new object();

        /// <summary>
        /// Internal: Minimum value of the analog signal.
        /// </summary>
        private ushort mMin;

        /// <summary>
        /// Internal: Maximum value of the analog signal.
        /// </summary>
        private ushort mMax;

        /// <summary>
        /// Internal: Increment interval of the analog signal.
        /// </summary>
        private ushort mIncrementTimer;

        /// <summary>
        /// Internal: How long we wait before beginning the repeated ramp.
        /// </summary>
        private ushort mStartTimer;

        /// <summary>
        /// Internal: analog value (16-bit).
        /// </summary>
        private ushort mAnalog;

        /// <summary>
        /// Internal: timer that runs the hold and/or ramp loop.
        /// </summary>
        private Timer mTimer;

        /// <summary>
        /// Internal: sequence used to cancel timer callbacks that were queued
        /// before the current timer was stopped.
        /// </summary>
        private int mSequence;

        /// <summary>
        /// Internal: increments when "mAnalog" changes (under lock).
        /// </summary>
        private int mChangeSequence;

        /// <summary>
        /// Internal: last sequence dispatched to subscribers (under lock).
        /// </summary>
        private int mNotifiedSequence;

        /// <summary>
        /// Internal: non-zero while a notification dispatch loop is running.
        /// </summary>
        private int mDispatching;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <remarks>
        /// Initializes a new instance of the <see cref="SOLNOTECAnalog"/> class
        /// with defaults: Min 0, Max 100, a 100 millisecond increment timer
        /// and a 250 millisecond start timer.
        /// </remarks>
        public SOLNOTECAnalog()
        {
            // Initialize some defaults.
            Min = 0;
            // With the default Max of 100, Raise stops at 100 rather than at Crestron100Percent.
            Max = 100;
            incrementTimer = 100;
            startTimer = 250;
        }

        /// <summary>
        /// Minimum value for this analog.
        /// </summary>
        public ushort Min
        {
            // Read by the stepping code under the lock, but set without it.
            get { return mMin;  }
            set { mMin = value; }
        }

        /// <summary>
        /// Maximum value for this analog.
        /// </summary>
        public ushort Max
        {
            get { return mMax;  }
            set { mMax = value; }
        }

        /// <summary>
        /// Timer increment for this analog when raising or lowering.
        /// </summary>
        public ushort incrementTimer
        {
            get { return mIncrementTimer;  }
            set { mIncrementTimer = value; }
        }

        /// <summary>
        /// Start timer for this analog when raising or lowering.
        /// </summary>
        public ushort startTimer
        {
            get { return mStartTimer;  }
            set { mStartTimer = value; }
        }

        /// <summary>
        /// Safe property for the analog value (16-bit).
        /// </summary>
        /// <remarks>
        /// Setting the value stores it without raising "onAnalog".
        /// </remarks>
        public ushort uShortValue
        {
            get
            {
                lock (mSolnotecSyncRoot)
                {
                    return mAnalog;
                }
            }
            set
            {
                lock (mSolnotecSyncRoot)
                {
                    // Does not advance the change sequence, so no notification follows. The value
                    // is not clamped to Min and Max.
                    mAnalog = value;
                }
            }
        }

        /// <summary>
        /// Custom ToString() method to dump our control.
        /// </summary>
        /// <returns>
        /// String: Containing the values of our control.
        /// </returns>
        public override string ToString()
        {
            return string.Format("Instance: {0} = {1}", base.ToString(), uShortValue);
        }

        /// <summary>
        /// Raise(button press) will increment to "Max".
        /// </summary>
        /// <param name="press">
        /// Flag: Press or release button.
        /// </param>
        /// <returns>
        /// No return value but sets the value of the analog and begins
        /// ramping while the press holds.
        /// </returns>
        public void Raise(bool press)
        {
            // Handle the digital press or release.
            if (press)
            {
                ramp(true); // Step first then repeat on "mTimer"
                return;
            }
            // Stop procedure.
            Stop();
        }

        /// <summary>
        /// Lower(button press) will decrement the analog to "Min".
        /// </summary>
        /// <param name="press">
        /// Flag: Press or release button.
        /// </param>
        /// <returns>
        /// No return value but sets the value of the analog and begins
        /// ramping while the press holds.
        /// </returns>
        public void Lower(bool press)
        {
            // Handle the digital press or release.
            if (press)
            {
                ramp(false); // Step first then repeat on "mTimer"
                return;
            }
            // Stop procedure.
            Stop();
        }

        /// <summary>
        /// Set the analog value from an external source (like a feedback sig).
        /// </summary>
        /// <remarks>
        /// Stores the value and notifies "onAnalog" subscribers.
        /// </remarks>
        /// <param name="analog">New analog value.</param>
        public void updateAnalog(ushort analog)
        {
            lock (mSolnotecSyncRoot)
            {
                // Applied under the lock and dispatched after it is released, so handlers never
                // run while the lock is held.
                solnotecApply(analog);
            }
            solnotecDispatch();
        }

        /// <summary>
        /// Stop(): Called when the ramping increment needs to stop.
        /// </summary>
        /// <remarks>
        /// The timer can be restarted by pressing the Lower() or Raise() button
        /// again. Cancels any pending delayed start or repeating ramp timer
        /// and bumps the internal sequence so in-flight callbacks are ignored.
        /// The current "uShortValue", Min, Max and timer settings are left
        /// untouched so the caller can read the final state, adjust the limits,
        /// or press the button again to continue from where it stopped.
        /// </remarks>
        public void Stop()
        {
            lock (mSolnotecSyncRoot)
            {
                solnotecStopTimer();
            }
        }

        /// <summary>
        /// IDisposable: internal method for garbage collection and the Using
        /// { } procedure.
        /// </summary>
        public void Dispose()
        {
            // Only stops the timer. The value, limits and subscribers remain, and a later press
            // starts a new timer.
            Stop();
        }

        /// <summary>
        /// Ramp(value) to a specific target of the analog.
        /// </summary>
        /// <remarks>
        /// Stops any active ramp or hold and steps from the current value to
        /// the target over roughly two seconds, with at least 150 milliseconds
        /// between steps. When the target equals the current value it is
        /// applied at once and subscribers are notified.
        /// </remarks>
        /// <param name="target">
        /// Analog: value to ramp to.
        /// </param>
        public void Ramp(ushort target)
        {
            lock (mSolnotecSyncRoot)
            {
                solnotecStopTimer();
                var current = mAnalog;
                // An unchanged target still advances the change sequence, so subscribers are
                // notified once.
                if (target == current)
                {
                    solnotecApply(target);
                }
                else
                {
                    // Milliseconds per single-unit step, so the whole ramp takes about two
                    // seconds. The ushort operands are widened to int, so the subtraction cannot
                    // wrap. Example: 0 to 10 gives 200 ms per step and ten steps.
                    var duration = 2000.0 / Math.Abs(target - current);
                    var stepAmount = 1;
                    // Below 150 ms the interval is fixed at 150 and each tick moves several units.
                    // Example: a distance of 1000 gives 2 ms, so 75 units every 150 ms, about 13
                    // ticks.
                    if (duration < 150.0)
                    {
                        stepAmount = (int)Math.Round(150.0 / duration);
                        duration = 150.0;
                    }

                    // The callback carries this value. The next solnotecStopTimer increments
                    // mSequence, and after that the two differ.
                    var sequence = mSequence;
                    var raise = target > current;
                    // AutoReset keeps the timer firing until it is stopped. Elapsed runs on a
                    // thread-pool thread, not the caller's.
                    mTimer = new Timer(duration) { AutoReset = true };
                    mTimer.Elapsed += (o, a) => solnotecRampStep(sequence, raise, target, stepAmount);
                    mTimer.Start();
                    return;
                }
            }
            // Notify subscribers of the change.
            solnotecDispatch();
        }

        /// <summary>
        /// ToCrestron: Converts our percentage to 16-bit (0 to 65535).
        /// </summary>
        /// <remarks>
        /// Zero is always 0 percent, Crestron100Percent is always 100 percent.
        /// </remarks>
        /// <param name="percentage">
        /// Integer: Percentage of our control.
        /// </param>
        /// <returns>
        /// UShort: Analog value ready for the Crestron domain.
        /// </returns>
        public static ushort ToCrestron(int percentage)
        {
            // Check for zero.
            if (percentage <= 0)
            {
                return Crestron0Percent;
            }
            // Check for 100 percent.
            if (percentage >= 100)
            {
                return Crestron100Percent;
            }
            // Regular value.
            return (ushort)(percentage * Crestron1Percent);
        }

        /// <summary>
        /// FromCrestron(analog): Converts from 0 to 65535 value to 0 to
        /// 100 percent.
        /// </summary>
        /// <param name="analog">
        /// UShort: 0 to 65535.
        /// </param>
        /// <returns>UShort: 0 to 100.</returns>
        public static ushort FromCrestron(ushort analog)
        {
            // Crestron100Percent.
            if (analog == Crestron100Percent)
            {
                return 100;
            }
            // Round to nearest.
            return (ushort)((analog / (float)Crestron1Percent) + 0.5f);
        }

        /// <summary>
        /// Scale(value, inLow, inHigh, outLow, outHigh): Scale the input signal
        /// to the output range.
        /// </summary>
        /// <remarks>
        /// This is a linear interpolation. User must supply the input low and
        /// high ranges.
        /// </remarks>
        /// <param name="value">Short: Value to scale.</param>
        /// <param name="inLow">Short: Input low.</param>
        /// <param name="inHigh">Short: Input high.</param>
        /// <param name="outLow">Short: Output low.</param>
        /// <param name="outHigh">Short: Output high.</param>
        /// <returns>The scaled short value.</returns>
        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
        {
            // Avoid divide-by-zero.
            if (inHigh == inLow)
            {
                return outLow;
            }
            // Not clamped: values outside inLow..inHigh map outside outLow..outHigh. The cast
            // truncates toward zero. Example: 50 in 0..100 scaled to 0..1000 gives 500.
            return (short)(((value - inLow) / (float)(inHigh - inLow) * (outHigh - outLow)) + outLow);
        }

        /// <summary>
        /// Increment adds one step to the uShort value.
        /// </summary>
        /// <remarks>
        /// Helper function to increment a level by one step without passing
        /// "Max" (instead of using "uShortValue").
        /// </remarks>
        /// <param name="percentage">
        /// UShort: Value to increment.
        /// </param>
        /// <returns>UShort: The incremented value.</returns>
        public ushort IncrementCrestron(ushort percentage)
        {
            // Increment step without passing the Max.
            if (percentage < Max)
            {
                // Only the argument changes; the stored value and subscribers are untouched. A
                // value already above Max is returned as is.
                percentage++;
            }
            return percentage;
        }

        /// <summary>
        /// Decrement subtracts one step from the uShort value.
        /// </summary>
        /// <remarks>
        /// Helper function to decrement a level by one step without passing
        /// "Min" (instead of using "uShortValue").
        /// </remarks>
        /// <param name="percentage">
        /// UShort: Value to decrement.
        /// </param>
        /// <returns>UShort: The decremented value.</returns>
        public ushort DecrementCrestron(ushort percentage)
        {
            // Decrement step without passing the Min.
            if (percentage > Min)
            {
                // Only the argument changes. A value already below Min is returned as is.
                percentage--;
            }
            return percentage;
        }

        /// <summary>
        /// ramp: Step once and start the press-and-hold repeat.
        /// </summary>
        /// <remarks>
        /// Steps immediately on press; unless the limit is reached, the repeat
        /// begins after "startTimer" milliseconds and runs until released.
        /// </remarks>
        /// <param name="raise">True to ramp toward "Max", else toward "Min".</param>
        private void ramp(bool raise)
        {
            lock (mSolnotecSyncRoot)
            {
                solnotecStopTimer();
                // The repeat is armed only while the limit is not yet reached. A press at the
                // limit notifies once and does nothing more.
                if (solnotecStepOnce(raise))
                {
                    var sequence = mSequence;
                    // A System.Timers.Timer rejects an interval of zero, so a startTimer of 0
                    // becomes 1 ms.
                    mTimer = new Timer(Math.Max((int)startTimer, 1)) { AutoReset = false };
                    mTimer.Elapsed += (o, elapsed) => beginRepeatingRamp(sequence, raise);
                    mTimer.Start();
                }
            }
            // Notify subscribers of the change.
            solnotecDispatch();
        }

        /// <summary>
        /// solnotecStepOnce: Single click of the raise or lower button.
        /// </summary>
        /// <remarks>Caller must already hold "mSolnotecSyncRoot".</remarks>
        /// <param name="raise">If true we raise, else we lower.</param>
        /// <returns>True while the limit has not been reached.</returns>
        private bool solnotecStepOnce(bool raise)
        {
            var current = mAnalog;
            ushort target;
            // A value above Max, for example one set through uShortValue, is pulled down to Max on
            // the first raise. Likewise a value below Min is pulled up to Min on the first lower.
            if (raise)
            {
                target = current < Max ? (ushort)(current + 1) : Max;
            }
            else
            {
                target = current > Min ? (ushort)(current - 1) : Min;
            }
            solnotecApply(target);
            // True only if a further step in the same direction could still change the value. When
            // Min equals Max no repeat ever starts.
            return raise ? target < Max : target > Min;
        }

        /// <summary>
        /// solnotecApply: Store the new value and advance the change sequence.
        /// </summary>
        /// <param name="value">Target value (caller clamps to Min/Max when needed).</param>
        private void solnotecApply(ushort value)
        {
            // Every call counts as a change, even when the value is the same, and leads to a
            // notification.
            mAnalog = value;
            mChangeSequence++;
        }

        /// <summary>
        /// solnotecStopTimer: Cancel the timer and invalidate queued callbacks.
        /// </summary>
        /// <remarks>Caller must already hold "mSolnotecSyncRoot".</remarks>
        private void solnotecStopTimer()
        {
            // Incremented even when no timer exists. A System.Timers.Timer can still raise Elapsed
            // after Stop or Dispose, and callbacks holding the old value can then be told apart.
            mSequence++;
            if (mTimer == null)
            {
                return;
            }
            mTimer.Stop();
            mTimer.Dispose();
            mTimer = null;
        }

        /// <summary>
        /// solnotecDispatch: Invoke "onAnalog" for pending changes (outside the
        /// sync root lock).
        /// </summary>
        /// <remarks>
        /// Single dispatcher thread at a time; subscribers see values in change
        /// order. Coalesces to the latest value when the timer outpaces the
        /// handler, and checks again after releasing the dispatcher so a change
        /// made meanwhile is not lost.
        /// </remarks>
        private void solnotecDispatch()
        {
            // Only one thread runs the delivery loop. A thread that loses the exchange returns
            // because the running dispatcher will pick up its change. The recheck after release
            // covers a change made just as that dispatcher was leaving.
            while (true)
            {
                // Only one thread dispatches at a time.
                if (System.Threading.Interlocked.CompareExchange(ref mDispatching, 1, 0) != 0)
                {
                    return;
                }
                // Create a safe-loop for tracking change events.
                try
                {
                    while (true)
                    {
                        ushort value;
                        lock (mSolnotecSyncRoot)
                        {
                            if (mChangeSequence == mNotifiedSequence)
                            {
                                break;
                            }
                            // Marking before the call coalesces changes: if several steps happen
                            // while one handler runs, only the latest value is delivered next.
                            mNotifiedSequence = mChangeSequence;
                            value = mAnalog;
                        }
                        try
                        {
                            // Called outside the lock so a slow handler does not hold up timer
                            // steps or other callers. A handler that calls updateAnalog re-enters
                            // this method and loses the exchange, and this loop then delivers that
                            // value.
                            onAnalog?.Invoke(value);
                        }
                        catch (Exception ex)
                        {
                            onException?.Invoke("onAnalog handler failed", ex);
                        }
                    }
                }
                finally
                {
                    System.Threading.Volatile.Write(ref mDispatching, 0);
                }
                // Check for a change that arrived after the loop saw none.
                lock (mSolnotecSyncRoot)
                {
                    if (mChangeSequence == mNotifiedSequence)
                    {
                        break;
                    }
                }
            }
        }
    }
}
