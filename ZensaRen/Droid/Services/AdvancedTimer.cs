/*
 * Wraps a System.Timers.Timer with a Stopwatch so it can report the time until the next tick; the
 * Dependency attribute registers it with DependencyService as IAdvancedTimer.
 */
using System;
using System.Diagnostics;
using LorroLio.Services;
using Xamarin.Forms;
using ZensaRen.Droid.Services;

[assembly: Dependency(typeof(AdvancedTimer))]
namespace ZensaRen.Droid.Services
{
    /// <summary>
    /// A timer in milliseconds; TimeLeft counts down from the last start.
    /// </summary>
    public class AdvancedTimer : IAdvancedTimer
    {
        private readonly System.Timers.Timer timer = new System.Timers.Timer();
        private readonly Stopwatch sinceStart = new Stopwatch();

        public void InitTimer(int interval, EventHandler e, bool autoReset)
        {
            timer.Interval = interval;
            timer.AutoReset = autoReset;
            // Each call adds another handler; ticks run on a pool thread, not the UI thread.
            timer.Elapsed += (sender, args) =>
            {
                // A repeating timer restarts the countdown for its next period; a one-shot timer
                // has stopped, so its countdown clears.
                if (timer.AutoReset)
                    sinceStart.Restart();
                else
                    sinceStart.Reset();
                e(sender, args);
            };
        }

        public void StartTimer()
        {
            sinceStart.Restart();
            timer.Start();
        }

        public void StopTimer()
        {
            timer.Stop();
            sinceStart.Reset();
        }

        public bool IsTimerEnabled => timer.Enabled;

        public int Interval
        {
            get => (int)timer.Interval;
            set => timer.Interval = value;
        }

        /// <summary>
        /// Example: an interval of 1000 and 300 ms since start give 700; Max keeps the result from
        /// going negative.
        /// </summary>
        public double TimeLeft => timer.Enabled ? Math.Max(0, timer.Interval - sinceStart.Elapsed.TotalMilliseconds) : 0;
    }
}
