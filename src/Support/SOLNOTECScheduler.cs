/*
 * Fires named events at their scheduled local times from a single one-shot System.Threading.Timer.
 * Events are kept sorted by time in loadedEvents, and scheduleStart copies the future ones into
 * remainingEvents, which scheduleExec drains as they come due. The timer is re-armed after each
 * change through scheduleSet and never waits more than 30 seconds, so distant events are reached
 * by repeated short waits. List and flag access happens under syncRoot while handlers run outside
 * it; a generation counter, bumped by clear, reset, start and dispose, lets a timer callback
 * already in flight notice that the schedule changed under it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    #region Scheduler

    public class SOLNOTECScheduler : IDisposable
    {
        #region Public Properties

        public Action<string>                   onConsole;
        public Action<string, Exception>  onException;
        public Action<DateTime>           onEventTriggered;
        public Action<SOLNOTECScheduleEvent> onEventFired;

        #endregion // Public Properties

        #region Constructor

        public SOLNOTECScheduler()
        {
        }

        #endregion // Constructor

        #region Timing Constants

        /// <summary>
        /// Upper bound for one timer wait; e.g. an event 10 minutes ahead is reached after about 20
        /// wake-ups, each re-measuring the remaining time against DateTime.Now.
        /// </summary>
        static readonly TimeSpan MaximumWait = TimeSpan.FromSeconds(30);
        /// <summary>
        /// An event found due more than 2 minutes after its time is dropped with a log line instead
        /// of fired.
        /// </summary>
        static readonly TimeSpan StaleEventCutoff = TimeSpan.FromMinutes(2);

        #endregion // Timing Constants

        #region Event Lists

        readonly object syncRoot = new object();
        readonly List<SOLNOTECScheduleEvent> loadedEvents = new List<SOLNOTECScheduleEvent>();  // Loaded events (all events)
        readonly List<SOLNOTECScheduleEvent> remainingEvents = new List<SOLNOTECScheduleEvent>();  // Remaining events (subset of loadedEvents)
        /// <summary>
        /// Created by the first scheduleStart and disposed by Dispose; it is armed with no period,
        /// so every tick must be re-armed explicitly.
        /// </summary>
        Timer timer = null;                      // Timer instance
        bool isRunning = false;                      // True when scheduler is running
        bool isDisposed = false;                      // True when scheduler has been disposed
        int generation = 0;                           // Run generation, increments at every reset boundary so stale timer callbacks detect it

        #endregion // Event Lists

        #region API: scheduleClear

        /// <summary>
        /// Stops firing: the timer is parked and isRunning cleared, so later scheduleEvent calls
        /// only load events until scheduleStart runs again.
        /// </summary>
        public void scheduleClear()
        {
            onConsole?.Invoke("[SOLNOTECScheduler.scheduleClear] IN");
            lock (syncRoot)
            {
                loadedEvents.Clear();
                remainingEvents.Clear();
                isRunning = false;
                generation++;
                timer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        #endregion // API: scheduleClear

        #region API: scheduleReset

        /// <summary>
        /// Empties both lists but leaves isRunning as it is; scheduleSet then finds remainingEvents
        /// empty and parks the timer, and events added afterwards while running are armed by
        /// scheduleEvent.
        /// </summary>
        public void scheduleReset()
        {
            onConsole?.Invoke("[SOLNOTECScheduler.scheduleReset] IN");
            try
            {
                lock (syncRoot)
                {
                    if (isDisposed) return;

                    loadedEvents.Clear();
                    remainingEvents.Clear();
                    generation++;

                    scheduleSet();
                }
            }
            catch (Exception e) { onException?.Invoke("[SOLNOTECScheduler.scheduleReset]", e); }
        }

        #endregion // API: scheduleReset

        #region API: scheduleEvent

        /// <summary>
        /// Every event goes into loadedEvents, even a past one, so a later scheduleStart
        /// reconsiders it. Only while running and only if still in the future is it also queued in
        /// remainingEvents and the timer re-armed, which matters when it becomes the new earliest
        /// event.
        /// </summary>
        public void scheduleEvent(string name, DateTime datetime)
        {
            onConsole?.Invoke($"[SOLNOTECScheduler.scheduleEvent] Adding event '{name}' ({datetime})");
            try
            {
                lock (syncRoot)
                {
                    if (isDisposed) return;

                    var scheduled = new SOLNOTECScheduleEvent { name = name, datetime = datetime };

                    insertSorted(loadedEvents, scheduled);

                    if (!isRunning) return;

                    if (datetime <= DateTime.Now)
                    {
                        onConsole?.Invoke($"[SOLNOTECScheduler.scheduleEvent] Event '{name}' is in the past, skipping");
                        return;
                    }

                    insertSorted(remainingEvents, scheduled);
                    scheduleSet();
                }
            }
            catch (Exception e) { onException?.Invoke("[SOLNOTECScheduler.scheduleEvent]", e); }
        }

        #endregion // API: scheduleEvent

        #region API: scheduleStart

        /// <summary>
        /// Rebuilds remainingEvents from loadedEvents on each call, so a repeated call restarts
        /// from the full loaded set; e.g. events at 09:00, 12:00 and 18:00 with a start at 10:30
        /// give two queued and one skipped. loadedEvents is sorted, so the copy stays sorted.
        /// </summary>
        public void scheduleStart()
        {
            try
            {
                lock (syncRoot)
                {
                    if (isDisposed) return;

                    generation++;
                    remainingEvents.Clear();

                    int skipped = 0;
                    DateTime now = DateTime.Now;

                    foreach (var e in loadedEvents)
                    {
                        if (e.datetime > now)
                            remainingEvents.Add(e);
                        else
                            skipped++;
                    }

                    onConsole?.Invoke($"[SOLNOTECScheduler.scheduleStart] Scheduled {remainingEvents.Count} events (skipped {skipped} past)");

                    isRunning = true;

                    if (timer == null)
                        timer = new Timer(scheduleExec, null, Timeout.Infinite, Timeout.Infinite);

                    scheduleSet();
                }
            }
            catch (Exception e) { onException?.Invoke("[SOLNOTECScheduler.scheduleStart]", e); }
        }

        #endregion // API: scheduleStart

        #region API: Dispose

        /// <summary>
        /// A second call returns at once. Afterwards reset, scheduleEvent and scheduleStart return
        /// without effect, and the generation bump stops a callback in flight from firing more
        /// events or re-arming.
        /// </summary>
        public void Dispose()
        {
            try
            {
                onConsole?.Invoke("[SOLNOTECScheduler.Dispose] Disposing...");

                lock (syncRoot)
                {
                    if (isDisposed) return;

                    isDisposed = true;
                    isRunning = false;

                    generation++;

                    timer?.Dispose();
                    timer = null;
                }
            }
            catch (Exception) { }
        }

        #endregion // API: Dispose

        // Fire-engine internals

        #region scheduleSet (arms the next timer tick)

        // syncRoot must be held on entry.
        void scheduleSet()
        {
            if (timer == null) return;

            if (remainingEvents.Count == 0)
            {
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                onConsole?.Invoke("[SOLNOTECScheduler.scheduleSet] No upcoming events, idling");
                return;
            }

            // Example: a head event 45 seconds away is clamped to a 30-second wait; one already
            // past gives zero, which runs the callback at once.
            var delta = remainingEvents[0].datetime - DateTime.Now;
            if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;
            if (delta > MaximumWait) delta = MaximumWait;
            timer.Change(delta, Timeout.InfiniteTimeSpan);
        }

        #endregion // scheduleSet

        #region scheduleExec (timer callback)

        /// <summary>
        /// Under the lock it removes every event whose time has passed, in time order, keeping
        /// those within the stale cutoff; it fires them after releasing the lock so handlers do not
        /// hold up other threads' calls. If a handler or another thread clears, resets, restarts or
        /// disposes, the generation no longer matches, the rest of this batch is abandoned and
        /// re-arming is left to that call.
        /// </summary>
        void scheduleExec(object _)
        {
            try
            {
                List<SOLNOTECScheduleEvent> due = null;
                int gen;

                lock (syncRoot)
                {
                    if (isDisposed || !isRunning) return;

                    gen = generation;
                    DateTime now = DateTime.Now;

                    while (remainingEvents.Count > 0 && remainingEvents[0].datetime <= now)
                    {
                        var e = remainingEvents[0];
                        remainingEvents.RemoveAt(0);

                        if (now - e.datetime > StaleEventCutoff)
                            onConsole?.Invoke($"[SOLNOTECScheduler.scheduleExec] Skipping stale event '{e.name}' ({e.datetime})");
                        else
                            (due ?? (due = new List<SOLNOTECScheduleEvent>())).Add(e);
                    }
                }

                if (due != null)
                    foreach (var e in due)
                    {
                        // gen is compared outside the lock, hence the volatile read of the field.
                        if (gen != Volatile.Read(ref generation)) break;
                        firePulse(e);
                    }

                lock (syncRoot)
                    if (!isDisposed && isRunning && gen == generation)
                        scheduleSet();
            }
            catch (Exception e) { onException?.Invoke("[SOLNOTECScheduler.scheduleExec]", e); }
        }

        #endregion // scheduleExec

        #region scheduleFire (single event)

        /// <summary>
        /// Each handler is guarded on its own, so an exception in onEventTriggered is reported and
        /// onEventFired still runs.
        /// </summary>
        void firePulse(SOLNOTECScheduleEvent scheduled)
        {
            onConsole?.Invoke($"[SOLNOTECScheduler.scheduleFire] Event '{scheduled.name}' ({scheduled.datetime})");

            var t = scheduled.datetime;

            // The time passed on is cut to the whole minute with the same Kind; e.g. 14:05:37.250
            // becomes 14:05:00.
            try { onEventTriggered?.Invoke(new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, t.Kind)); }
            catch (Exception e) { onException?.Invoke("[SOLNOTECScheduler.scheduleFire] onEventTriggered: " + scheduled.name, e); }

            try { onEventFired?.Invoke(scheduled); }
            catch (Exception e) { onException?.Invoke("[SOLNOTECScheduler.scheduleFire] onEventFired: " + scheduled.name, e); }
        }

        #endregion // scheduleFire

        #region insertSorted (helper)

        /// <summary>
        /// Scans back from the end and inserts after any equal time, so same-time events keep
        /// insertion order; events added in ascending order are appended with no scan.
        /// </summary>
        static void insertSorted(List<SOLNOTECScheduleEvent> list, SOLNOTECScheduleEvent scheduled)
        {
            int i = list.Count;
            while (i > 0 && list[i - 1].datetime > scheduled.datetime) i--;
            list.Insert(i, scheduled);
        }

        #endregion // insertSorted
    }

    #endregion // Scheduler
}
