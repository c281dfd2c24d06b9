// Stand-in for the Bluetooth LE world around the phone: the host side of the simulated radio and devices.
//
// The launcher and tests call these to change what the phone's radio (CrossBluetoothLE.Current) sees:
//   SetBluetooth(on)               the phone's Bluetooth switch: State and StateChanged; off ends the scan and
//                                  loses every connection.
//   AddTag(name[, build])          an accelerometer tag NAME comes into range (its firmware revision, when first
//                                  added: "Norderio Tag FW " + 4-digit build, 1000 unless given).
//   AddObd(name)                   an ELM327-style OBD adapter NAME on a BLE UART comes into range.
//   AddBeacon(uuid, major, minor)  an iBeacon comes into range; its name (for Remove) is the UUID's text.
//   Remove(name)                   the named device leaves range; a connection to it is lost.
//   SetIgnition(on[, name])        the ignition bit the tags (or the named one) report.
//   Shock(g[, name])               the tags' next frame carries a shock of G g along X (high-g bit from 2 g).
//   SetRpm(rpm[, name])            the engine speed the OBD adapters (or the named one) report.
//   FlashFault([name])             the tags' (or the named one's) bootloader stores the next image it receives with
//                                  one byte wrong, as failing flash does: its CRC check then fails.
//   ScanRefusal                    when set, scans fail to start with it as the reason, as without a scan permission.
//   Reset()                        every device forgotten, Bluetooth on (tests).
//   MainThread                     optional: runs scan results through the app's main thread, as Android does.
// Adding a name that was in range before brings back the same device (same object, same Id). Ids have Android's
// form 00000000-0000-0000-0000-<MAC>, the MAC fixed by the name. The bool methods return false when nothing changed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Plugin.BLE
{
    public static class SimulatedRadio
    {
        static readonly Dictionary<string, SimulatedDevice> byName = new Dictionary<string, SimulatedDevice>();

        public static Action<Action> MainThread { get; set; }

        public static string ScanRefusal { get; set; }

        internal static Adapter Radio => ((BluetoothLE)CrossBluetoothLE.Current).Radio;

        public static void SetBluetooth(bool on)
        {
            ((BluetoothLE)CrossBluetoothLE.Current).Switch(on);
        }

        public static bool AddTag(string name, int firmwareBuild = 1000)
        {
            return Add(name, () => new SimulatedTag(name, IdFor(name), SimulatedTag.RevisionPrefix + firmwareBuild.ToString("D4")));
        }

        public static bool AddObd(string name)
        {
            return Add(name, () => new SimulatedObdAdapter(name, IdFor(name)));
        }

        public static bool AddBeacon(Guid uuid, ushort major, ushort minor)
        {
            var name = uuid.ToString();
            var changed = false;
            lock (Adapter.Sync)
            {
                if (byName.TryGetValue(name, out var known) && known is SimulatedBeacon beacon)
                {
                    changed = beacon.Set(major, minor);
                }
            }
            return Add(name, () => new SimulatedBeacon(uuid, major, minor, IdFor(name))) | changed;
        }

        public static bool Remove(string name)
        {
            var device = Find(Key(name));
            if (device == null)
            {
                return false;
            }
            return device.SetInRange(false);
        }

        public static bool SetIgnition(bool on, string name = null)
        {
            return Each<SimulatedTag>(name, t => t.SetIgnition(on));
        }

        public static bool Shock(double g, string name = null)
        {
            return Each<SimulatedTag>(name, t => t.Shock(g));
        }

        public static bool SetRpm(double rpm, string name = null)
        {
            return Each<SimulatedObdAdapter>(name, o => o.SetRpm(rpm));
        }

        public static bool FlashFault(string name = null)
        {
            return Each<SimulatedTag>(name, t => t.Bootloader.FlashFault());
        }

        public static void Reset()
        {
            List<SimulatedDevice> all;
            lock (Adapter.Sync)
            {
                all = byName.Values.ToList();
                byName.Clear();
            }
            foreach (var device in all)
            {
                device.SetInRange(false);
            }
            Radio.Forget();
            foreach (var tag in all.OfType<SimulatedTag>())
            {
                tag.Dispose();
            }
            SetBluetooth(true);
        }

        static bool Add(string name, Func<SimulatedDevice> create)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            SimulatedDevice device;
            lock (Adapter.Sync)
            {
                if (!byName.TryGetValue(name, out device))
                {
                    device = create();
                    byName.Add(name, device);
                }
            }
            return device.SetInRange(true);
        }

        static bool Each<T>(string name, Action<T> act) where T : SimulatedDevice
        {
            List<T> targets;
            lock (Adapter.Sync)
            {
                targets = byName.Where(p => name == null || p.Key == Key(name)).Select(p => p.Value).OfType<T>().ToList();
            }
            targets.ForEach(act);
            return targets.Count > 0;
        }

        static SimulatedDevice Find(string name)
        {
            lock (Adapter.Sync)
            {
                return byName.TryGetValue(name, out var device) ? device : null;
            }
        }

        static string Key(string name) => Guid.TryParse(name, out var uuid) ? uuid.ToString() : name;

        /// <summary>A MAC (and so an Id) fixed by the name; add gives the next address (a bootloader's).</summary>
        internal static Guid IdFor(string name, ulong add = 0)
        {
            ulong hash = 14695981039346656037;
            foreach (var b in Encoding.UTF8.GetBytes(name))
            {
                hash = (hash ^ b) * 1099511628211;
            }
            var mac = ((hash & 0xFFFFFFFFFFFF) + add) & 0xFFFFFFFFFFFF;
            return Guid.Parse("00000000-0000-0000-0000-" + mac.ToString("x12"));
        }
    }
}
