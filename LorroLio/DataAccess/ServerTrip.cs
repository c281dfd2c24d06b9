/*
 * Holds a trip summary fetched from the server and exposes display strings built from it: short
 * start and end addresses, an image address for the trip, a distance formatted through Settings, a
 * local start time and a rounded score.
 */
namespace LorroLio.DataAccess
{
    using Helpers;
    using System;

    public class ServerTrip
    {
        public Guid TripId { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime EndedAt { get; set; }
        public double DistanceKilometers { get; set; }
        public double DurationMinutes { get; set; }
        public double TripScore { get; set; }

        public ServerPosition StartLocation { get; set; }
        public ServerPosition EndLocation { get; set; }

        public string StartLocationGeocode
        {
            get
            {
                // A missing position or metadata shows "-"; a position whose metadata has a null
                // display name shows an empty string.
                if (StartLocation == null || StartLocation.Metadata == null)
                    return "-";
                return StartLocation.Metadata.GetBriefDisplayName();
            }
        }

        public string EndLocationGeocode
        {
            get
            {
                if (EndLocation == null || EndLocation.Metadata == null)
                    return "-";
                return EndLocation.Metadata.GetBriefDisplayName();
            }
        }

        public string TripOverviewImage
        {
            get
            {
                return Settings.ServerUrl("https://portal.example/mobileapi/GetImageForTrip/" + Settings.AuthClientId + "/" + TripId.ToString());
            }
        }

        public string PrettyDistance
        {
            get
            {
                // Zero or negative distances skip the formatter and show "0.00" followed by the
                // unit suffix from Settings.
                if (DistanceKilometers > 0)
                    return Settings.GetFormattedDistanceAndUnit(DistanceKilometers);

                return "0.00 " + Settings.GetDistanceUnitPostfix();
            }
        }

        public string PrettyStartDateTime
        {
            get
            {
                return StartedAt.ToLocalTime().ToString("dnn MMMM yyyy HH:mm", true);
            }
        }
        public string PrettyTripScore
        {
            get
            {
                // Math.Round rounds halves to even by default, so 72.5 shows "72%" and 73.5 shows
                // "74%".
                return Math.Round(TripScore) + "%";
            }
        }
    }
}
