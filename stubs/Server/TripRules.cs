// Stand-in for the portal server's trip processing (see Portal.cs): the simple stated rules by which it
// scores trips, tells rail journeys, totals valid trips and awards achievements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PortalServer
{
    /// <summary>One GPS fix as the app sends it (GpsPosition; Timestamp in UTC ticks).</summary>
    public class Fix
    {
        public long Timestamp { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double SpeedKph { get; set; }
        public double Heading { get; set; }
    }

    public class StoredTrip
    {
        public Guid TripId;
        public string ClientId;
        public List<Fix> Fixes;
        public string StartReason, StopReason, Type, Mode;
        public bool IsPrivate;
        public int SensorSamples, HandsetSensorSamples;

        public DateTime StartedAt => new DateTime(Fixes.First().Timestamp, DateTimeKind.Utc);
        public DateTime EndedAt => new DateTime(Fixes.Last().Timestamp, DateTimeKind.Utc);
        public double DurationMinutes => (EndedAt - StartedAt).TotalMinutes;
        public double DistanceKm => TripRules.DistanceKm(Fixes);
        public string StartPlace => TripRules.Place(Fixes.First());
        public string EndPlace => TripRules.Place(Fixes.Last());
        public string Status => TripRules.Status(Fixes);
        public double Score => TripRules.Score(Fixes);
    }

    public static class TripRules
    {
        /// <summary>An upload with fewer fixes is refused as "NotEnoughGpsPoints" (the app drops 1 to 19 itself).</summary>
        public const int MinimumFixes = 20;
        /// <summary>A trip shorter than this is "TooShort"; a longer one is scored, status "None" unless it is a rail journey.</summary>
        public const double MinimumDistanceKm = 0.5;
        /// <summary>A speed change faster than this between two fixes counts as harsh acceleration or braking.</summary>
        public const double HarshKphPerSecond = 10;
        /// <summary>Rail rule: share of fix pairs both at 60 km/h or more with a heading change of 2 degrees or less.</summary>
        public const double RailMinimumKph = 60, RailMaximumTurnDegrees = 2, RailThresholdPercent = 90;

        public static string Place(Fix f) => f.Latitude.ToString("0.00000", CultureInfo.InvariantCulture) + ", " + f.Longitude.ToString("0.00000", CultureInfo.InvariantCulture);

        public static double DistanceKm(IReadOnlyList<Fix> fixes)
        {
            double km = 0;
            for (int i = 1; i < fixes.Count; i++)
            {
                double la1 = fixes[i - 1].Latitude * Math.PI / 180, la2 = fixes[i].Latitude * Math.PI / 180;
                double dla = la2 - la1, dlo = (fixes[i].Longitude - fixes[i - 1].Longitude) * Math.PI / 180;
                double a = Math.Pow(Math.Sin(dla / 2), 2) + Math.Cos(la1) * Math.Cos(la2) * Math.Pow(Math.Sin(dlo / 2), 2);
                km += 2 * 6371.0 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
            }
            return km;
        }

        /// <summary>"TooShort" under the minimum distance, else "RailPercentThresholdExceeded" for a rail journey, else "None".</summary>
        public static string Status(IReadOnlyList<Fix> fixes) => DistanceKm(fixes) < MinimumDistanceKm ? "TooShort" : IsRail(RailPercent(fixes)) ? "RailPercentThresholdExceeded" : "None";

        public static bool IsRail(int railPercent) => railPercent >= RailThresholdPercent;

        /// <summary>Score = percentage of consecutive fix pairs without harsh acceleration or braking, one decimal.</summary>
        public static double Score(IReadOnlyList<Fix> fixes)
        {
            var rates = Pairs(fixes).Select(p => Math.Abs(p.B.SpeedKph - p.A.SpeedKph) / p.Seconds).ToList();
            return rates.Count == 0 ? 100 : Math.Round(100.0 * rates.Count(r => r <= HarshKphPerSecond) / rates.Count, 1);
        }

        /// <summary>Whole percentage of fix pairs that look like rail (see the Rail constants); 0 without pairs.</summary>
        public static int RailPercent(IReadOnlyList<Fix> fixes)
        {
            var pairs = Pairs(fixes).ToList();
            if (pairs.Count == 0)
                return 0;
            int straight = pairs.Count(p => p.A.SpeedKph >= RailMinimumKph && p.B.SpeedKph >= RailMinimumKph
                && Math.Abs((p.B.Heading - p.A.Heading + 540) % 360 - 180) <= RailMaximumTurnDegrees);
            return (int)Math.Round(100.0 * straight / pairs.Count);
        }

        static IEnumerable<(Fix A, Fix B, double Seconds)> Pairs(IReadOnlyList<Fix> fixes)
        {
            var sorted = fixes.OrderBy(f => f.Timestamp).ToList();
            for (int i = 1; i < sorted.Count; i++)
            {
                double seconds = TimeSpan.FromTicks(sorted[i].Timestamp - sorted[i - 1].Timestamp).TotalSeconds;
                if (seconds > 0)
                    yield return (sorted[i - 1], sorted[i], seconds);
            }
        }

        /// <summary>Valid trips count towards the totals and achievements: scored (status "None") and driven by the user.</summary>
        public static bool IsValid(StoredTrip t) => t.Status == "None" && t.Type != "Passenger";

        public static (double DistanceKm, int Count, double Minutes) Totals(IReadOnlyList<StoredTrip> valid)
        {
            return (Math.Round(valid.Sum(t => t.DistanceKm), 2), valid.Count, Math.Round(valid.Sum(t => t.DurationMinutes), 1));
        }

        /// <summary>The ladders: section, type, the totals' measure and its steps.</summary>
        static readonly (string Section, string Type, string Message, Func<(double DistanceKm, int Count, double Minutes), double> Measure, int[] Steps)[] Ladders =
        {
            ("Distance", "DistanceKm", "{0} km driven", t => t.DistanceKm, new[] { 10, 100, 1000 }),
            ("Trips", "TripCount", "{0} trips", t => t.Count, new[] { 1, 10, 100 }),
            ("Time", "DrivingHours", "{0} hours at the wheel", t => t.Minutes / 60, new[] { 1, 10, 100 }),
        };

        /// <summary>
        /// Every step of every ladder is available; a step is obtained when the running totals of the valid
        /// trips, in time order, reach it, dated at the end of the trip that reached it.
        /// </summary>
        public static (Dictionary<string, List<Dictionary<string, object>>> Available, List<Dictionary<string, object>> Obtained) Achievements(IReadOnlyList<StoredTrip> valid, string clientId)
        {
            var deviceId = Guid.TryParse(clientId, out var g) ? g : Guid.Empty;
            var available = new Dictionary<string, List<Dictionary<string, object>>>();
            var obtained = new List<Dictionary<string, object>>();
            var ordered = valid.OrderBy(t => t.EndedAt).ToList();
            foreach (var ladder in Ladders)
            {
                available[ladder.Section] = new List<Dictionary<string, object>>();
                foreach (var step in ladder.Steps)
                {
                    Dictionary<string, object> Record(DateTime date) => new Dictionary<string, object>
                    {
                        ["AchievementRecordId"] = NameGuid(ladder.Type + step + (date == DateTime.MinValue ? "" : clientId)),
                        ["AchievementType"] = ladder.Type,
                        ["DeviceId"] = deviceId,
                        ["DateAchieved"] = date,
                        ["Message"] = string.Format(ladder.Message, step),
                        ["Value"] = step,
                    };
                    available[ladder.Section].Add(Record(DateTime.MinValue));
                    for (int i = 0; i < ordered.Count; i++)
                    {
                        if (ladder.Measure(Totals(ordered.Take(i + 1).ToList())) >= step)
                        {
                            obtained.Add(Record(ordered[i].EndedAt));
                            break;
                        }
                    }
                }
            }
            return (available, obtained);
        }

        public static Guid NameGuid(string name) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)));
    }
}
