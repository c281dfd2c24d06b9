// Stand-in for Android (Android.Content, .Content.PM, .Content.Res): contexts, intents, components,
// service connections, the package manager (read from the app's AndroidManifest.xml) and assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string SensorService = "sensor";

        public ContentResolver ContentResolver => ContentResolver.Instance;
        public PackageManager PackageManager => PackageManager.Instance;
        public string PackageName => PackageManager.Instance.Manifest.PackageName;
        public AssetManager Assets => AssetManager.Instance;
        public Looper MainLooper => Looper.MainLooper;

        /// <summary>The phone's system service of that name (one object each), or null for an unknown name.</summary>
        public Java.Lang.Object GetSystemService(string name) => Phone.GetSystemService(name);

        /// <summary>Asks the phone to start the service: created (constructor, OnCreate) if need be, then OnStartCommand, on the main thread.</summary>
        public ComponentName StartService(Intent service) => Phone.StartService(service);

        /// <summary>Asks the phone to bind the service: OnBind, then the connection's OnServiceConnected, on the main thread.</summary>
        public bool BindService(Intent service, IServiceConnection conn, Bind flags) => Phone.BindService(service, conn, flags);
    }

    public class ContextWrapper : Context { }

    /// <summary>Holds the system settings (Android.Provider.Settings.System); the host fills them through Phone.SystemSettings.</summary>
    public sealed class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();
        internal readonly Dictionary<string, string> SystemSettings = new Dictionary<string, string>();

        ContentResolver() { }
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        /// <summary>
        /// The package context is ignored in this stub, and two components compare equal by class
        /// alone; Android's ComponentName also compares the package name.
        /// </summary>
        public ComponentName(Context pkg, Java.Lang.Class cls) { Type = cls.Type; }

        internal ComponentName(System.Type type) { Type = type; }

        public string ClassName => Type.FullName;
        internal System.Type Type { get; }

        public override bool Equals(object o) => o is ComponentName c && c.Type == Type;
        public override int GetHashCode() => Type.GetHashCode();
        public override string ToString() => ClassName;
    }

    public class Intent : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Extras = new Dictionary<string, object>();

        internal Intent() { }

        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, System.Type type) { Component = new ComponentName(type); }

        internal Intent(Intent o)
        {
            Action = o.Action;
            Type = o.Type;
            Component = o.Component;
            Extras = new Dictionary<string, object>(o.Extras);
        }

        public string Action { get; private set; }
        /// <summary>
        /// No code in this stub sets Type, so it is always null and never tells two intents apart
        /// in FilterEquals; Android sets it through SetType.
        /// </summary>
        public string Type { get; }
        public ComponentName Component { get; private set; }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent PutExtra(string name, string value) { Extras[name] = value; return this; }

        public string GetStringExtra(string name) => Extras.TryGetValue(name, out var v) ? v as string : null;

        /// <summary>Android's Intent.filterEquals: same action, type and component (extras do not count).</summary>
        internal bool FilterEquals(Intent o) => o.Action == Action && o.Type == Type && Equals(o.Component, Component);

        public override string ToString() => "Intent { act=" + Action + " cmp=" + Component + " extras=" + string.Join(",", Extras.Keys) + " }";
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    [Flags]
    public enum Bind
    {
        None = 0,
        AutoCreate = 1,
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }

        public int Which { get; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum PackageInfoFlags
    {
        None = 0,
    }

    public sealed class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
    }

    /// <summary>Knows one installed package: the app, as its AndroidManifest.xml (Phone.ManifestPath) describes it.</summary>
    public sealed class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        PackageInfo manifest;

        PackageManager() { }

        internal PackageInfo Manifest
        {
            get
            {
                if (manifest == null)
                {
                    var root = XDocument.Load(Phone.ManifestPath).Root;
                    manifest = new PackageInfo
                    {
                        PackageName = (string)root.Attribute("package"),
                        VersionName = (string)root.Attribute(AndroidNs + "versionName"),
                        VersionCode = int.Parse((string)root.Attribute(AndroidNs + "versionCode") ?? "0"),
                    };
                }
                return manifest;
            }
        }

        /// <summary>
        /// In this stub any name other than the app's own throws NameNotFoundException, unlike
        /// Android, where every installed package, system ones included, is found.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != Manifest.PackageName)
                throw new NameNotFoundException(packageName);
            return Manifest;
        }

        public class NameNotFoundException : System.Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>The app's assets (fonts); nothing is drawn here, so they are only named.</summary>
    public sealed class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();

        AssetManager() { }
    }
}
