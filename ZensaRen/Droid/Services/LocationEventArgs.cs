using System;
using LorroLio.DataAccess;
using LorroLio.Services;

namespace ZensaRen.Droid.Services
{
    /// <summary>
    /// Carries one location fix to handlers of locationObtained.
    /// </summary>
    public class LocationEventArgs : EventArgs, ILocationEventArgs
    {
        public GpsPosition position { get; set; }
    }
}
