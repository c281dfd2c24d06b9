// Stand-in for the Plugin.BLE contracts (the Bluetooth LE radio's API): only the members the app calls.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts
{
    public enum ScanMode
    {
        LowPower,
        Balanced,
        LowLatency
    }

    public interface IBluetoothLE
    {
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
        BluetoothState State { get; }
        bool IsAvailable { get; }
        bool IsOn { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        bool IsScanning { get; }
        /// <summary>Scan length in ms, read when a scan starts.</summary>
        int ScanTimeout { get; set; }
        ScanMode ScanMode { get; set; }
        IList<IDevice> ConnectedDevices { get; }

        /// <summary>Completes when the scan ends (timeout, stop or cancel); returns at once if a scan is running.</summary>
        Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        int Rssi { get; }
        DeviceState State { get; }
        IList<AdvertisementRecord> AdvertisementRecords { get; }
        Task<IList<IService>> GetServicesAsync(CancellationToken cancellationToken = default);
        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Guid Id { get; }
        /// <summary>The last value read or notified.</summary>
        byte[] Value { get; }
        string StringValue { get; }
        Task<byte[]> ReadAsync(CancellationToken cancellationToken = default);
        /// <summary>True once the peripheral has taken the write; false if it could not be written.</summary>
        Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
    }
}
