// Stand-in for the tag's legacy DFU bootloader, a Bluetooth LE device ("DfuTarg", at the tag's address + 1).
// Service 00001530-...: control point 1531 (write, notify), packet 1532 (write), revision 1534 (reads 08 00).
// It answers the steps of DfuController as a bootloader of that revision does:
//   CP [01 type], packet [sd bl app sizes, uint32 LE]    -> [10 01 r]  (application only, at most MaxApplication bytes)
//   CP [02 00], packet init packet (CRC16 last), CP [02 01] -> [10 02 r]
//   CP [08 n], CP [03], packets of image                 -> [11 bytes uint32 LE] every n packets, [10 03 r] at the end
//   CP [04]                                              -> [10 04 r]  (size and CRC16 of what was stored; after
//                                                           FlashFault one byte of the next image is stored wrong)
//   CP [05]                                              -> resets: the tag comes back, with the new firmware if it
//                                                           validated, else with the old one.
// r: 01 success, 02 invalid state, 03 not supported, 04 data size exceeds limit, 05 CRC error, 06 operation failed.
// The new firmware's revision is the text in the image that starts with the tag's revision prefix and goes on
// with 4 digits (a firmware image carries the revision it reports); an image without one keeps the old text.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Plugin.BLE.Abstractions;

namespace Plugin.BLE
{
    internal sealed class SimulatedBootloader : SimulatedDevice
    {
        internal static readonly Guid ControlPoint = Guid.Parse("00001531-1212-efde-1523-785feabcd123");
        internal static readonly Guid Packet = Guid.Parse("00001532-1212-efde-1523-785feabcd123");
        internal static readonly Guid Revision = Guid.Parse("00001534-1212-efde-1523-785feabcd123");
        const int MaxApplication = 0x21000; // the application area of the tag's flash
        const byte Response = 0x10, PacketReceipt = 0x11;
        const byte Success = 1, InvalidState = 2, NotSupported = 3, SizeExceedsLimit = 4, CrcError = 5, OperationFailed = 6;

        enum Step { Idle, Sizes, Started, Init, Initialized, Receiving, Received, Validated }

        readonly SimulatedTag tag;
        Step step;
        byte imageType;
        uint size;
        ushort crc;
        int receiptEvery, packets;
        readonly List<byte> init = new List<byte>();
        readonly MemoryStream image = new MemoryStream();
        bool flashFault;

        public SimulatedBootloader(SimulatedTag tag, Guid id)
            : base(id, "DfuTarg", -60, new[] { SimulatedTag.DfuService }, new AdvertisementRecord[0])
        {
            this.tag = tag;
        }

        internal override bool Present => tag.BootloaderPresent;

        internal void FlashFault()
        {
            lock (Adapter.Sync)
            {
                flashFault = true;
            }
        }

        internal override IEnumerable<GattService> CreateServices() => new[]
        {
            Service(SimulatedTag.DfuService, Characteristic(ControlPoint, write: true, notify: true), Characteristic(Packet, write: true), Characteristic(Revision, read: true))
        };

        internal override byte[] OnRead(GattCharacteristic characteristic) => characteristic.Id == Revision ? new byte[] { 0x08, 0x00 } : new byte[0];

        /// <summary>A new connection starts the procedure over.</summary>
        internal override void OnConnectionClosed()
        {
            step = Step.Idle;
            init.Clear();
            image.SetLength(0);
        }

        internal override void OnWrite(GattCharacteristic characteristic, byte[] data)
        {
            if (characteristic.Id == ControlPoint && data.Length > 0)
            {
                Command(data);
            }
            else if (characteristic.Id == Packet)
            {
                Data(data);
            }
        }

        void Command(byte[] data)
        {
            switch (data[0])
            {
                case 0x01:
                    imageType = data.Length > 1 ? data[1] : (byte)0;
                    step = Step.Sizes;
                    break;
                case 0x02 when data.Length > 1 && data[1] == 0x00:
                    if (step != Step.Started)
                    {
                        Answer(0x02, InvalidState);
                        break;
                    }
                    init.Clear();
                    step = Step.Init;
                    break;
                case 0x02 when data.Length > 1 && data[1] == 0x01:
                    if (step != Step.Init)
                    {
                        Answer(0x02, InvalidState);
                    }
                    else if (init.Count < 2)
                    {
                        Answer(0x02, OperationFailed);
                    }
                    else
                    {
                        crc = (ushort)(init[init.Count - 2] | init[init.Count - 1] << 8);
                        step = Step.Initialized;
                        Answer(0x02, Success);
                    }
                    break;
                case 0x08 when data.Length > 2:
                    receiptEvery = data[1] | data[2] << 8;
                    break;
                case 0x03:
                    if (step != Step.Initialized)
                    {
                        Answer(0x03, InvalidState);
                        break;
                    }
                    image.SetLength(0);
                    packets = 0;
                    step = Step.Receiving;
                    break;
                case 0x04:
                    if (step != Step.Received)
                    {
                        Answer(0x04, InvalidState);
                    }
                    else if (image.Length != size || Crc16(image.ToArray()) != crc)
                    {
                        Answer(0x04, CrcError);
                    }
                    else
                    {
                        step = Step.Validated;
                        Answer(0x04, Success);
                    }
                    break;
                case 0x05:
                    var revision = step == Step.Validated ? RevisionIn(image.ToArray()) : null;
                    After(200, () => tag.LeaveBootloader(revision));
                    break;
                default:
                    Answer(data[0], NotSupported);
                    break;
            }
        }

        void Data(byte[] data)
        {
            switch (step)
            {
                case Step.Sizes:
                    if (data.Length != 12)
                    {
                        Answer(0x01, OperationFailed);
                        break;
                    }
                    var softdevice = BinaryPrimitives.ReadUInt32LittleEndian(data);
                    var bootloader = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4));
                    var application = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
                    if (imageType != 0x04 || softdevice != 0 || bootloader != 0)
                    {
                        Answer(0x01, NotSupported);
                    }
                    else if (application == 0 || application > MaxApplication)
                    {
                        Answer(0x01, SizeExceedsLimit);
                    }
                    else
                    {
                        size = application;
                        step = Step.Started;
                        Answer(0x01, Success);
                    }
                    break;
                case Step.Init:
                    init.AddRange(data);
                    break;
                case Step.Receiving:
                    if (flashFault && data.Length > 0)
                    {
                        data[0] ^= 0x01;
                        flashFault = false;
                    }
                    image.Write(data, 0, data.Length);
                    packets++;
                    if (image.Length > size)
                    {
                        step = Step.Idle;
                        Answer(0x03, SizeExceedsLimit);
                        break;
                    }
                    if (receiptEvery > 0 && packets % receiptEvery == 0)
                    {
                        var receipt = new byte[5];
                        receipt[0] = PacketReceipt;
                        BinaryPrimitives.WriteUInt32LittleEndian(receipt.AsSpan(1), (uint)image.Length);
                        Notify(ControlPoint, receipt);
                    }
                    if (image.Length == size)
                    {
                        step = Step.Received;
                        Answer(0x03, Success);
                    }
                    break;
            }
        }

        void Answer(byte opCode, byte result) => Notify(ControlPoint, new byte[] { Response, opCode, result });

        /// <summary>CRC-16/CCITT (polynomial 0x1021, start 0xFFFF), the check the init packet carries.</summary>
        static ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (var b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        string RevisionIn(byte[] firmware)
        {
            var prefix = Encoding.ASCII.GetBytes(tag.FirmwareRevision.Substring(0, Math.Min(16, tag.FirmwareRevision.Length)));
            for (int at = firmware.AsSpan().IndexOf(prefix); at >= 0; )
            {
                var end = at + prefix.Length + 4;
                if (end <= firmware.Length && firmware.Skip(at + prefix.Length).Take(4).All(b => b >= '0' && b <= '9'))
                {
                    return Encoding.ASCII.GetString(firmware, at, end - at);
                }
                var next = firmware.AsSpan(at + 1).IndexOf(prefix);
                at = next < 0 ? -1 : at + 1 + next;
            }
            return null;
        }
    }
}
