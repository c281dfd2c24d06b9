// Stand-in for the Plugin.BLE value types, event arguments, extensions and exceptions (the Bluetooth LE
// radio's API): only the members the app calls.
using System;
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions
{
    public enum BluetoothState
    {
        Unknown,
        Unavailable,
        Unauthorized,
        TurningOn,
        On,
        TurningOff,
        Off
    }

    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected,
        Limited
    }

    public enum AdvertisementRecordType
    {
        ManufacturerSpecificData = 0xFF
    }

    public struct ConnectParameters
    {
    }

    public class AdvertisementRecord
    {
        public AdvertisementRecord(AdvertisementRecordType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public AdvertisementRecordType Type { get; }
        public byte[] Data { get; }
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public string ErrorMessage { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }

    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothStateChangedArgs(BluetoothState oldState, BluetoothState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public BluetoothState OldState { get; }
        public BluetoothState NewState { get; }
    }
}

namespace Plugin.BLE.Abstractions.Extensions
{
    public static class GuidExtension
    {
        /// <summary>A 16-bit (or 32-bit) assigned number as a full UUID on the Bluetooth base UUID.</summary>
        public static Guid UuidFromPartial(this int partial)
        {
            return Guid.Parse(((uint)partial).ToString("x8") + "-0000-1000-8000-00805f9b34fb");
        }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    /// <summary>A connection could not be made (radio off, device never came into range).</summary>
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
        }

        public Guid DeviceId { get; }
        public string DeviceName { get; }
    }

    /// <summary>A characteristic could not be read (not connected, or not readable).</summary>
    public class CharacteristicReadException : Exception
    {
        public CharacteristicReadException(string message) : base(message)
        {
        }
    }
}
