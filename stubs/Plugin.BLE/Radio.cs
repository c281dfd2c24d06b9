// Stand-in for the phone's Bluetooth LE radio (Plugin.BLE's IBluetoothLE and IAdapter). It sees the simulated
// peripherals that SimulatedRadio puts in range: scans report the advertising ones, connects reach the ones in
// range, and a peripheral that leaves range, resets or loses the radio drops its connection.
using System;
using System.Collections.Generic;
using System.Linq;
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
        BluetoothState state = BluetoothState.On;

        public BluetoothLE()
        {
            Radio = new Adapter(this);
        }

        public event EventHandler<BluetoothStateChangedArgs> StateChanged;
        public BluetoothState State { get { lock (Plugin.BLE.Adapter.Sync) return state; } }
        /// <summary>
        /// Always true in this stub. In Plugin.BLE it is false when the radio's state is
        /// Unavailable. Here the state only ever becomes On or Off, so it would be true either way.
        /// </summary>
        public bool IsAvailable => true;
        public bool IsOn => State == BluetoothState.On;
        public IAdapter Adapter => Radio;
        internal Adapter Radio { get; }

        internal void Switch(bool on)
        {
            var newState = on ? BluetoothState.On : BluetoothState.Off;
            BluetoothState oldState;
            lock (Plugin.BLE.Adapter.Sync)
            {
                oldState = state;
                if (oldState == newState)
                {
                    return;
                }
                state = newState;
            }
            Plugin.BLE.Adapter.Raise(StateChanged, this, new BluetoothStateChangedArgs(oldState, newState));
            if (!on)
            {
                Radio.RadioOff();
            }
        }
    }

    internal class Adapter : IAdapter
    {
        /// <summary>One lock for the radio and every simulated peripheral; no event is raised while it is held.</summary>
        internal static readonly object Sync = new object();
        const int AdvertisingIntervalMs = 200;
        const int ConnectStepMs = 150;
        const int ConnectGiveUpMs = 30000;

        readonly BluetoothLE radio;
        readonly List<SimulatedDevice> devices = new List<SimulatedDevice>();
        readonly List<IDevice> connected = new List<IDevice>();
        Scan scan;

        class Scan
        {
            public Guid[] Uuids;
            public Func<IDevice, bool> Filter;
            public readonly HashSet<SimulatedDevice> Seen = new HashSet<SimulatedDevice>();
            public readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            public Timer Timer;
            public CancellationTokenRegistration Registration;
        }

        public Adapter(BluetoothLE radio)
        {
            this.radio = radio;
        }

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        public bool IsScanning { get { lock (Sync) return scan != null; } }
        public int ScanTimeout { get; set; } = 10000;
        /// <summary>
        /// This stub never reads the mode, so it has no effect on how soon devices are reported.
        /// Plugin.BLE passes it to the platform's scanner.
        /// </summary>
        public ScanMode ScanMode { get; set; } = ScanMode.LowPower;
        public IList<IDevice> ConnectedDevices { get { lock (Sync) return new List<IDevice>(connected); } }

        bool On => radio.State == BluetoothState.On;

        public Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            if (SimulatedRadio.ScanRefusal != null)
            {
                return Task.FromException(new System.Security.SecurityException(SimulatedRadio.ScanRefusal));
            }
            var s = new Scan { Uuids = serviceUuids, Filter = deviceFilter };
            lock (Sync)
            {
                if (scan != null || !On)
                {
                    return Task.CompletedTask;
                }
                scan = s;
                s.Timer = new Timer(_ => EndScan(s), null, Math.Max(ScanTimeout, 0), Timeout.Infinite);
            }
            s.Registration = cancellationToken.Register(() => EndScan(s));
            Task.Run(async () =>
            {
                await Task.Delay(AdvertisingIntervalMs);
                foreach (var d in Known())
                {
                    Offer(s, d);
                }
            });
            return s.Done.Task;
        }

        public Task StopScanningForDevicesAsync()
        {
            Scan s;
            lock (Sync)
            {
                s = scan;
            }
            if (s != null)
            {
                EndScan(s);
            }
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            await Connect(device.Id, device.Name, cancellationToken);
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            return await Connect(deviceGuid, null, cancellationToken);
        }

        public async Task DisconnectDeviceAsync(IDevice device)
        {
            await Task.Delay(50);
            if (device is SimulatedDevice d)
            {
                Drop(d, false, null);
            }
        }

        /// <summary>
        /// Keeps trying until the device is in range and connects, the token is cancelled (TaskCanceledException)
        /// or 30 s pass (DeviceConnectionException), as a phone's connect attempt does. An already connected
        /// device is returned as it is. Either way DeviceConnected is raised before the task completes.
        /// </summary>
        async Task<SimulatedDevice> Connect(Guid id, string name, CancellationToken cancellationToken)
        {
            var giveUp = DateTime.UtcNow.AddMilliseconds(ConnectGiveUpMs);
            while (true)
            {
                await Task.Delay(ConnectStepMs, cancellationToken);
                SimulatedDevice found;
                lock (Sync)
                {
                    if (!On)
                    {
                        throw new DeviceConnectionException(id, name, "Bluetooth is off");
                    }
                    found = devices.FirstOrDefault(d => d.Id == id);
                    if (found != null && found.State != DeviceState.Connected)
                    {
                        if (found.Present && found.Connectable)
                        {
                            found.Open();
                            connected.Add(found);
                        }
                        else
                        {
                            found = null;
                        }
                    }
                }
                if (found != null)
                {
                    Raise(DeviceConnected, this, new DeviceEventArgs { Device = found });
                    return found;
                }
                if (DateTime.UtcNow > giveUp)
                {
                    throw new DeviceConnectionException(id, name, "The device did not answer");
                }
            }
        }

        /// <summary>Called by the peripherals whenever they come into range, leave it or reset.</summary>
        internal void Refresh(SimulatedDevice device)
        {
            bool lost;
            Scan s;
            lock (Sync)
            {
                if (!devices.Contains(device))
                {
                    devices.Add(device);
                }
                lost = !device.Present && device.State == DeviceState.Connected;
                s = scan;
            }
            if (lost)
            {
                Drop(device, true, "The device is no longer reachable");
            }
            else if (s != null)
            {
                Offer(s, device);
            }
        }

        internal void Forget()
        {
            foreach (var d in Known())
            {
                Drop(d, true, "The device is no longer reachable");
            }
            lock (Sync)
            {
                devices.Clear();
            }
        }

        internal void RadioOff()
        {
            StopScanningForDevicesAsync();
            foreach (var d in Known())
            {
                Drop(d, true, "Bluetooth turned off");
            }
        }

        List<SimulatedDevice> Known()
        {
            lock (Sync)
            {
                return devices.ToList();
            }
        }

        void Drop(SimulatedDevice device, bool lost, string reason)
        {
            Scan s;
            lock (Sync)
            {
                if (device.State != DeviceState.Connected)
                {
                    return;
                }
                device.Close();
                connected.Remove(device);
                s = scan;
            }
            if (lost)
            {
                Raise(DeviceConnectionLost, this, new DeviceErrorEventArgs { Device = device, ErrorMessage = reason });
            }
            else
            {
                Raise(DeviceDisconnected, this, new DeviceEventArgs { Device = device });
            }
            if (s != null)
            {
                Offer(s, device);
            }
        }

        /// <summary>Reports the device to the scan if it advertises a wanted service and was not reported in this scan.</summary>
        void Offer(Scan s, SimulatedDevice device)
        {
            lock (Sync)
            {
                if (scan != s || !On || !device.Present || device.State == DeviceState.Connected || s.Seen.Contains(device))
                {
                    return;
                }
                if (s.Uuids != null && s.Uuids.Length > 0 && !device.AdvertisedServices.Intersect(s.Uuids).Any())
                {
                    return;
                }
            }
            if (s.Filter != null && !s.Filter(device))
            {
                return;
            }
            lock (Sync)
            {
                if (scan != s || !s.Seen.Add(device))
                {
                    return;
                }
            }
            var args = new DeviceEventArgs { Device = device };
            var mainThread = SimulatedRadio.MainThread;
            if (mainThread != null)
            {
                mainThread(() => Raise(DeviceDiscovered, this, args));
            }
            else
            {
                Raise(DeviceDiscovered, this, args);
            }
        }

        void EndScan(Scan s)
        {
            lock (Sync)
            {
                if (scan != s)
                {
                    return;
                }
                scan = null;
            }
            s.Timer?.Dispose();
            s.Registration.Unregister();
            s.Done.TrySetResult(true);
        }

        /// <summary>Calls each handler in turn; a handler that throws is reported and the others still run.</summary>
        internal static void Raise<T>(EventHandler<T> handlers, object sender, T args)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (EventHandler<T> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(sender, args);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Plugin.BLE stand-in: a " + typeof(T).Name + " handler threw: " + ex);
                }
            }
        }
    }
}
