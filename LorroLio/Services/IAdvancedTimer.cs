/*
 * Timer contract: InitTimer takes the interval, handler and auto-reset choice; Start/StopTimer
 * toggle it, and the properties expose enabled state, interval and TimeLeft.
 */
using System;

namespace LorroLio.Services
{
    public interface IAdvancedTimer
    {
        void InitTimer(int interval, EventHandler e, bool autoReset);
        void StartTimer();
        void StopTimer();
        bool IsTimerEnabled { get; }
        int Interval { get; set; }
        double TimeLeft { get; }
    }
}
