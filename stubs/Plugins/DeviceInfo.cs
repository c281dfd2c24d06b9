// Stands in for Plugin.DeviceInfo: this machine's name and OS version, reported as the Android device the app runs on.
using System;

namespace Plugin.DeviceInfo.Abstractions
{
    public enum Platform { Android }
}

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static DeviceInfoImplementation Current { get; } = new DeviceInfoImplementation();
    }

    public class DeviceInfoImplementation
    {
        public string Model => Environment.MachineName;
        public string Version => Environment.OSVersion.Version.ToString();
        public Version VersionNumber => Environment.OSVersion.Version;
        public Abstractions.Platform Platform => Abstractions.Platform.Android;
    }
}
