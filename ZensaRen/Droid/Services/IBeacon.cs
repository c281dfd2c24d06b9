using System;

namespace ZensaRen.Droid.Services
{
    /// <summary>
    /// An iBeacon sighting: the UUID, major and minor of its advertisement.
    /// </summary>
    public class IBeacon
    {
        public Guid UUID { get; set; }
        public ushort Major { get; set; }
        public ushort Minor { get; set; }
    }
}
