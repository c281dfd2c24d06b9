// Stand-in for the phone's Bluetooth LE radio (Plugin.BLE's IBluetoothLE and IAdapter): a radio that is
// on and has nothing in range. Scans find nothing, connects never succeed.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    internal class BluetoothLE : IBluetoothLE
    {
        public event EventHandler<BluetoothStateChangedArgs> StateChanged;
        public BluetoothState State => BluetoothState.On;
        public bool IsAvailable => true;
        public bool IsOn => State == BluetoothState.On;
        public IAdapter Adapter { get; } = new Adapter();
    }

    internal class Adapter : IAdapter
    {
        CancellationTokenSource scan;

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        public bool IsScanning => scan != null;
        public int ScanTimeout { get; set; } = 10000;
        public ScanMode ScanMode { get; set; } = ScanMode.LowPower;
        public IList<IDevice> ConnectedDevices => new List<IDevice>();

        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (Interlocked.CompareExchange(ref scan, cts, null) != null)
            {
                return;
            }
            try
            {
                await Task.Delay(ScanTimeout, cts.Token);
            }
            catch (TaskCanceledException)
            {
            }
            finally
            {
                Interlocked.CompareExchange(ref scan, null, cts);
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            scan?.Cancel();
            return Task.CompletedTask;
        }

        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            throw new DeviceConnectionException(device.Id, device.Name, "Device not in range");
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            // Nothing answers: the attempt runs until cancelled or until the radio gives up.
            await Task.Delay(30000, cancellationToken);
            throw new DeviceConnectionException(deviceGuid, null, "Device not in range");
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            return Task.CompletedTask;
        }
    }
}
