// Stand-in for Android (Android.OS): bundles, binders, the main looper, the clock, the build version
// and wake locks.
using System;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public interface IBinder { }

    public class Binder : Java.Lang.Object, IBinder { }

    /// <summary>The main looper: callbacks given it run on the phone's main thread (see Phone).</summary>
    public sealed class Looper : Java.Lang.Object
    {
        Looper() { }

        public static Looper MainLooper { get; } = new Looper();
    }

    public static class SystemClock
    {
        /// <summary>Milliseconds since boot, sleep included.</summary>
        public static long ElapsedRealtime() => Environment.TickCount64;
    }

    public enum BuildVersionCodes
    {
        NMr1 = 25,
        O = 26,
        OMr1 = 27,
        P = 28,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The phone's API level; the host may set it (above NMr1 the app uses a foreground service).</summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.P;
        }
    }

    [Flags]
    public enum WakeLockFlags
    {
        Partial = 1,
    }

    public sealed class PowerManager : Java.Lang.Object
    {
        internal PowerManager() { }

        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock(tag);

        /// <summary>A reference-counted wake lock, as Android's default.</summary>
        public sealed class WakeLock : Java.Lang.Object
        {
            readonly string tag;
            int count;

            internal WakeLock(string tag) { this.tag = tag; }

            public bool IsHeld { get { lock (this) return count > 0; } }

            public void Acquire() { lock (this) count++; }

            public void Release()
            {
                lock (this)
                {
                    if (count == 0)
                        throw new Java.Lang.RuntimeException("WakeLock under-locked " + tag);
                    count--;
                }
            }
        }
    }
}
