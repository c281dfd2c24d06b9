using System;

namespace LorroLio
{
	/// <summary>
	/// Raised when a trip is about to start.
	/// </summary>
	public class TripStartingEventArgs : EventArgs
	{
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:LorroLio.TripStartingEventArgs"/> aborts the trip
		/// start.
		/// </summary>
		/// <value><c>true</c> if the trip start is aborted; otherwise, <c>false</c>.</value>
		public bool AbortTripStart { get; set; }
	}
}
