/*
 * Carries a client's id and secret, the current position, a trip flag, a message type and a string
 * key-value payload.
 */
using LorroLio.DataAccess;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace LorroLio
{
    public class UdpMessage
    {
        // device info
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }

        public GpsPosition CurrentPosition { get; set; }
        public bool InTrip { get; set; }

        /// <summary>
        /// Written to JSON as the enum member name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DorvaTia.UdpMessageType Type { get; set; }
        public Dictionary<string, string> Payload { get; set; }
    }
}
