using System;
using System.Timers;

/*=============================================================================
  Module    : SOLNOTECAnalogRamp.cs
  Purpose   : Timer callbacks of SOLNOTECAnalog: the press-and-hold repeat and
              the Ramp(target) steps.
-------------------------------------------------------------------------------
  Both run on timer threads, take the internal lock, ignore callbacks of a
  timer that was stopped meanwhile ("sequence" no longer current) and notify
  subscribers outside the lock.
=============================================================================*/
namespace SOLNOTEC.Support
{
    /// <summary>
    /// Signature of the "onAnalog" event: the new analog value.
    /// </summary>
    /// <param name="value">New analog value (16-bit).</param>
    public delegate void SOLNOTECAnalogChanged(ushort value);

    public partial class SOLNOTECAnalog
    {
        /// <summary>
        /// beginRepeatingRamp: The button is still held after "startTimer"
        /// milliseconds, so step again every "incrementTimer" milliseconds.
        /// </summary>
        /// <remarks>
        /// Replaces the one-shot start timer with a repeating timer that stops
        /// itself when the limit is reached.
        /// </remarks>
        /// <param name="sequence">Sequence of the start timer.</param>
        /// <param name="raise">True to ramp toward "Max", else toward "Min".</param>
        private void beginRepeatingRamp(int sequence, bool raise)
        {
            // A callback queued before its timer was stopped or replaced finds "mSequence" moved
            // on and must not step a newer sequence.
            lock (mSolnotecSyncRoot)
            {
                if (sequence != mSequence)
                {
                    return;
                }
                solnotecStopTimer();
                // A false result means no further step is possible; in that case no repeating
                // timer is created and only the single step is dispatched.
                if (solnotecStepOnce(raise))
                {
                    // Captured after the start timer is stopped, so repeat callbacks are checked
                    // against the sequence current from here on.
                    var repeat = mSequence;
                    // System.Timers.Timer rejects an interval of zero or less, so an
                    // "incrementTimer" of 0 becomes 1 ms.
                    mTimer = new Timer(Math.Max((int)incrementTimer, 1)) { AutoReset = true };
                    mTimer.Elapsed += (o, elapsed) =>
                    {
                        lock (mSolnotecSyncRoot)
                        {
                            if (repeat != mSequence)
                            {
                                return;
                            }
                            if (!solnotecStepOnce(raise))
                            {
                                solnotecStopTimer();
                            }
                        }
                        // Notify subscribers of the change.
                        solnotecDispatch();
                    };
                    mTimer.Start();
                }
            }
            // Notify subscribers of the change.
            solnotecDispatch();
        }

        /// <summary>
        /// solnotecRampStep: One step of Ramp(target).
        /// </summary>
        /// <remarks>
        /// Moves the value by "stepAmount" toward "target" without passing it
        /// and stops the timer on arrival.
        /// </remarks>
        /// <param name="sequence">Sequence of the ramp timer.</param>
        /// <param name="raise">True when the target is above the start value.</param>
        /// <param name="target">Analog: value to ramp to.</param>
        /// <param name="stepAmount">Amount to move on each step.</param>
        private void solnotecRampStep(int sequence, bool raise, ushort target, int stepAmount)
        {
            lock (mSolnotecSyncRoot)
            {
                if (sequence != mSequence)
                {
                    return;
                }
                // Int arithmetic clamps to the target before narrowing to ushort. With 990, step
                // 25 and target 1000 the result is 1000; with 10, step 25 and target 0 it is
                // max(-15, 0) = 0 rather than a wrapped value.
                var next = raise ? Math.Min(mAnalog + stepAmount, target) : Math.Max(mAnalog - stepAmount, target);
                solnotecApply((ushort)next);
                // Only an exact landing on the target ends the ramp, and the clamp above
                // guarantees one.
                if (next == target)
                {
                    solnotecStopTimer();
                }
            }
            // Notify subscribers of the change.
            solnotecDispatch();
        }
    }
}
