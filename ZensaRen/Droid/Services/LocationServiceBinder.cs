using Android.OS;

namespace ZensaRen.Droid.Services
{
    /// <summary>
    /// Hands the bound client the running LocationService.
    /// </summary>
    public class LocationServiceBinder : Binder
    {
        public LocationService Service { get; }

        public LocationServiceBinder(LocationService service)
        {
            Service = service;
        }
    }
}
