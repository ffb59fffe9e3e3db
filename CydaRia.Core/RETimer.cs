/*
 * Extends the framework timer with three additions: a master switch that gates Start, handler
 * registration that one call can undo, and a countdown mode. In countdown mode the timer fires
 * every tick interval and runs the tick handler. Once the overall interval has passed, it runs the
 * main handler and stops. AsTickingTimer must be called before StartTickingTimer, and the overall
 * interval counts from StartTickingTimer.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace CydaRia.Core
{
    public class RETimer : System.Timers.Timer
    {
        public RETimer() : base()
        {
            masterEnabled = true;
            tickTimerInterval = 0;
        }

        public bool AutoRestartFlag
        {
            get { return autoRestartFlag; }
            set { autoRestartFlag = value; }
        }

        /// <summary>
        /// This hides the base event, so handlers added here are not attached to the base timer;
        /// AddElapsed attaches them.
        /// </summary>
        [Obsolete]
        new public event ElapsedEventHandler Elapsed;

        public void MasterStart()
        {
            masterEnabled = true;
            this.Enabled = true;
            this.Start();
        }

        public void MasterStop()
        {
            masterEnabled = false;
            this.Enabled = false;
            this.Stop();
        }

        /// <summary>
        /// This hides Start rather than overriding it, so a call through a Timer reference skips
        /// the master check.
        /// </summary>
        new public void Start()
        {
            if (masterEnabled)
                base.Start();
        }

        public void AddElapsed(ElapsedEventHandler newHandler)
        {
            base.Elapsed += newHandler;
            delegates.Add(newHandler);
        }

        public void ClearElapsedEvents()
        {
            foreach (ElapsedEventHandler item in delegates)
            {
                base.Elapsed -= item;
            }
            delegates.Clear();

        }

        public void AsTickingTimer(long timer_interval, long tick_interval, ElapsedEventHandler maintimer_handler, ElapsedEventHandler tick_handler)
        {
            this.Interval           = tick_interval;
            this.tickTimerInterval  = timer_interval;
            this.tickingTimerElapsedHandler = maintimer_handler;
            this.tickingTimerTickHandler    = tick_handler;
            // The tick handler is added first, so on the final tick it runs before the main
            // handler.
            this.AddElapsed(tick_handler);
            this.AddElapsed(tickElapsedHandler);
        }

        public bool StartTickingTimer(long timer_interval)
        {
            tickTimerInterval = timer_interval;
            return StartTickingTimer();
        }
        /// <summary>
        /// Returns false without starting when no positive interval is set. It returns true even
        /// when the master switch blocked the start. With 5000 ms in total and 1000 ms ticks, the
        /// main handler runs on the first tick after five seconds have passed.
        /// </summary>
        public bool StartTickingTimer()
        {
            bool result = false;
            if (tickTimerInterval > 0)
            {
                tickTimerExpiration = DateTime.Now.AddMilliseconds(tickTimerInterval).Ticks;
                this.Start();
                result = true;
            }
            return result;
        }

        private void tickElapsedHandler(object sender, ElapsedEventArgs e)
        {
            if (DateTime.Now.Ticks > tickTimerExpiration)
            {
                tickingTimerElapsedHandler.Invoke(sender, e);
                this.Stop();
            }
        }

        private bool masterEnabled;
        private double      tickTimerInterval;
        private long        tickTimerExpiration;
        private System.Timers.ElapsedEventHandler tickingTimerElapsedHandler;
        private System.Timers.ElapsedEventHandler tickingTimerTickHandler;

        private List<ElapsedEventHandler> delegates = new List<ElapsedEventHandler>();
        private bool autoRestartFlag = true;
    }
}
