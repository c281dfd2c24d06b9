/*
 * Binds to LocationService. On connect it keeps the binder cast to LocationServiceBinder and
 * raises ServiceConnected with the uncast binder. On disconnect it clears the kept binder.
 */
using System;
using Android.Content;
using Android.OS;

namespace ZensaRen.Droid.Services
{
    /// <summary>
    /// The app's connection to LocationService: keeps the binder it is given and raises ServiceConnected.
    /// </summary>
    public class LocationServiceConnection : Java.Lang.Object, IServiceConnection
    {
        /// <summary>
        /// The empty delegate lets OnServiceConnected raise the event without a null check.
        /// </summary>
        public event EventHandler<ServiceConnectedEventArgs> ServiceConnected = delegate { };

        public LocationServiceBinder Binder { get; set; }

        public LocationServiceConnection(LocationServiceBinder binder)
        {
            Binder = binder;
        }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            Binder = service as LocationServiceBinder;
            ServiceConnected(this, new ServiceConnectedEventArgs { Binder = service });
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            Binder = null;
        }
    }
}
