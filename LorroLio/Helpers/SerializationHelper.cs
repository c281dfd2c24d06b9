/*
 * Serialises objects to indented JSON, leaving out null properties and writing dates in a fixed
 * ISO-style pattern; also holds speed and distance conversion factors.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LorroLio.Helpers
{
  internal static class SerializationHelper
    {
        /// <summary>
        /// FFFF prints up to four fractional digits and drops trailing zeros; 'Z' is a literal, so
        /// the value is not converted to UTC first.
        /// </summary>
        public const string DATE_FORMAT = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFF'Z'";
        /// <summary>
        /// Multiply to convert, e.g. 10 knots times 1.852 gives 18.52 kph.
        /// </summary>
        public const double KNOTS_TO_KPH = 1.852;
        public const double KNOTS_TO_MPH = 1.15078;
        public const double MPH_TO_KNOTS = 0.868976;
        public const double KPH_TO_KNOTS = 0.539957;
        public const double MPH_TO_KPH = 1.60934;
        public const double KPH_TO_MPH = 0.621371;
        public const double MPS_TO_KPH = 3.6;
        public const double KM_TO_MILE = 0.621371;

        public static string ToJson(object thisObject)
        {
            using (var sw = new StringWriter())
            {
                using (JsonTextWriter jsonWriter = new JsonTextWriter(sw))
                {
                    jsonWriter.Formatting = Formatting.Indented;
                    CreateSerializer().Serialize(jsonWriter, thisObject);

                    return sw.ToString();
                }
            }
        }

        /// <summary>
        /// Built afresh on every ToJson call, so no settings are shared between calls.
        /// </summary>
        static JsonSerializer CreateSerializer()
        {
            JsonSerializer serializer = new JsonSerializer();
            serializer.NullValueHandling = NullValueHandling.Ignore;
            IsoDateTimeConverter convertDate = new IsoDateTimeConverter()
            {
                DateTimeFormat = DATE_FORMAT
            };
            serializer.Converters.Add(convertDate);
            return serializer;
        }
    }
}
