// Stand-in for Android (Android.Locations): the location manager keeps its listeners and hands them
// the fixes the host gives the phone (Phone.FeedLocation), on the main thread.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;
using Android.OS;

namespace Android.Locations
{
    public class Location : Java.Lang.Object
    {
        public Location(string provider) { Provider = provider; }

        public string Provider { get; set; }
        /// <summary>UTC time of the fix, in milliseconds since 1970.</summary>
        public long Time { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        /// <summary>Degrees east of true north.</summary>
        public float Bearing { get; set; }
        /// <summary>Metres per second.</summary>
        public float Speed { get; set; }
        /// <summary>Radius in metres.</summary>
        public float Accuracy { get; set; }

        /// <summary>
        /// Haversine distance on a sphere of radius 6,371,000 m, used for the minimum-distance
        /// check in Deliver. Android measures on the WGS84 ellipsoid, so moves near the threshold
        /// can be judged differently.
        /// </summary>
        internal double MetresTo(Location o)
        {
            double r = Math.PI / 180, dLat = (o.Latitude - Latitude) * r, dLon = (o.Longitude - Longitude) * r;
            var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Latitude * r) * Math.Cos(o.Latitude * r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * 6371000 * Math.Asin(Math.Sqrt(h));
        }
    }

    public enum Accuracy
    {
        Fine = 1,
        Coarse = 2,
    }

    public enum Power
    {
        Low = 1,
        Medium = 2,
        High = 3,
    }

    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2,
    }

    public class Criteria : Java.Lang.Object
    {
        public Accuracy Accuracy { get; set; }
        public Power PowerRequirement { get; set; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public class LocationChangedEventArgs : EventArgs
    {
        public LocationChangedEventArgs(Location location) { Location = location; }

        public Location Location { get; }
    }

    public class ProviderDisabledEventArgs : EventArgs
    {
        public ProviderDisabledEventArgs(string provider) { Provider = provider; }

        public string Provider { get; }
    }

    public class ProviderEnabledEventArgs : EventArgs
    {
        public ProviderEnabledEventArgs(string provider) { Provider = provider; }

        public string Provider { get; }
    }

    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(string provider, Availability status, Bundle extras)
        {
            Provider = provider;
            Status = status;
            Extras = extras;
        }

        public string Provider { get; }
        public Availability Status { get; }
        public Bundle Extras { get; }
    }

    public sealed class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";

        internal sealed class Request
        {
            internal string Provider;
            internal long MinTime;
            internal float MinDistance;
            internal ILocationListener Listener;
            internal Location Last;
        }

        internal readonly List<Request> Requests = new List<Request>();
        internal readonly HashSet<string> Enabled = new HashSet<string> { GpsProvider, NetworkProvider };
        readonly Dictionary<string, Location> lastKnown = new Dictionary<string, Location>();

        internal LocationManager() { }

        public bool IsProviderEnabled(string provider)
        {
            lock (Requests)
                return Enabled.Contains(provider);
        }

        /// <summary>gps for fine accuracy or high power, else network; with enabledOnly, the other one when the first is off.</summary>
        public string GetBestProvider(Criteria criteria, bool enabledOnly)
        {
            var order = criteria.Accuracy == Accuracy.Fine || criteria.PowerRequirement == Power.High
                ? new[] { GpsProvider, NetworkProvider }
                : new[] { NetworkProvider, GpsProvider };
            lock (Requests)
                return order.FirstOrDefault(p => !enabledOnly || Enabled.Contains(p));
        }

        /// <summary>Registers the listener (replacing its earlier registration); its callbacks come on the main thread.</summary>
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener, Looper looper)
        {
            // Only gps and network pass this check. Android also knows the passive provider, and
            // it reports an unknown provider with Java.Lang.IllegalArgumentException rather than
            // System.ArgumentException.
            if (provider != GpsProvider && provider != NetworkProvider)
                throw new ArgumentException("invalid provider: " + provider);
            lock (Requests)
            {
                Requests.RemoveAll(r => r.Listener == listener);
                // The looper argument is not stored, so callbacks always come on the main thread
                // here, whereas Android delivers them on the thread of the looper it is given.
                Requests.Add(new Request { Provider = provider, MinTime = minTime, MinDistance = minDistance, Listener = listener });
            }
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (Requests)
                Requests.RemoveAll(r => r.Listener == listener);
        }

        public Location GetLastKnownLocation(string provider)
        {
            lock (Requests)
                return lastKnown.TryGetValue(provider, out var l) ? l : null;
        }

        /// <summary>On the main thread: a fix from an enabled provider becomes its last known location and
        /// reaches each listener of that provider that has moved at least its minimum distance.</summary>
        internal int Deliver(Location fix)
        {
            var to = new List<ILocationListener>();
            lock (Requests)
            {
                if (!Enabled.Contains(fix.Provider))
                    return 0;
                lastKnown[fix.Provider] = fix;
                // Only distance filters here and MinTime is never checked, whereas Android also
                // holds back a fix that comes sooner than the request's minimum time after the
                // last one it sent.
                foreach (var r in Requests)
                    if (r.Provider == fix.Provider && (r.Last == null || r.Last.MetresTo(fix) >= r.MinDistance))
                    {
                        r.Last = fix;
                        to.Add(r.Listener);
                    }
            }
            foreach (var l in to)
                l.OnLocationChanged(fix);
            return to.Count;
        }

        /// <summary>On the main thread: switches a provider on or off and tells its listeners.</summary>
        internal void SetEnabled(string provider, bool enabled)
        {
            List<ILocationListener> to;
            lock (Requests)
            {
                if (!(enabled ? Enabled.Add(provider) : Enabled.Remove(provider)))
                    return;
                to = Requests.Where(r => r.Provider == provider).Select(r => r.Listener).ToList();
            }
            foreach (var l in to)
                if (enabled)
                    l.OnProviderEnabled(provider);
                else
                    l.OnProviderDisabled(provider);
        }
    }
}
