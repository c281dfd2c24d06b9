namespace NordicDFU
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Serilog;

    /// <summary>
    ///     A hex file contains a num bytes.
    /// </summary>
    public class DfuFirmwareImage
    {
        public DfuFirmwareImageType Type { get; private set; }

        /// <summary>
        ///     Gets the bytes
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        ///     Gets the address
        /// </summary>
        public uint Address { get; private set; }

        /// <summary>
        ///     Gets the size of the hex file
        /// </summary>
        public uint Size { get; private set; }

        public DfuFirmwareImage(byte[] data)
        {
            // Both CR and LF are separators with empty entries removed, so CRLF, LF and blank
            // lines all parse alike.
            var dataArrayAsString = Encoding.UTF8.GetString(data, 0, data.Length);
            var lines = dataArrayAsString.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(hexLineText => new HexFileLine(hexLineText)).ToList();
            // ExtractData sizes its buffer from Size, so ExtractAddressAndSize must run first.
            this.ExtractAddressAndSize(lines);
            this.ExtractData(lines);

            // Only the start address decides the type: 0 means a radio stack, up to and including
            // 0x30000 an application, anything higher a bootloader.
            if (Address == 0)
            {
                Type = DfuFirmwareImageType.Softdevice;
            }
            else if (Address <= 0x30000)
            {
                Type = DfuFirmwareImageType.Application;
            }
            else
            {
                Type = DfuFirmwareImageType.Bootloader;
            }

        }

        private void ExtractAddressAndSize(IEnumerable<HexFileLine> hexLines)
        {
            uint address = UInt32.MaxValue;
            uint endAddress = 0;
            uint extendedAddress = 0;
            foreach (var hexLine in hexLines)
            {
                switch (hexLine.Type)
                {
                    case HexFileLine.RecordType.DataRecord:
                        // The 16-bit record address is relative to the last extended address
                        // record seen, so records must be processed in file order.
                        uint startAddress = extendedAddress + hexLine.Address;
                        uint end = (uint)(startAddress + hexLine.NumBytes - 1);
                        // skip this data record if between 512 kiB and 1 MiB.  
                        // this is done because the section between 512 kiB and 1 MiB contains UICR settings only.  
                        // if it should be applied, it must be done separately with --type System and without --type Application
                        if (end <= 0x7ffff)
                        {
                            address = Math.Min(address, startAddress);
                            endAddress = Math.Max(endAddress, end);
                        }
                        break;
                    case HexFileLine.RecordType.ExtendedSegmentAddressRecord:
                        Log.Debug("2");
                        extendedAddress = hexLine.ExtendedAddress;
                        break;
                    // Extended segment (type 02) and extended linear (type 04) records both set
                    // the same base, so whichever came last applies to the data records that
                    // follow.
                    case HexFileLine.RecordType.ExtendedLinearAddressRecord:
                        Log.Debug("3");
                        extendedAddress = hexLine.ExtendedAddress;
                        break;
                    case HexFileLine.RecordType.EndOfFileRecord:
                    case HexFileLine.RecordType.StartSegmentAddressRecord:
                    case HexFileLine.RecordType.StartLinearAddressRecord:
                        // don't cares
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            Address = address;
            // Size covers the span from the lowest to the highest kept byte inclusive. Example:
            // records covering 0x1000..0x10FF and 0x2000..0x200F give Address 0x1000 and Size
            // 0x1010. If no data record lies at or below 0x7FFFF, address stays UInt32.MaxValue
            // and the uint subtraction wraps.
            Size = endAddress - address + 1;

        }

        private void ExtractData(IEnumerable<HexFileLine> hexLines)
        {
            uint extendedAddress = 0;

            // Erased flash reads as 0xFF, so gaps between records are filled with 0xFF rather than
            // left as zero.
            Data = new byte[Size]; // 0xff normally, not 0x00
            
            for (var i = 0; i < Size; i++)
            {
                Data[i] = 0xff; 
            }

            foreach (var hexLine in hexLines)
            {
                switch (hexLine.Type)
                {
                    case HexFileLine.RecordType.DataRecord:
                        uint startAddress = extendedAddress + hexLine.Address;
                        uint end = (uint)(startAddress + hexLine.NumBytes - 1);
                        // skip this data record if between 512 kiB and 1 MiB.  
                        // this is done because the section between 512 kiB and 1 MiB contains UICR settings only.  
                        // if it should be applied, it must be done separately with --type System and without --type Application
                        if (startAddress >= Address && end < Address + Size)
                        {
                            Array.Copy(hexLine.Data, 0, Data, (int)(startAddress - Address), hexLine.NumBytes);
                        }
                        break;
                    case HexFileLine.RecordType.ExtendedSegmentAddressRecord:
                        extendedAddress = hexLine.ExtendedAddress;
                        break;
                    case HexFileLine.RecordType.ExtendedLinearAddressRecord:
                        extendedAddress = hexLine.ExtendedAddress;
                        break;
                    case HexFileLine.RecordType.EndOfFileRecord:
                    case HexFileLine.RecordType.StartSegmentAddressRecord:
                    case HexFileLine.RecordType.StartLinearAddressRecord:
                        // don't cares
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        internal class HexFileLine
        {
            internal enum RecordType
            {
                DataRecord,
                EndOfFileRecord,
                ExtendedSegmentAddressRecord,
                StartSegmentAddressRecord,
                ExtendedLinearAddressRecord,
                StartLinearAddressRecord
            }

            /// <summary>
            ///     Gets the num bytes
            /// </summary>
            internal int NumBytes { get; private set; }

            /// <summary>
            ///     Gets the record type
            /// </summary>
            internal RecordType Type { get; private set; }

            /// <summary>
            ///     Gets the address
            /// </summary>
            internal UInt16 Address { get; private set; }

            /// <summary>
            ///     Gets the extended address
            /// </summary>
            internal uint ExtendedAddress { get; private set; }

            /// <summary>
            ///     Gets the data
            /// </summary>
            internal byte[] Data { get; private set; }

            internal HexFileLine(string line)
            {
                if (line[0] != ':')
                {
                    throw new Exception("line start != ':'");
                }

                var hexstring = line.Substring(1);
                // Each pair of hex digits becomes one byte. The record type is read from index 3,
                // so the 5-byte minimum below covers count, two address bytes, type and checksum.
                var hexline = Enumerable.Range(0, hexstring.Length).Where(x => ((x % 2) == 0)).Select(x => Convert.ToByte(hexstring.Substring(x, 2), 16)).ToArray();

                if (hexline.Length < 5)
                {
                    throw new Exception("line is too short");
                }

                byte checkSumA = 0;
                for (var i = 0; i < hexline.Length - 1; i++)
                {
                    checkSumA += hexline[i];
                }

                // Intel HEX checksum is the two's complement of the low byte of the sum of all
                // bytes except the checksum itself, so the whole line sums to zero. Example: bytes
                // 02 00 00 04 sum to 0x06, so the checksum must be 0xFA.
                checkSumA = (byte)((checkSumA ^ 0xff) + 1);
                if (checkSumA != hexline[hexline.Length - 1])
                {
                    throw new Exception("invalid checksum");
                }

                // 0	 Start
                // 1…2	 Number of data bytes in the line
                // 3…6	 16-bit start address for the data.
                // 7…8	 Record type field that specifies the type of the record, type can be between 00 and 05
                // (9... Data field that specifies the data bytes. Can be empty if nothing needs to be sent.)
                // 9…10	 Checksum of the line.
                this.NumBytes = hexline[0];
                // Addresses are big-endian in the file, so the two bytes are reversed before
                // BitConverter, which assumes a little-endian host here.
                var intelHexLineTemp = new byte[sizeof(UInt16)];
                Array.Copy(hexline, 1, intelHexLineTemp, 0, 2);
                Array.Reverse(intelHexLineTemp);
                this.Address = BitConverter.ToUInt16(intelHexLineTemp, 0);
                var typeValue = hexline[3];

                switch (typeValue)
                {
                    case 0x00:
                        this.Type = RecordType.DataRecord;
                        this.Data = new byte[this.NumBytes];
                        for (int i = 0; i < this.NumBytes; i++)
                        {
                            // Data starts right after the type byte. A count larger than the bytes
                            // actually present throws IndexOutOfRangeException.
                            this.Data[i] = hexline[4+i];
                        }
                        break;

                    case 0x01:
                        this.Type = RecordType.EndOfFileRecord;
                        break;

                    case 0x02:
                        this.Type = RecordType.ExtendedSegmentAddressRecord;
                        Array.Copy(hexline, 4, intelHexLineTemp, 0, 2);
                        Array.Reverse(intelHexLineTemp);
                        // A segment address is shifted by 4 bits. Example: 0x1000 gives base
                        // 0x10000.
                        this.ExtendedAddress = (uint)((BitConverter.ToUInt16(intelHexLineTemp, 0)) * 16);
                        break;

                    case 0x03:
                        this.Type = RecordType.StartSegmentAddressRecord;
                        break;

                    case 0x04:
                        this.Type = RecordType.ExtendedLinearAddressRecord;
                        Array.Copy(hexline, 4, intelHexLineTemp, 0, 2);
                        Array.Reverse(intelHexLineTemp);
                        // A linear address supplies the upper 16 bits. Example: 0x0001 gives base
                        // 0x10000.
                        this.ExtendedAddress = (uint)BitConverter.ToUInt16(intelHexLineTemp, 0) << 16;
                        break;

                    case 0x05:
                        this.Type = RecordType.StartLinearAddressRecord; 
                        break;
                    default:
                        throw new Exception("Unknown record type");
                }
            }
        }
    }
}
