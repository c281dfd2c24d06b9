/*
 * Event data for a found beacon: its UUID, major and minor numbers, plus InBeacon and StopRange
 * flags.
 */
using System;

namespace LorroLio.Services
{
    public interface IBeaconFoundEventArgs
    {
        Guid BeaconUUID { get; set; }
        int BeaconMajor { get; set; }
        int BeaconMinor { get; set; }
        bool InBeacon { get; set; }
        bool StopRange { get; set; }
    }
}
