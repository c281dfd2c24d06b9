/*
 * Pairs a GPS position with a string key/value payload, both settable.
 */
namespace LorroLio.DataAccess
{
    using System.Collections.Generic;

    public class RealTimeData
    {
        public GpsPosition Position { get; set; }
        public Dictionary<string, string> Payload { get; set; }
    }
}
