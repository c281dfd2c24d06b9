// Stand-in for the accelerometer tag ("Norderio..."), a Bluetooth LE device in the car. It advertises the
// accelerometer service and an iBeacon frame, and speaks what NorderioExternalDeviceManager implements:
//   FFFA: FFAA notifies 17-byte frames about twice a second, FFAB takes management commands;
//   180A: firmware revision (2A26), hardware id (2A27) and serial number (2A25) as UTF-8;
//   00001530-...: writing [01 04] to 00001532-... resets the tag into its DFU bootloader (SimulatedBootloader).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Extensions;

namespace Plugin.BLE
{
    internal sealed class SimulatedTag : SimulatedDevice, IDisposable
    {
        /// <summary>The revision is this prefix and a 4-digit build: the app reads the build at index 16.</summary>
        internal const string RevisionPrefix = "Norderio Tag FW ";
        internal static readonly Guid AccelService = 0xFFFA.UuidFromPartial();
        internal static readonly Guid AccelChar = 0xFFAA.UuidFromPartial();
        internal static readonly Guid MgmtChar = 0xFFAB.UuidFromPartial();
        internal static readonly Guid DeviceInfoService = 0x180A.UuidFromPartial();
        internal static readonly Guid FirmwareRevisionChar = 0x2A26.UuidFromPartial();
        internal static readonly Guid HardwareIdChar = 0x2A27.UuidFromPartial();
        internal static readonly Guid SerialNumberChar = 0x2A25.UuidFromPartial();
        internal static readonly Guid DfuService = Guid.Parse("00001530-1212-efde-1523-785feabcd123");
        internal static readonly Guid DfuTriggerChar = Guid.Parse("00001532-1212-efde-1523-785feabcd123");
        static readonly Guid BeaconUuid = Guid.Parse("AAAA3730-3A9A-11E3-AA6E-0800200C9A66");

        const int FrameMs = 500;
        const int FramesPerAverage = 10;
        const short One = 2048;           // 1.0 in the Q5.11 orientation matrix
        const double HighG = 2.0;         // a shock from this many g sets the high-g bit
        const byte Orientated = 0x01, Average = 0x02, Ignition = 0x04, HighGBit = 0x80;
        static readonly short[] Identity = { One, 0, 0, 0, One, 0, 0, 0, One };

        enum Mode { Application, Resetting, Bootloader }

        readonly Timer timer;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly List<double[]> recent = new List<double[]>();
        Mode mode;
        bool ignition;
        double shock;
        short[] matrix = Identity;

        public SimulatedTag(string name, Guid id, string firmwareRevision)
            : base(id, name, -58, new[] { AccelService }, new[] { BeaconRecord(name) })
        {
            FirmwareRevision = firmwareRevision;
            Bootloader = new SimulatedBootloader(this, SimulatedRadio.IdFor(name, 1));
            timer = new Timer(_ => Tick(), null, FrameMs, FrameMs);
        }

        internal SimulatedBootloader Bootloader { get; }
        internal string FirmwareRevision { get; private set; }
        internal override bool Present => InRange && mode == Mode.Application;
        internal bool BootloaderPresent => InRange && mode == Mode.Bootloader;

        public override bool SetInRange(bool inRange)
        {
            if (!base.SetInRange(inRange))
            {
                return false;
            }
            Radio.Refresh(Bootloader);
            return true;
        }

        public void Dispose() => timer.Dispose();

        internal void SetIgnition(bool on)
        {
            lock (Adapter.Sync)
            {
                ignition = on;
            }
        }

        internal void Shock(double g)
        {
            lock (Adapter.Sync)
            {
                shock = g;
            }
        }

        internal override IEnumerable<GattService> CreateServices() => new[]
        {
            Service(AccelService, Characteristic(AccelChar, notify: true), Characteristic(MgmtChar, write: true)),
            Service(DeviceInfoService, Characteristic(FirmwareRevisionChar, read: true), Characteristic(HardwareIdChar, read: true), Characteristic(SerialNumberChar, read: true)),
            Service(DfuService, Characteristic(DfuTriggerChar, write: true))
        };

        internal override byte[] OnRead(GattCharacteristic characteristic)
        {
            var mac = Id.ToString("N").Substring(20).ToUpperInvariant();
            string text = characteristic.Id == FirmwareRevisionChar ? FirmwareRevision
                : characteristic.Id == HardwareIdChar ? "HW-" + mac
                : characteristic.Id == SerialNumberChar ? (Convert.ToUInt64(mac, 16) % 100000000).ToString("D8")
                : "";
            return Encoding.UTF8.GetBytes(text);
        }

        internal override void OnWrite(GattCharacteristic characteristic, byte[] data)
        {
            if (characteristic.Id == MgmtChar && data.Length > 0)
            {
                // [01 + nine Int16 LE]: the rotation applied to accelerometer and gyro (rows forward, sideways,
                // earth; 2048 = 1.0). [03 ..] is the keep-alive ping, [04 nn] the accelerometer range: the frames
                // are always sent at the ±16 g full scale the app decodes. Other commands are ignored.
                if (data[0] == 0x01 && data.Length == 19)
                {
                    matrix = Enumerable.Range(0, 9).Select(i => BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(1 + 2 * i))).ToArray();
                }
            }
            else if (characteristic.Id == DfuTriggerChar && data.SequenceEqual(new byte[] { 0x01, 0x04 }))
            {
                After(100, EnterBootloader);
            }
        }

        /// <summary>The reset: the link drops, the bootloader advertises as "DfuTarg" under its own address.</summary>
        void EnterBootloader()
        {
            lock (Adapter.Sync)
            {
                mode = Mode.Resetting;
            }
            Radio.Refresh(this);
            After(1500, () =>
            {
                lock (Adapter.Sync)
                {
                    mode = Mode.Bootloader;
                }
                Radio.Refresh(Bootloader);
            });
        }

        /// <summary>The bootloader's reset after activation (null: the old firmware stays): back under the old name and Id.</summary>
        internal void LeaveBootloader(string newFirmwareRevision)
        {
            lock (Adapter.Sync)
            {
                mode = Mode.Resetting;
                FirmwareRevision = newFirmwareRevision ?? FirmwareRevision;
                matrix = Identity;
                recent.Clear();
                clock.Restart();
            }
            Radio.Refresh(Bootloader);
            After(1000, () =>
            {
                lock (Adapter.Sync)
                {
                    mode = Mode.Application;
                }
                Radio.Refresh(this);
            });
        }

        /// <summary>One frame (and every tenth time an average frame) while the app has notifications on.</summary>
        void Tick()
        {
            var frames = new List<byte[]>();
            lock (Adapter.Sync)
            {
                var g = shock;
                shock = 0;
                if (!Present || State != DeviceState.Connected || Find(AccelChar)?.Notifying != true)
                {
                    return;
                }
                // The tag lies flat: gravity on its Z axis, plus the shock along X. Gyro: no turning.
                var accel = Rotate(new[] { g, 0, 1.0 });
                var gyro = new double[3];
                var ticks = (int)(clock.ElapsedMilliseconds / 10) + 1; // 10 ms units
                byte flags = (byte)((matrix.SequenceEqual(Identity) ? 0 : Orientated) | (ignition ? Ignition : 0));
                frames.Add(Frame(ticks, (byte)(flags | (Math.Abs(g) >= HighG ? HighGBit : 0)), accel, gyro));
                recent.Add(accel);
                if (recent.Count == FramesPerAverage)
                {
                    var mean = Enumerable.Range(0, 3).Select(i => recent.Average(a => a[i])).ToArray();
                    frames.Add(Frame(ticks, (byte)(flags | Average), mean, gyro));
                    recent.Clear();
                }
                foreach (var frame in frames)
                {
                    Notify(AccelChar, frame);
                }
            }
        }

        double[] Rotate(double[] v) =>
            Enumerable.Range(0, 3).Select(row => Enumerable.Range(0, 3).Sum(col => matrix[3 * row + col] * v[col]) / One).ToArray();

        /// <summary>Int32 ticks, flags, accel X Y Z (32767 = 16 g), gyro X Y Z (32767 = 245 °/s), little-endian.</summary>
        static byte[] Frame(int ticks, byte flags, double[] accel, double[] gyro)
        {
            var frame = new byte[17];
            BinaryPrimitives.WriteInt32LittleEndian(frame, ticks);
            frame[4] = flags;
            for (int i = 0; i < 3; i++)
            {
                BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(5 + 2 * i), Scale(accel[i], 16));
                BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(11 + 2 * i), Scale(gyro[i], 245));
            }
            return frame;
        }

        static short Scale(double value, double fullScale) => (short)Math.Clamp(Math.Round(value / fullScale * 32767), short.MinValue, short.MaxValue);

        /// <summary>
        /// The iBeacon identity the app derives from the tag's name (LocationService.ReConfigureBeacons/EnteredRegion):
        /// a name "Norderio_N" shorter than 12 characters gets its own UUID ending in N as 8 hex digits; otherwise
        /// the common UUID, with major and minor from a name "X_MAJOR_MINOR" (else 0).
        /// </summary>
        static AdvertisementRecord BeaconRecord(string name)
        {
            var parts = name.Split('_');
            if (name.Length < 12 && int.TryParse(name.Replace("Norderio_", ""), out var number))
            {
                return SimulatedBeacon.Record(Guid.Parse(BeaconUuid.ToString("D").Substring(0, 28) + number.ToString("X8")), 0, 0);
            }
            uint major = 0, minor = 0;
            if (parts.Length >= 3 && uint.TryParse(parts[1], out major) && uint.TryParse(parts[2], out minor))
            {
                return SimulatedBeacon.Record(BeaconUuid, (ushort)major, (ushort)minor);
            }
            return SimulatedBeacon.Record(BeaconUuid, 0, 0);
        }
    }
}
