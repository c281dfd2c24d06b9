/*
 * Event data carrying the binder a bound service returned.
 */
using System;
using Android.OS;

namespace ZensaRen.Droid.Services
{
    public class ServiceConnectedEventArgs : EventArgs
    {
        public IBinder Binder { get; set; }
    }
}
