// Stand-in for Android (Android.Bluetooth, .Hardware, .Util, .Provider, .Graphics, .Widget,
// Android.Resource, and the Android.Runtime / Android.Net namespaces the app imports): the phone's
// Bluetooth adapter, accelerometer, log, system settings, typefaces and text views.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Host;

namespace Android.Bluetooth
{
    public enum State
    {
        Off = 10,
        TurningOn = 11,
        On = 12,
        TurningOff = 13,
    }

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        BluetoothAdapter() { }

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        /// <summary>The phone's Bluetooth name.</summary>
        public string Name { get; internal set; } = Environment.MachineName;
        public State State { get; internal set; } = State.On;

        /// <summary>Switches Bluetooth on (Phone.BluetoothChanged tells the host).</summary>
        public bool Enable() { Phone.SetBluetooth(true); return true; }
    }

    public sealed class BluetoothManager : Java.Lang.Object
    {
        internal BluetoothManager() { }

        public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;
    }
}

namespace Android.Hardware
{
    public enum SensorType
    {
        Accelerometer = 1,
    }

    public enum SensorDelay
    {
        Fastest = 0,
        Game = 1,
        Ui = 2,
        Normal = 3,
    }

    public enum SensorStatus
    {
        Unreliable = 0,
        AccuracyLow = 1,
        AccuracyMedium = 2,
        AccuracyHigh = 3,
    }

    public sealed class Sensor : Java.Lang.Object
    {
        internal Sensor(SensorType type, string name)
        {
            Type = type;
            Name = name;
        }

        public SensorType Type { get; }
        public string Name { get; }
    }

    public sealed class SensorEvent : Java.Lang.Object
    {
        internal SensorEvent(Sensor sensor, float[] values)
        {
            Sensor = sensor;
            Values = values;
            Timestamp = Environment.TickCount64 * 1000000;
            Accuracy = SensorStatus.AccuracyHigh;
        }

        public Sensor Sensor { get; }
        /// <summary>For the accelerometer: x, y, z in m/s², gravity included.</summary>
        public IList<float> Values { get; }
        /// <summary>Nanoseconds since boot.</summary>
        public long Timestamp { get; }
        public SensorStatus Accuracy { get; }
    }

    public interface ISensorEventListener
    {
        void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy);
        void OnSensorChanged(SensorEvent e);
    }

    /// <summary>Keeps the listeners registered for each sensor and hands them the samples the host feeds (Phone.FeedAccelerometer).</summary>
    public sealed class SensorManager : Java.Lang.Object
    {
        readonly Sensor accelerometer = new Sensor(SensorType.Accelerometer, "Accelerometer");
        readonly List<(ISensorEventListener Listener, Sensor Sensor)> listeners = new List<(ISensorEventListener, Sensor)>();

        internal SensorManager() { }

        public Sensor GetDefaultSensor(SensorType type) => type == SensorType.Accelerometer ? accelerometer : null;

        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay rate)
        {
            if (sensor == null)
                return false;
            lock (listeners)
                if (!listeners.Contains((listener, sensor)))
                    listeners.Add((listener, sensor));
            return true;
        }

        public void UnregisterListener(ISensorEventListener listener)
        {
            lock (listeners)
                listeners.RemoveAll(l => l.Listener == listener);
        }

        /// <summary>On the main thread: one sample to each listener of the sensor.</summary>
        internal int Deliver(SensorType type, float[] values)
        {
            var sensor = GetDefaultSensor(type);
            List<ISensorEventListener> to;
            lock (listeners)
                to = listeners.FindAll(l => l.Sensor == sensor).ConvertAll(l => l.Listener);
            foreach (var l in to)
                l.OnSensorChanged(new SensorEvent(sensor, (float[])values.Clone()));
            return to.Count;
        }
    }
}

namespace Android.Util
{
    /// <summary>Android's log (logcat), handed on to the app's Serilog log.</summary>
    public static class Log
    {
        public static int Debug(string tag, string msg) => Write(Serilog.Events.LogEventLevel.Debug, tag, msg);
        public static int Info(string tag, string msg) => Write(Serilog.Events.LogEventLevel.Information, tag, msg);
        public static int Error(string tag, string msg) => Write(Serilog.Events.LogEventLevel.Error, tag, msg);

        static int Write(Serilog.Events.LogEventLevel level, string tag, string msg)
        {
            Serilog.Log.Write(level, "{Tag}: {Message}", tag, msg);
            return msg?.Length ?? 0;
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        /// <summary>The phone's system settings; the host fills them through Phone.SystemSettings.</summary>
        public static class System
        {
            public static string GetString(ContentResolver resolver, string name)
            {
                lock (resolver.SystemSettings)
                    return resolver.SystemSettings.TryGetValue(name, out var v) ? v : null;
            }
        }
    }
}

namespace Android.Graphics
{
    /// <summary>A font named by its asset path; nothing is drawn here, so the font file is not read.</summary>
    public sealed class Typeface : Java.Lang.Object
    {
        Typeface(string assetPath) { AssetPath = assetPath; }

        public string AssetPath { get; }

        public static Typeface CreateFromAsset(AssetManager mgr, string path) => new Typeface(path);
    }
}

namespace Android.Widget
{
    public class TextView : Java.Lang.Object
    {
        public TextView(Context context) { }

        public Android.Graphics.Typeface Typeface { get; set; }
    }
}

namespace Android
{
    /// <summary>Android's own resource ids.</summary>
    public static class Resource
    {
        public static class Drawable
        {
            public const int IcMediaPause = 17301539;
        }
    }
}

namespace Android.Runtime
{
    // Imported by the app without using a type from it.
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute { }
}

namespace Android.Net
{
    // Imported by the app without using a type from it.
    public sealed class ConnectivityManager : Java.Lang.Object { }
}
