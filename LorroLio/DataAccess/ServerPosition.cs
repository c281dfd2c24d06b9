/*
 * Models a position as returned by the server, with latitude, longitude and road and address
 * metadata deserialized by Json.NET, and offers a shortened address for display. ServerTrip uses
 * GetBriefDisplayName for its start and end geocode text.
 */
namespace LorroLio.DataAccess
{
    using Helpers;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System;

    public class ServerPosition
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public PositionMetaData Metadata { get; set; }
    }

    public class PositionMetaData
    {
        /// <summary>
        /// RoadClass is read and written as its enum name rather than its number, through
        /// StringEnumConverter.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public RoadClassification RoadClass { get; set; }
        public int PostedSpeedLimitKph { get; set; }
        public int AvgSpeedForDayTimeKph { get; set; }
        public string[] RouteNumbers { get; set; }
        public string StreetName { get; set; }
        public string CountryCode { get; set; }
        public string CountrySubdivision { get; set; }
        public string Municipality { get; set; }
        public string PostalCode { get; set; }
        public string DisplayName { get; set; }
        public string City { get; set; }
        public double SegmentMean { get; set; }
        public double SegmentStandardDeviation { get; set; }
        public double SegmentVariance { get; set; }
        public long OsmId { get; set; }
        public string County { get; set; }
        public double AvgSegmentStandardDeviation { get; set; }
        public bool SpeedLimitEstimated { get; set; }

        /// <summary>
        /// Returns an empty string for a null name, the first three comma-separated parts rejoined
        /// with ", " when there are at least three, and otherwise the name unchanged; e.g. "Road,
        /// Town, County, Country" keeps Road, Town and County.
        /// </summary>
        public string GetBriefDisplayName()
        {
            if (DisplayName == null)
                return "";
            var splitString = DisplayName.Split(',');
            if (splitString.Length >= 3)
                return splitString[0] + ", " + splitString[1] + ", " + splitString[2];

            return DisplayName;
        }
    }
}
