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

        static readonly TimeSpan MaximumWait = TimeSpan.FromSeconds(30);
        static readonly TimeSpan StaleEventCutoff = TimeSpan.FromMinutes(2);

        #endregion // Timing Constants

        #region Event Lists

        readonly object bok = new object();
        readonly List<SOLNOTECScheduleEvent> bol = new List<SOLNOTECScheduleEvent>();  // Loaded events (all events)
        readonly List<SOLNOTECScheduleEvent> bom = new List<SOLNOTECScheduleEvent>();  // Remaining events (subset of bol)
        Timer bon = null;                      // Timer instance
        bool boo = false;                      // True when scheduler is running
        bool bop = false;                      // True when scheduler has been disposed
        int boq = 0;                           // Run generation, increments at every reset boundary so stale timer callbacks detect it

        #endregion // Event Lists

        #region API: scheduleClear

        public void scheduleClear()
        {
            onConsole?.Invoke("[SOLNOTECScheduler.scheduleClear] IN");
            lock (bok)
            {
                bol.Clear();
                bom.Clear();
                boo = false;
                boq++;
                bon?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        #endregion // API: scheduleClear

        #region API: scheduleReset

        public void scheduleReset()
        {
            onConsole?.Invoke("[SOLNOTECScheduler.scheduleReset] IN");
            try
            {
                lock (bok)
                {
                    if (bop) return;

                    bol.Clear();
                    bom.Clear();
                    boq++;

                    scheduleSet();
                }
            }
            catch (Exception e) { onException?.Invoke("[SOLNOTECScheduler.scheduleReset]", e); }
        }

        #endregion // API: scheduleReset

        #region API: scheduleEvent

        public void scheduleEvent(string name, DateTime datetime)
        {
            onConsole?.Invoke($"[SOLNOTECScheduler.scheduleEvent] Adding event '{name}' ({datetime})");
            try
            {
                lock (bok)
                {
                    if (bop) return;

                    var b = new SOLNOTECScheduleEvent { name = name, datetime = datetime };

                    insertSorted(bol, b);

                    if (!boo) return;

                    if (datetime <= DateTime.Now)
                    {
                        onConsole?.Invoke($"[SOLNOTECScheduler.scheduleEvent] Event '{name}' is in the past, skipping");
                        return;
                    }

                    insertSorted(bom, b);
                    scheduleSet();
                }
            }
            catch (Exception e) { onException?.Invoke("[SOLNOTECScheduler.scheduleEvent]", e); }
        }

        #endregion // API: scheduleEvent

        #region API: scheduleStart

        public void scheduleStart()
        {
            try
            {
                lock (bok)
                {
                    if (bop) return;

                    boq++;
                    bom.Clear();

                    int nb = 0;
                    DateTime now = DateTime.Now;

                    foreach (var e in bol)
                    {
                        if (e.datetime > now)
                            bom.Add(e);
                        else
                            nb++;
                    }

                    onConsole?.Invoke($"[SOLNOTECScheduler.scheduleStart] Scheduled {bom.Count} events (skipped {nb} past)");

                    boo = true;

                    if (bon == null)
                        bon = new Timer(scheduleExec, null, Timeout.Infinite, Timeout.Infinite);

                    scheduleSet();
                }
            }
            catch (Exception e) { onException?.Invoke("[SOLNOTECScheduler.scheduleStart]", e); }
        }

        #endregion // API: scheduleStart

        #region API: Dispose

        public void Dispose()
        {
            try
            {
                onConsole?.Invoke("[SOLNOTECScheduler.Dispose] Disposing...");

                lock (bok)
                {
                    if (bop) return;

                    bop = true;
                    boo = false;

                    boq++;

                    bon?.Dispose();
                    bon = null;
                }
            }
            catch (Exception) { }
        }

        #endregion // API: Dispose

        // Fire-engine internals

        #region scheduleSet (arms the next timer tick)

        // bok must be held on entry.
        void scheduleSet()
        {
            if (bon == null) return;

            if (bom.Count == 0)
            {
                bon.Change(Timeout.Infinite, Timeout.Infinite);
                onConsole?.Invoke("[SOLNOTECScheduler.scheduleSet] No upcoming events, idling");
                return;
            }

            var delta = bom[0].datetime - DateTime.Now;
            if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;
            if (delta > MaximumWait) delta = MaximumWait;
            bon.Change(delta, Timeout.InfiniteTimeSpan);
        }

        #endregion // scheduleSet

        #region scheduleExec (timer callback)

        void scheduleExec(object _)
        {
            try
            {
                List<SOLNOTECScheduleEvent> due = null;
                int gen;

                lock (bok)
                {
                    if (bop || !boo) return;

                    gen = boq;
                    DateTime now = DateTime.Now;

                    while (bom.Count > 0 && bom[0].datetime <= now)
                    {
                        var e = bom[0];
                        bom.RemoveAt(0);

                        if (now - e.datetime > StaleEventCutoff)
                            onConsole?.Invoke($"[SOLNOTECScheduler.scheduleExec] Skipping stale event '{e.name}' ({e.datetime})");
                        else
                            (due ?? (due = new List<SOLNOTECScheduleEvent>())).Add(e);
                    }
                }

                if (due != null)
                    foreach (var e in due)
                    {
                        if (gen != Volatile.Read(ref boq)) break;
                        firePulse(e);
                    }

                lock (bok)
                    if (!bop && boo && gen == boq)
                        scheduleSet();
            }
            catch (Exception e) { onException?.Invoke("[SOLNOTECScheduler.scheduleExec]", e); }
        }

        #endregion // scheduleExec

        #region scheduleFire (single event)

        void firePulse(SOLNOTECScheduleEvent x)
        {
            onConsole?.Invoke($"[SOLNOTECScheduler.scheduleFire] Event '{x.name}' ({x.datetime})");

            var t = x.datetime;

            try { onEventTriggered?.Invoke(new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, t.Kind)); }
            catch (Exception e) { onException?.Invoke("[SOLNOTECScheduler.scheduleFire] onEventTriggered: " + x.name, e); }

            try { onEventFired?.Invoke(x); }
            catch (Exception e) { onException?.Invoke("[SOLNOTECScheduler.scheduleFire] onEventFired: " + x.name, e); }
        }

        #endregion // scheduleFire

        #region insertSorted (helper)

        static void insertSorted(List<SOLNOTECScheduleEvent> list, SOLNOTECScheduleEvent x)
        {
            int i = list.Count;
            while (i > 0 && list[i - 1].datetime > x.datetime) i--;
            list.Insert(i, x);
        }

        #endregion // insertSorted
    }

    #endregion // Scheduler
}
