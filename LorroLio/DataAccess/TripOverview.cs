/*
 * Holds one trip's summary as a SQLite row keyed by TripId and turns it into display text.
 * Properties marked [Ignore] are not columns; they are computed from the stored ones on every
 * read. Status, Type and Mode all feed PrettyStartDateAndRejectReason. An EndTime left at
 * DateTime.MinValue marks a trip with no end: PrettyDuration then shows "-", and GetTripPositions
 * widens the range it asks TrackingDatabase.Instance for.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LorroLio.Services;

using SQLite;

using LorroLio.Helpers;

namespace LorroLio.DataAccess
{
	public class TripOverview
	{
	
		/// <summary>
		/// Any value other than Driver appends " | Passenger" to PrettyStartDateAndRejectReason.
		/// </summary>
		public enum TripType {
			Driver,
			Passenger
		}

		/// <summary>
		/// Car adds no label to PrettyStartDateAndRejectReason; each of the other three appends its
		/// name.
		/// </summary>
		public enum TripMode {
			Car,
			Motorbike,
			Bike,
			PublicTransport
		}
	
		/// <summary>
		/// Values 1 to 6 are rejection reasons and appear in the readable summary; 99 to 101 are
		/// processing states; 102 and up are the server's other trip states.
		/// </summary>
		public enum ServerStatus
		{
			None = 0,
			TooShort = 1,
			TooLong = 2,
			MapMatchErrorOverThreshold = 3,
			GpsSuspectOverThreshold = 4,
			RailPercentThresholdExceeded = 5,
			NotEnoughGpsData = 6,
			NotProcessed = 99,
			NotUploaded = 100,
			Uploaded = 101,
			Canceled = 102,
			Finalized = 103,
			Completed = 104,
			Incomplete = 105,
			Ready = 106,
			Unknown = 107,
			Manual = 108,
			Transfer = 109
		}

		public TripOverview ()
		{
			TripId = Guid.NewGuid ();
			// New trips start as NotUploaded, which the summary text shows as "Uploading".
			Status = ServerStatus.NotUploaded;
			Type = TripType.Driver;
			Mode = TripMode.Car;
			StartReason = AutoStartReason.None;
			StopReason = AutoStopReason.None;
			StartRevGeo = "";
			EndRevGeo = "";
			// -1 keeps PrettyScore at "-" until a positive score is set.
			CombinedScore = -1;
			IsPrivate = true;
			DriverId = Guid.Empty;
			VehicleId = Guid.Empty;
		}
	
		[PrimaryKey]
		public Guid TripId { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }
		public double DistanceKm { get; set; }
		public bool Uploaded { get; set; }
		public ServerStatus Status { get; set; }
		public double? CombinedScore { get; set; }
		public string StartRevGeo { get; set; }
		public string EndRevGeo { get; set; }
		public AutoStartReason StartReason { get; set; }
		public AutoStopReason StopReason { get; set; }
		public TripType Type {get;set;}
		public TripMode Mode { get; set; }
		public bool IsPrivate { get; set; }
		public Guid DriverId { get; set; }
		public Guid VehicleId { get; set; }
	
		[Ignore]
		public string PrettyDuration { get { 
			if (EndTime > DateTime.MinValue) {
				var td = EndTime - StartTime;
				var tripLength = "";
				if (td.TotalMinutes < 1) {
					tripLength = string.Format("{0} Second", td.Seconds);
					if (td.Seconds > 1)
						tripLength += "s";
					return tripLength;
				} else if (td.TotalHours < 1) {
					// 90 seconds has TotalMinutes 1.5 and gives "1 Minute"; seconds past the last
					// whole minute are dropped.
					tripLength = string.Format("{0} Minute", td.Minutes);
					if (td.Minutes > 1)
						tripLength += "s";
					return tripLength;
				} else {
					// Casting TotalHours rather than using td.Hours folds whole days into the hour
					// count, so 26h 5m reads "26 Hours 05 Minutes".
					tripLength = string.Format("{0} Hour", (int)td.TotalHours);
					if ((int)td.TotalHours > 1)
						tripLength += "s";
					if (td.Minutes > 0) {
						tripLength += string.Format(" {0:D2} Minute", td.Minutes);
						if (td.Minutes > 1)
							tripLength += "s";
					}
					return tripLength;
				}
			}
			return "-";
		} }

		[Ignore]
		public string PrettyDistance { get { 
				// Zero or negative distances skip the Settings formatter and show "0.00" followed
				// by the unit postfix.
				if (DistanceKm > 0) {
					return Settings.GetFormattedDistanceAndUnit(DistanceKm);
				}
				return "0.00 " + Settings.GetDistanceUnitPostfix();
			} }

		[Ignore]
		public string PrettyStartDate { get {
				return StartTime.ToLocalTime().ToString("dnn MMMM yyyy", true);
		} }
	
		[Ignore]
		public string PrettyStartDateAndRejectReason { get {
				
				var str = StartTime.ToLocalTime().ToString("dnn MMMM yyyy", true);
				// Both GPS threshold rejections read "Poor GPS", NotProcessed and Uploaded both
				// read "Processing", and statuses 102 and up add nothing; e.g. a TooShort
				// passenger bike trip gives "<date> | Too short | Passenger | Bike".
				switch (Status) {
					case ServerStatus.GpsSuspectOverThreshold:
						str += " | Poor GPS";
						break;
					case ServerStatus.MapMatchErrorOverThreshold:
						str += " | Poor GPS";
						break;
					case ServerStatus.None:
						str = str ?? "";
						break;
					case ServerStatus.NotEnoughGpsData:
						str += " | Not enough data";
						break;
					case ServerStatus.NotProcessed:
						str += " | Processing";
						break;
					case ServerStatus.NotUploaded:
						str += " | Uploading";
						break;
					case ServerStatus.RailPercentThresholdExceeded:
						str += " | Train";
						break;
					case ServerStatus.TooLong:
						str += " | Too long";
						break;
					case ServerStatus.TooShort:
						str +=  " | Too short";
						break;
					case ServerStatus.Uploaded:
						str += " | Processing";
						break;
				}

				if (Type != TripType.Driver) {
					str += " | Passenger";
				}

				switch (Mode) {
					case TripMode.Bike:
						str += " | Bike";
						break;
					case TripMode.Motorbike:
						str += " | Motorbike";
						break;
					case TripMode.PublicTransport:
						str += " | Public Transport";
						break;
				}
				return str;
		}}
	
		[Ignore]
		public string PrettyStatus { get { return Status.ToString(); } }

		[Ignore]
		public string PrettyScore { get { 
				// Null, zero and negative scores, including the -1 default, show "-"; Math.Round
				// uses banker's rounding, so 86.5 gives "86%" and 87.6 gives "88%".
				if (CombinedScore.HasValue && CombinedScore > 0) {
					return Math.Round(CombinedScore.Value, 0).ToString() + "%";
				}
				return "-";
			} }

		[Ignore]
		public string PrettyStartTimeLocation { get { 
			
				// A null or empty StartRevGeo shows as "-" after the local time, e.g. "08:15 | -".
				return StartTime.ToLocalTime().ToString("HH:mm | ") +
						(string.IsNullOrEmpty(StartRevGeo) ? "-" : StartRevGeo);
			} }

		[Ignore]
		public string PrettyEndTimeLocation { get { 
			
				return EndTime.ToLocalTime().ToString("HH:mm | ") +
						(string.IsNullOrEmpty(EndRevGeo) ? "-" : EndRevGeo);
			} }
            
		public List<GpsPosition> GetTripPositions() {
			var endTime = EndTime;
			// With no end time set, DateTime.MaxValue makes the query take every point from
			// StartTime onward.
			if (EndTime == DateTime.MinValue)
				endTime = DateTime.MaxValue;
			return TrackingDatabase.Instance.GetTripGpsPointsByDate (StartTime, endTime).ToList ();
		}

    }
}
