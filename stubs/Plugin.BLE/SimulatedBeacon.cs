// Stand-in for an iBeacon, a Bluetooth LE device: it only advertises (no name, no services, not connectable);
// its manufacturer data carries the UUID, major and minor in the layout LocationService.TestForIBeacon reads.
using System;
using System.Collections.Generic;
using Plugin.BLE.Abstractions;

namespace Plugin.BLE
{
    internal sealed class SimulatedBeacon : SimulatedDevice
    {
        const ushort CompanyId = 0x004C; // the company id iBeacon frames carry
        const byte MeasuredPower = 0xC5; // -59 dBm at 1 m, as a signed byte
        readonly Guid uuid;

        public SimulatedBeacon(Guid uuid, ushort major, ushort minor, Guid id)
            : base(id, null, -70, new Guid[0], new[] { Record(uuid, major, minor) })
        {
            this.uuid = uuid;
        }

        internal override bool Present => InRange;
        internal override bool Connectable => false;

        /// <summary>New major and minor (under Adapter.Sync); false if they are the same.</summary>
        internal bool Set(ushort major, ushort minor)
        {
            var record = Record(uuid, major, minor);
            if (((ReadOnlySpan<byte>)record.Data).SequenceEqual(AdvertisementRecords[0].Data))
            {
                return false;
            }
            AdvertisementRecords[0] = record;
            return true;
        }

        internal override IEnumerable<GattService> CreateServices() => new GattService[0];

        /// <summary>
        /// Manufacturer data: company id (little-endian), type 0x02, length 0x15, the UUID, major and minor
        /// big-endian as sent on air, then the measured power.
        /// </summary>
        internal static AdvertisementRecord Record(Guid uuid, ushort major, ushort minor)
        {
            var data = new byte[25];
            data[0] = (byte)CompanyId;
            data[1] = CompanyId >> 8;
            data[2] = 0x02;
            data[3] = 0x15;
            uuid.ToByteArray(true).CopyTo(data, 4);
            data[20] = (byte)(major >> 8);
            data[21] = (byte)major;
            data[22] = (byte)(minor >> 8);
            data[23] = (byte)minor;
            data[24] = MeasuredPower;
            return new AdvertisementRecord(AdvertisementRecordType.ManufacturerSpecificData, data);
        }
    }
}
