// Stand-in for an OBD adapter (ELM327-style, behind a BLE UART), a Bluetooth LE device plugged into the car.
// Service E7810A71-... with one characteristic BEF8D6C9-... (write, notify) carries the text both ways. A command
// ends at CR (LF, spaces and NUL are skipped); each reply is ASCII, ends in CR CR and the '>' prompt, and goes out
// in notifications of at most 20 bytes:
//   ATZ -> "ELM327 v1.5"   ATSP0 -> "OK"   other AT -> "?"
//   010C -> "41 0C A B" (A*256+B = engine speed * 4)   other 01xx -> "NO DATA"   anything else -> "?"
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Plugin.BLE
{
    internal sealed class SimulatedObdAdapter : SimulatedDevice
    {
        internal static readonly Guid UartService = Guid.Parse("E7810A71-73AE-499D-8C15-FAA9AEF0C3F2");
        internal static readonly Guid UartChar = Guid.Parse("BEF8D6C9-9C21-4C9E-B632-BD58C1009F9F");
        const int ResetMs = 500, CommandMs = 50, Chunk = 20;

        readonly StringBuilder line = new StringBuilder();
        double rpm;

        public SimulatedObdAdapter(string name, Guid id)
            : base(id, name, -65, new[] { UartService }, new Plugin.BLE.Abstractions.AdvertisementRecord[0])
        {
        }

        internal override bool Present => InRange;

        internal void SetRpm(double rpm)
        {
            lock (Adapter.Sync)
            {
                this.rpm = rpm;
            }
        }

        internal override IEnumerable<GattService> CreateServices() => new[]
        {
            Service(UartService, Characteristic(UartChar, write: true, notify: true))
        };

        internal override void OnConnectionClosed() => line.Clear();

        internal override void OnWrite(GattCharacteristic characteristic, byte[] data)
        {
            foreach (char c in data.Select(b => (char)b))
            {
                if (c == '\r')
                {
                    var command = line.ToString();
                    line.Clear();
                    if (command.Length > 0)
                    {
                        Execute(characteristic, command);
                    }
                }
                else if (c != '\n' && c != ' ' && c != '\0')
                {
                    line.Append(char.ToUpperInvariant(c));
                }
            }
        }

        void Execute(GattCharacteristic characteristic, string command)
        {
            string reply;
            if (command == "ATZ")
            {
                reply = "ELM327 v1.5";
            }
            else if (command == "ATSP0")
            {
                reply = "OK";
            }
            else if (command.StartsWith("AT"))
            {
                reply = "?";
            }
            else if (command == "010C")
            {
                var value = (int)Math.Clamp(Math.Round(rpm * 4), 0, 0xFFFF);
                reply = "41 0C " + (value >> 8).ToString("X2") + " " + (value & 0xFF).ToString("X2");
            }
            else if (command.Length == 4 && command.StartsWith("01") && command.All(Uri.IsHexDigit))
            {
                reply = "NO DATA";
            }
            else
            {
                reply = "?";
            }
            var bytes = Encoding.ASCII.GetBytes(reply + "\r\r>");
            var delay = command == "ATZ" ? ResetMs : CommandMs;
            // One command at a time, in order, as the adapter works through them.
            Post(async () =>
            {
                await Task.Delay(delay);
                for (int at = 0; at < bytes.Length; at += Chunk)
                {
                    Deliver(characteristic, bytes.Skip(at).Take(Chunk).ToArray());
                }
            });
        }
    }
}
