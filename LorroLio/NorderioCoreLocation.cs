/*
 * Exposes one shared entry point for trip and location tracking, where every instance member
 * forwards to a static private implementation object. Instance creates that implementation and the
 * facade together under a static lock, so the members only work once Instance has been read. Key
 * is a disposable that exits a monitor on the object it was given, so a using block can release a
 * lock that was entered elsewhere.
 */
using System;

using LorroLio.DataAccess;
using LorroLio.Services;


namespace LorroLio
{
	/// <summary>
	/// The constructor only stores the object and never enters its monitor. The calling thread must
	/// already hold that monitor, for example through Monitor.Enter on the same object, or
	/// Dispose's Monitor.Exit throws SynchronizationLockException.
	/// </summary>
	public class Key : IDisposable
	{
		private Object padlock;
		public Key(Object locker)
		{
			padlock = locker;
		}
		public void Dispose()
		{
			System.Threading.Monitor.Exit(padlock);
		}
	}

	public class NorderioCoreLocation
	{
		static NorderioCoreLocation instance = null;
		/// <summary>
		/// This is static and shared by the facade, and every instance member reads it. It is
		/// assigned only inside Instance, before the facade itself is assigned.
		/// </summary>
		static NorderioCoreLocationPrivate privateInstance;

		public const int INSERT_FREQUENCY_SECONDS = 60;
		public const int HANDSETDATA_INSERT_FREQUENCY_SECONDS = 1000;


		public bool InTrip
		{
			get { return privateInstance.InTrip; }
		}
		public GpsPosition CurrentPosition
		{
			get
			{
				return privateInstance.CurrentPosition;
			}
		}
		public double TripOdo
		{
			get
			{
				return privateInstance.TripOdo;
			}
		}
		public DateTime startedAt
		{
			get
			{
				return privateInstance.CurrentTrip.StartTime;
			}
		}
		public SensorData lastAccel
		{
			get
			{
				return privateInstance.lastAccel;
			}
		}
		public void CheckPermissions()
		{
			privateInstance.CheckPermissions();
		}
		/// <summary>
		/// The handler is added to the private instance's location manager event, not to an event
		/// on this class. Nothing here removes it, so repeated calls add duplicate subscriptions.
		/// </summary>
		public void SetBeaconFoundEventHandler(EventHandler<IBeaconFoundEventArgs> handler)
		{
			privateInstance._locMgr.beaconFound += handler;
		}

		public void SetTripStartEventHandler(EventHandler<TripStartingEventArgs> handler)
		{
			privateInstance.tripStarting += handler;
		}

		public void SetGeofenceAtCurrentLocation()
		{
			privateInstance.SetGeofenceAtCurrentLocation();
		}

		public void HandleLocationChanged(object sender, ILocationEventArgs e)
		{
			privateInstance.HandleLocationChanged(sender, e);
		}

		public void ConfigureDynamicBeaconName(int BeaconMajor, int BeaconMinor, string obdDevice)
		{
			privateInstance.ConfigureDynamicBeaconName(BeaconMajor, BeaconMinor, obdDevice);
		}

		public void StartTrip(AutoStartReason startReason)
		{
			privateInstance.StartTrip(startReason);
		}
		public void StartTrip()
		{
			privateInstance.StartTrip();
		}
		public void ResetManualStopTrip()
		{
			privateInstance.ResetManualStopTrip();
		}
		public void ManualStopTrip(AutoStopReason r)
		{
			privateInstance.ManualStopTrip(r);
		}
		public void ManualStopTrip()
		{
			privateInstance.ManualStopTrip();
		}

		/// <summary>
		/// This lock guards only the creation inside Instance. None of the forwarded calls take it.
		/// </summary>
		static readonly Object padlock = new Object();

		/// <summary>
		/// Lazily creates the facade and its private instance together on first access, under a
		/// lock, so concurrent first calls share one pair and never see the facade without it.
		/// </summary>
		public static NorderioCoreLocation Instance
		{
			get
			{
				lock (padlock)
				{
					if (instance == null)
					{
						privateInstance = new NorderioCoreLocationPrivate();
						instance = new NorderioCoreLocation();
					}
				}
				return instance;
			}
		}

		public void AttemptAutoStart(AutoStartReason reason)
		{
			privateInstance.AttemptAutoStart(reason);
		}

		public void AttemptStop(AutoStopReason reason)
		{
			privateInstance.AttemptStop(reason);
		}
	}
}
