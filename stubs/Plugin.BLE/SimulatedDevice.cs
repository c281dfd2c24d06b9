// Stand-in for a Bluetooth LE peripheral as the phone's radio sees it (Plugin.BLE's IDevice, IService and
// ICharacteristic): the base of the simulated devices. Each device is one object for its whole life; each
// connection gets fresh service and characteristic objects, which go dead when it ends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    public abstract class SimulatedDevice : IDevice
    {
        DeviceState state;
        int connection;
        List<GattService> services;
        Task queue = Task.CompletedTask;
        readonly object queueLock = new object();

        internal SimulatedDevice(Guid id, string name, int rssi, Guid[] advertisedServices, IList<AdvertisementRecord> advertisementRecords)
        {
            Id = id;
            Name = name;
            Rssi = rssi;
            AdvertisedServices = advertisedServices;
            AdvertisementRecords = advertisementRecords;
        }

        public Guid Id { get; }
        public string Name { get; }
        public int Rssi { get; }
        public DeviceState State { get { lock (Adapter.Sync) return state; } }
        public IList<AdvertisementRecord> AdvertisementRecords { get; }
        internal Guid[] AdvertisedServices { get; }

        /// <summary>In range and powered in this role (read under Adapter.Sync).</summary>
        internal abstract bool Present { get; }
        internal virtual bool Connectable => true;
        /// <summary>Put in range by the host (read under Adapter.Sync).</summary>
        internal bool InRange { get; private set; }

        /// <summary>The host puts it in or out of range; false if it already was so.</summary>
        public virtual bool SetInRange(bool inRange)
        {
            lock (Adapter.Sync)
            {
                if (InRange == inRange)
                {
                    return false;
                }
                InRange = inRange;
            }
            Radio.Refresh(this);
            return true;
        }

        /// <summary>
        /// The cancellation token is ignored and the result comes at once from the services built
        /// when the connection opened, whereas Plugin.BLE runs a GATT service discovery on the
        /// device that the token can cancel.
        /// </summary>
        public Task<IList<IService>> GetServicesAsync(CancellationToken cancellationToken = default)
        {
            lock (Adapter.Sync)
            {
                return Task.FromResult<IList<IService>>(services == null ? new List<IService>() : services.ToList<IService>());
            }
        }

        /// <summary>
        /// The token is ignored here too, and no discovery runs: the id is looked up in the
        /// services built when the connection opened.
        /// </summary>
        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
        {
            lock (Adapter.Sync)
            {
                return Task.FromResult<IService>(services?.FirstOrDefault(s => s.Id == id));
            }
        }

        public override string ToString() => Name ?? Id.ToString();

        // The rest runs under Adapter.Sync unless said otherwise.

        /// <summary>The services of a new connection.</summary>
        internal abstract IEnumerable<GattService> CreateServices();
        internal virtual byte[] OnRead(GattCharacteristic characteristic) => new byte[0];
        internal virtual void OnWrite(GattCharacteristic characteristic, byte[] data) { }
        internal virtual void OnConnectionClosed() { }

        internal void Open()
        {
            state = DeviceState.Connected;
            connection++;
            services = CreateServices().ToList();
        }

        internal void Close()
        {
            state = DeviceState.Disconnected;
            connection++;
            services = null;
            OnConnectionClosed();
        }

        internal bool IsLive(GattCharacteristic characteristic) => state == DeviceState.Connected && characteristic.Connection == connection;

        internal GattService Service(Guid id, params GattCharacteristic[] characteristics) => new GattService(id, characteristics);

        internal GattCharacteristic Characteristic(Guid id, bool read = false, bool write = false, bool notify = false) =>
            new GattCharacteristic(this, connection, id, read, write, notify);

        /// <summary>The characteristic of the current connection, or null.</summary>
        internal GattCharacteristic Find(Guid id) => services?.SelectMany(s => s.Characteristics).FirstOrDefault(c => c.Id == id);

        /// <summary>Queues a notification; it reaches the app if notifications are still on when its turn comes.</summary>
        internal void Notify(Guid characteristicId, byte[] data)
        {
            var characteristic = Find(characteristicId);
            if (characteristic != null)
            {
                Post(() =>
                {
                    Deliver(characteristic, data);
                    return Task.CompletedTask;
                });
            }
        }

        /// <summary>Runs work after all earlier work of this device, off the caller's thread (lock not held).</summary>
        internal void Post(Func<Task> work)
        {
            lock (queueLock)
            {
                queue = queue.ContinueWith(async _ =>
                {
                    try
                    {
                        await work();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Plugin.BLE stand-in: " + this + ": " + ex);
                    }
                }, TaskScheduler.Default).Unwrap();
            }
        }

        /// <summary>Raises ValueUpdated now (called from posted work, lock not held).</summary>
        internal static void Deliver(GattCharacteristic characteristic, byte[] data)
        {
            lock (Adapter.Sync)
            {
                if (!characteristic.Notifying || !characteristic.Device.IsLive(characteristic))
                {
                    return;
                }
            }
            characteristic.Updated(data);
        }

        /// <summary>Runs work later on the thread pool (lock not held), e.g. a reset after the write that caused it.</summary>
        internal static void After(int milliseconds, Action work)
        {
            Task.Delay(milliseconds).ContinueWith(_ =>
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Plugin.BLE stand-in: " + ex);
                }
            }, TaskScheduler.Default);
        }

        internal static Adapter Radio => SimulatedRadio.Radio;
    }

    internal class GattService : IService
    {
        internal GattService(Guid id, GattCharacteristic[] characteristics)
        {
            Id = id;
            Characteristics = characteristics;
        }

        public Guid Id { get; }
        internal GattCharacteristic[] Characteristics { get; }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            return Task.FromResult<ICharacteristic>(Characteristics.FirstOrDefault(c => c.Id == id));
        }
    }

    internal class GattCharacteristic : ICharacteristic
    {
        readonly bool canRead, canWrite, canNotify;
        volatile byte[] value;

        internal GattCharacteristic(SimulatedDevice device, int connection, Guid id, bool read, bool write, bool notify)
        {
            Device = device;
            Connection = connection;
            Id = id;
            canRead = read;
            canWrite = write;
            canNotify = notify;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        public Guid Id { get; }
        public byte[] Value => value;
        public string StringValue => value == null ? "" : Encoding.UTF8.GetString(value);
        internal SimulatedDevice Device { get; }
        internal int Connection { get; }
        internal bool Notifying { get; private set; }

        /// <summary>
        /// The token is ignored and the read completes synchronously, unlike Plugin.BLE, whose read
        /// goes out to the peripheral and can be cancelled while it is pending.
        /// </summary>
        public Task<byte[]> ReadAsync(CancellationToken cancellationToken = default)
        {
            byte[] data;
            lock (Adapter.Sync)
            {
                if (!canRead)
                {
                    throw new CharacteristicReadException("The characteristic cannot be read");
                }
                if (!Device.IsLive(this))
                {
                    throw new CharacteristicReadException("The device is not connected");
                }
                data = Device.OnRead(this);
            }
            value = data;
            return Task.FromResult((byte[])data.Clone());
        }

        /// <summary>The peripheral takes the write before this returns; false if it cannot be written.</summary>
        public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            // The token is ignored here as well, whereas Plugin.BLE can cancel a write that is
            // still pending.
            lock (Adapter.Sync)
            {
                if (!canWrite || !Device.IsLive(this))
                {
                    return Task.FromResult(false);
                }
                Device.OnWrite(this, (byte[])data.Clone());
            }
            return Task.FromResult(true);
        }

        public Task StartUpdatesAsync()
        {
            lock (Adapter.Sync)
            {
                if (!canNotify)
                {
                    throw new InvalidOperationException("The characteristic does not notify");
                }
                if (!Device.IsLive(this))
                {
                    throw new InvalidOperationException("The device is not connected");
                }
                Notifying = true;
            }
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync()
        {
            lock (Adapter.Sync)
            {
                Notifying = false;
            }
            return Task.CompletedTask;
        }

        internal void Updated(byte[] data)
        {
            value = data;
            Adapter.Raise(ValueUpdated, this, new CharacteristicUpdatedEventArgs(this));
        }
    }
}
