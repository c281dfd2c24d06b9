/*
 * Synchronises locally recorded trips with the backend and caches what the server sends back.
 * PerformServerComms is the entry point: it sends a periodic heartbeat, uploads pending trips,
 * fetches trip scores and server data, then pushes device settings. It records success in
 * Settings.LastServerComms and resets that value to DateTime.MinValue when a step fails. Results
 * land in TrackingDatabase or in Settings properties. A static in-progress flag keeps unforced
 * runs from overlapping, a one-slot semaphore lets only one UploadTrip work at a time, and most
 * methods catch their own exceptions rather than letting them reach the caller.
 */
namespace LorroLio.DataAccess
{
    using LorroLio.Helpers;
    using LorroLio.Services;
    using Newtonsoft.Json.Linq;
    using Plugin.Connectivity;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    public class TripManagement
    {
        /// <summary>
        /// One slot: UploadTrip waits on it before any work and releases it in finally, so uploads
        /// started from any caller run one at a time, queued rather than rejected.
        /// </summary>
        static SemaphoreSlim SlowStuffSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Resolved once through DependencyService when the class is first used, and shared by
        /// every method here that reports an exception.
        /// </summary>
        static ILoggingService _logger = DependencyService.Get<ILoggingService>();
        /// <summary>
        /// A plain static flag with no locking; PerformServerComms sets it and clears it in
        /// finally, and while it is set only an unforced call is turned away.
        /// </summary>
        static bool ServerCommsInProgress = false;

        public static TripOverview LastCompletedTrip()
        {
            return TrackingDatabase.Instance.GetLastCompleteTrip();
        }

        /// <summary>
        /// Returns false only when there is no network connection or when an unforced call finds
        /// another run active. Otherwise it returns true even if steps failed, because those
        /// failures are reported and leave LastServerComms at DateTime.MinValue.
        /// </summary>
        public static async Task<bool> PerformServerComms(bool forceRefresh, string reference)
        {
            Log.Verbose("PerformServerComms-Start-" + reference + " ForceRefresh: " + forceRefresh.ToString());
            if (forceRefresh)
            {
                // Forcing clears the last sync time before anything else, so a forced call that
                // then finds no network still leaves it at DateTime.MinValue.
                Settings.LastServerComms = DateTime.MinValue; //Force 
            }
            if (!CrossConnectivity.Current.IsConnected)
            {
                Log.Verbose("PerformServerComms-Start No Network Connection");
                return false;
            }
            if (ServerCommsInProgress && !forceRefresh)
            {
                Log.Verbose("PerformServerComms-Start-CallInProgressReturning");
                return false;
            }
            try {
                // Set inside the outer try so that the finally clears it on every path after this
                // point, including exceptions.
                ServerCommsInProgress = true;

                try
                {
                    MessagingCenter.Send(new object(), "Perform_Server_Comms");
                    //Send UDP heartbeat every six hours
                    if (Settings.LastHeartBeat.AddHours(6) < DateTime.UtcNow)
                    {
                        try
                        {
                            var heartbeatProperties = new Dictionary<string, string>();
                            var database = TrackingDatabase.Instance;
                            // Counted before the upload step below runs, so the heartbeat reports
                            // the backlog as it stood at the start of this run.
                            heartbeatProperties.Add("TripsToUpload",
                                database.GetAllNotUploadedTrips().Count().ToString());
                            await DorvaTia.SendUdpMessageToBackendTask(
                                DorvaTia.UdpMessageType.Heartbeat, heartbeatProperties);
                            // Stamped only after the send completes; a failed send keeps the old
                            // time, so the next run tries again.
                            Settings.LastHeartBeat = DateTime.UtcNow;
                        }
                        catch (Exception e)
                        {
                            _logger.ReportException(e);
                        }
                    }
               
                    try //First upload any outstanding trips
                    {
                        // The uploads finish before the scores are fetched; errors inside are
                        // caught in that method.
                        await UploadAllNotUploaded();
                    }
                    catch (Exception e)
                    {
                        Settings.LastServerComms = DateTime.MinValue; //Retry next time
                        _logger.ReportException(e);
                    }
                    
                    try
                    {
                        // Scores are fetched before server data, and both must return true for the
                        // sync time to advance; e.g. scores true and server data false resets it
                        // to DateTime.MinValue.
                        var success1 = await GetOutstandingTripScores();
                        var success2 = await GetServerData();
                        if (success1 && success2)
                        {
                            Settings.LastServerComms = DateTime.UtcNow;
                        }
                        else
                        {
                            Settings.LastServerComms = DateTime.MinValue; //Retry next time
                        }
                        // Runs whatever the two results above were; its result does not affect
                        // LastServerComms.
                        var success3 = await UpdateSettingsWithServer();
                        MessagingCenter.Send(new object(), "GPS_UPDATE");
                    }
                    catch (Exception e)
                    {
                        Settings.LastServerComms = DateTime.MinValue; //Retry next time
                        _logger.ReportException(e);
                    }
                    // Sent again outside the try, so subscribers get a GPS_UPDATE even when a step
                    // above threw before the first send.
                    MessagingCenter.Send(new object(), "GPS_UPDATE");
                    // With AlwaysUploadLogs on, logs go up on every run that gets past the network
                    // and in-progress checks.
                    if (Settings.AlwaysUploadLogs)
                    { 
                        _logger.UploadLogs();
                    }

                }
                catch (Exception e)
                {
                    _logger.ReportException(e);
                }
                Log.Verbose("PerformServerComms Stop");
                return true;
            }
            finally  {
                ServerCommsInProgress = false;
            }
        }  

        /// <summary>
        /// Uploads pending trips one after another, awaiting each one in turn. Old data is cleaned
        /// first, and the list is copied with ToList before the loop because UploadTrip can delete
        /// trips. Per-trip results are ignored: a trip that UploadTrip leaves in place stays
        /// pending for the next run, and an exception stops the remaining uploads.
        /// </summary>
        public static async Task UploadAllNotUploaded()
        {
            try
            {
                var database = TrackingDatabase.Instance;
                database.CleanUpOldData();
                var trips = database.GetAllNotUploadedTrips().ToList();
                Log.Verbose("UploadAllNotUploaded TripCount: " + trips.Count);
                foreach (var trip in trips)
                {
                    await UploadTrip(trip);
                }
            }
            catch (Exception e)
            {
                _logger.ReportException(e, "UploadAllNotUploaded");
            }
        }

        /// <summary>
        /// Requires an authenticated service; it sends no parameters and reads Trips and
        /// Notifications arrays alongside Result. Returns true whenever Result is Ok, even if
        /// processing the arrays then fails. Returns false for a null or non-Ok response and for
        /// any exception from the call, which is not reported.
        /// </summary>
        public static async Task<bool> GetServerData()
        {
            try
            {
                var dataParameters = new Dictionary<string,object>
                {
                };
                var service = DorvaTia.Instance;
                if (!service.IsAuthenticated) return false;
                var res = await service.CallWebserviceJson(DorvaTia.ServiceEndPoint.LantaTraMobileApi, "ServerData",
                    dataParameters);
                if (res != null && (string)res["Result"] == "Ok")
                {
                    try
                    {
                        // Merges into the cached trip list: a server trip is added only when its
                        // TripId is not already present, so cached entries are never replaced by
                        // newer server copies, and a trip that fails to deserialize is skipped.
                        var oldTripList = Settings.ServerTripList;
                        if (oldTripList == null)
                        { 
                            oldTripList = new List<ServerTrip>();           
                        }
                        foreach (var trip in res["Trips"])
                        {
                            try
                            {
                                var serverTrip = trip.ToObject<ServerTrip>();
                                if (!oldTripList.Select(x => x.TripId).ToList().Contains(serverTrip.TripId))
                                {
                                    oldTripList.Add(serverTrip);
                                }
                            }
                            catch (Exception)
                            {
                                //Unparsable Trip - forget it                           
                            }

                        }
                        //Remove trips gathered more than 60 days back. Can be added again by the server
                        var cutOffDate = DateTime.UtcNow.AddDays(-60);
                        // ToList takes a copy, so the removals below do not alter the sequence
                        // being enumerated.
                        var oldTrips = oldTripList.Where(x => x.StartedAt < cutOffDate).ToList(); 
                        foreach (var oldTrip in oldTrips)
                        {
                            oldTripList.Remove(oldTrip);
                        }

                        Settings.ServerTripList = oldTripList;

                        // Notifications replace the cached list wholesale rather than being
                        // merged. One that fails to deserialize jumps to the catch below, leaving
                        // the old notifications in Settings while the trip list above is already
                        // saved.
                        var notifications = new List<ServerMobileNotification>();
                        foreach (var note in res["Notifications"])
                        {
                            notifications.Add(note.ToObject<ServerMobileNotification>());
                        }
                        Settings.MobileNotificationList = notifications;
                    }
                    catch (Exception e)
                    {
                        _logger.ReportException(e);
                    }
                    
                    return true;
                }
                // Reached only for a null or non-Ok response; subscribers still get GPS_UPDATE
                // before false is returned.
                MessagingCenter.Send(new object(), "GPS_UPDATE");
            }
            catch (Exception)
            {               
                return false;
            }
            return false;
        }
        
        /// <summary>
        /// Builds a comma-separated list of unscored trip ids; e.g. two trips give "id1,id2" once
        /// TrimEnd drops the trailing comma. With no unscored trips the list is empty but the call
        /// still goes out, because the same response carries device events, the policy, device
        /// totals and achievements. Returns true whenever Result is Ok, even if processing then
        /// fails.
        /// </summary>
        public static async Task<bool> GetOutstandingTripScores()
        {
            try
            {
                var db = TrackingDatabase.Instance;
                db.CleanUpOldData();
                var unscoredTrips = db.GetAllUnScoredTrips().ToList();
                var tripGuidList = "";
                foreach (var t in unscoredTrips)
                {
                    tripGuidList += t.TripId.ToString() + ",";
                }
                tripGuidList = tripGuidList.TrimEnd(',');
                var dataParameters = new Dictionary<string, object>
                {
                    { "GuidList", tripGuidList }
                };
                var service = DorvaTia.Instance;
                // The authentication check comes after the cleanup and list building, so an
                // unauthenticated call still runs CleanUpOldData.
                if (!service.IsAuthenticated) return false;
                var res = await service.CallWebserviceJson("GetScoresForTrips", dataParameters);
                if (res != null && (string)res["Result"] == "Ok")
                {
                    try
                    {
                        foreach (var deviceEvent in res["DeviceEvents"])
                        {
                            // A re-orientation request dated on or before
                            // Settings.LastOrientationDate is ignored; a newer one sets
                            // ResetOrientation.
                            if ((string)deviceEvent["Type"] == "ReOrientationRequest" && (DateTime)deviceEvent["ValidFrom"] > Settings.LastOrientationDate)
                            {
                                Settings.ResetOrientation = true;
                            }
                            if ((string)deviceEvent["Type"] == "RequestLogFiles")
                            {
                                // Each RequestLogFiles event triggers its own log upload.
                                DependencyService.Get<ILoggingService>().UploadLogs();
                            }

                        }
                        // Each scored trip is updated in the local database. A bad id, status or
                        // score throws, which ends this loop and, through the catch, skips the
                        // policy, totals and achievements below.
                        foreach (var t in res["Data"])
                        {                           
                            var tripGuid = Guid.Parse(t["TripId"].ToString());
                            var trip = db.GetTripById(tripGuid);
                            trip.StartRevGeo = (string)t["StartRevGeo"];
                            trip.EndRevGeo = (string)t["EndRevGeo"];
                            // TripStatus must be a TripOverview.ServerStatus member name or
                            // numeric value; Enum.Parse throws for anything else.
                            trip.Status = (TripOverview.ServerStatus)Enum.Parse(typeof(TripOverview.ServerStatus), t["TripStatus"].ToString());
                            trip.CombinedScore = double.Parse(t["TripScore"].ToString());
                            db.UpdateTrip(trip);
                        }
                        try
                        {
                            // Any exception while reading the policy, including a missing Policy
                            // field, clears CurrentPolicy rather than keeping the previous one.
                            Settings.CurrentPolicy = res["Policy"].ToObject<ServerPolicy>();
                        }
                        catch (Exception)
                        {
                            Settings.CurrentPolicy = null;
                        }                        
                        // The device totals arrive as strings with dot decimals, whatever the
                        // phone's culture.
                        Settings.DeviceStatsTotalValidDistanceKm = double.Parse((string)res["DeviceStatsTotalValidDistanceKm"], System.Globalization.CultureInfo.InvariantCulture);
                        Settings.DeviceStatsTotalValidTripCount = int.Parse((string)res["DeviceStatsTotalValidTripCount"]);
                        Settings.DeviceStatsTotalValidDurationMinutes = double.Parse((string)res["DeviceStatsTotalValidDurationMinutes"], System.Globalization.CultureInfo.InvariantCulture);
                        var avAch = res["AvailableAchievements"];
                        var obtAch = res["ObtainedAchievements"];
                        // Both achievement lists are saved as raw JSON text through ISaveAndLoad,
                        // and are reached only if the totals above parsed.
                        DependencyService.Get<ISaveAndLoad>().SaveText("allAch.txt", avAch.ToString());
                        DependencyService.Get<ISaveAndLoad>().SaveText("obtainedAch.txt", obtAch.ToString());
                    }
                    catch (Exception e)
                    {
                        _logger.ReportException(e, "GetOutstandingTripScores");
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.ReportException(e, "GetOutstandingTripScores2");
            }
            return false;
        }

        /// <summary>
        /// Sends the payload as a realtime tracking UDP message only when Settings.RealTimeTracking
        /// is on; otherwise the payload is dropped. Nothing is awaited or returned.
        /// </summary>
        public static void RealtimeClientPing(Dictionary<string, string> payload)
        {
            if (Settings.RealTimeTracking)
            {
                DorvaTia.SendUdpMessageToBackend(
                    DorvaTia.UdpMessageType.RealtimeTripTracking, payload);
            } 
        }

        /// <summary>
        /// Sends the stored GPS points from startTime up to now and asks the server whether the
        /// trip looks like rail travel. Returns true only for an IsRail result, after raising a
        /// debug notification that shows Message as a certainty percentage and sending a heartbeat
        /// tagged RailTripDetected. NotRail, a null or other response, and exceptions all give
        /// false.
        /// </summary>
        public static async Task<bool> PerformRailCheck(DateTime startTime)
        {
            try
            {
                Log.Debug("Perform RailCheck of active trip: ");
                var service = DorvaTia.Instance;
                var gpsPositions = TrackingDatabase.Instance.GetTripGpsPointsByDate(startTime, DateTime.UtcNow).ToList();
                var dataParameters = new Dictionary<string, object>
                {
                    { "GpsPositions",  gpsPositions}
                };
                Log.Debug("GpsPosition Count: " + gpsPositions.Count.ToString());
                var res = await service.CallWebserviceJson("XamarinCheckForRailTrip", dataParameters);
                if (res != null && (string)res["Result"] == "IsRail")
                {
                    DependencyService.Get<ILocalNotification>().RaiseLocalNotification(NotificationClass.Debug, "Drive Monitor", "Detected rail trip, certainty " + (string)res["Message"] + "%");
                    var properties = new Dictionary<string, string>();
                    properties.Add("RailTripDetected", (string)res["Message"]);
                    DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.Heartbeat, properties);
                    return true;
                }
                if (res != null && (string)res["Result"] == "NotRail")
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                _logger.ReportException(e);
            }
            return false;
        }


        /// <summary>
        /// Uploads one trip with its GPS, sensor and handset sensor data, and returns true only
        /// when the server answers Ok. The semaphore is taken first, so every return below, early
        /// ones included, passes through the finally that releases it.
        /// </summary>
        public static async Task<bool> UploadTrip(TripOverview trip)
        {
            try
            {
                Log.Verbose("UploadTrip: " + trip.TripId);
                await SlowStuffSemaphore.WaitAsync();
                Log.Verbose("Start UploadTrip inside semaphore: " + trip.TripId);
                // In WiFi-only mode without a WiFi connection the trip is left untouched, so it
                // stays pending for a later run.
                if (Settings.WiFiOnlyUpload && !CrossConnectivity.Current.ConnectionTypes.Contains(Plugin.Connectivity.Abstractions.ConnectionType.WiFi))
                {
                    return false; //WifiOnly upload mode - no worky righty with callular
                }
                
                Log.Debug("Starting upload of trip: " + trip.TripId.ToString());

                // An end time still at DateTime.MinValue gives no usable date range for the
                // points, so the trip is left as it is.
                if (trip.EndTime == DateTime.MinValue)
                {
                    Log.Debug("Endtime is MinValue"); //retry upload
                    return false;
                }
                var auth = DorvaTia.Instance;

                var db = TrackingDatabase.Instance;
                var gpsDataPoints = db.GetTripGpsPointsByDate(trip.StartTime, trip.EndTime).ToList();

                // With between 1 and 19 points, e.g. 5, the trip and its data are deleted locally.
                // Zero points does not match this test, so such a trip is uploaded with an empty
                // GPS list.
                if (gpsDataPoints.Count > 0 && gpsDataPoints.Count < 20)
                {
                    //Not much to upload. Delete trip!
                    db.DeleteTripSensorDataById(trip.TripId);
                    db.DeleteTripGpsPointsByDate(trip.StartTime, trip.EndTime);
                    db.DeleteTripById(trip.TripId);
                    Log.Debug("Too short, deleting trip: " + trip.TripId.ToString());
                    return false;
                }

                var sensorDataPoints = await db.GetSensorDataByTripId(trip.TripId);
                // More than 20 sensor samples per GPS point, e.g. 30 points with 601 samples,
                // marks the first point in the list being sent; nothing is saved back to the
                // database here.
                if (sensorDataPoints.Count > gpsDataPoints.Count * 20 && gpsDataPoints.Count > 0)
                {
                    gpsDataPoints.First().Key = "SensorDataCurrupt";
                    gpsDataPoints.First().Value = "SensorDataCount: " + sensorDataPoints.Count.ToString();
                }
                var handsetSensorDataPoints = new List<HandsetSensorData>();
                // Handset sensor data is optional: if loading it fails, the error is reported and
                // the upload goes ahead with an empty list.
                try
                {
                    handsetSensorDataPoints = await db.GetHandsetSensorDataByTripId(trip.TripId);

                }
                catch (Exception e)
                {
                    _logger.ReportException(e);
                }

                // Enum and bool fields are sent as their ToString text.
                var dataParameters = new Dictionary<string, object>
                {
                    { "GpsPositions",  gpsDataPoints},
                    { "TripId", trip.TripId.ToString()},
                    { "StartReason", trip.StartReason.ToString()},
                    { "StopReason",trip.StopReason.ToString() },
                    { "Type",trip.Type.ToString() },
                    { "Mode",trip.Mode.ToString() },
                    { "IsPrivate", trip.IsPrivate.ToString()},
                    { "SensorData", sensorDataPoints},
                    { "HandsetSensorData", handsetSensorDataPoints}

                };
                Log.Debug("UploadTrip GpsPosition Count: " + gpsDataPoints.Count.ToString());
                Log.Debug("UploadTrip SensorData Count: " + sensorDataPoints.Count.ToString());
                var res = await auth.CallWebserviceJson("XamarinUploadTrip", dataParameters);
                // Updated marks the trip uploaded but keeps its status and its local GPS and
                // sensor data. Control then reaches the NOk check, logs the unknown state and
                // returns false.
                if (res!=null && (string)res["Result"] == "Updated")
                {
                    trip.Uploaded = true;
                    db.UpdateTrip(trip);
                }
                // Ok is the only path that returns true: the trip record is kept with its new
                // status and reverse-geocoded names, while its raw sensor and GPS data are
                // deleted.
                if (res != null && (string)res["Result"] == "Ok")
                {
                    Log.Debug("Upload complete trip: " + trip.TripId.ToString());
                    trip.Uploaded = true;
                    trip.Status = TripOverview.ServerStatus.Uploaded;
                    trip.StartRevGeo = (string)res["StartRevGeo"];
                    trip.EndRevGeo = (string)res["EndRevGeo"];
                    db.UpdateTrip(trip);
                    db.DeleteTripSensorDataById(trip.TripId);
                    db.DeleteTripGpsPointsByDate(trip.StartTime, trip.EndTime);
                    Log.Debug("Trip uploaded and data deleted: " + trip.TripId.ToString());
                    return true;
                }
                if (res != null && (string)res["Result"] == "NOk")
                {
                    Log.Debug("UploadTrip complete with errors: " +(string)res["Reason"]);
                    // Only NotEnoughGpsPoints removes the trip; other NOk reasons leave it in
                    // place for another attempt.
                    if ((string)res["Reason"] == "NotEnoughGpsPoints")
                    {
                        db.DeleteTripSensorDataById(trip.TripId);
                        db.DeleteTripGpsPointsByDate(trip.StartTime, trip.EndTime);
                        db.DeleteTripById(trip.TripId);
                        Log.Debug("Server rejected, deleting trip: " + trip.TripId.ToString());
                    }
                }
                else
                {
                    Log.Debug("UploadTrip unknown state");
                }
     
            }
            catch (Exception e)
            {
                _logger.ReportException(e, "UploadTrip");
            }
            finally
            {
                SlowStuffSemaphore.Release();
            }
            return false;
        }

        /// <summary>
        /// Sends the current settings as JSON and, on Ok, stores LatestDongleFirmware from the
        /// reply. Returns false only when the service is not authenticated. A failed call, a non-Ok
        /// reply or an exception still gives true, and exceptions are not reported.
        /// </summary>
        internal static async Task<bool> UpdateSettingsWithServer()
        {
            try
            {
                var service = DorvaTia.Instance;
                if (!service.IsAuthenticated) return false;
                var dataParameters = new Dictionary<string, object>
                {
                    { "Settings", Settings.CurrentSettingsAsJson()}
                };
                var res = await service.CallWebserviceJson("DeviceSettingsManagement", dataParameters);
                if (res["Result"] !=null && (string)res["Result"] == "Ok")
                {
                  Settings.LatestDongleFirmware = (string)res["LatestDongleFirmware"];
                  return true;
                }
            }
            catch (Exception)
            {
            }
            return true;
        }

         /// <summary>
         /// Asks the server for a driver feedback UrlId and returns it on Ok; a non-Ok reply or an
         /// error gives an empty string.
         /// </summary>
         public static async Task<string> GetDriverFeedbackMagicKey()
        {
            try
            {
                var service = DorvaTia.Instance;
                var dataParameters = new Dictionary<string, object>
                {
                };
                var res = await service.CallWebserviceJson("GetMobileUrlForDriverFeedback", dataParameters);
                if (res != null && (string)res["Result"] == "Ok")
                {
                    return (string)res["UrlId"];
                }
            }
            catch (Exception e)
            {
                _logger.ReportException(e);
            }
            return "";
        }


        /// <summary>
        /// Uses the same request pattern for one trip's UrlId, but errors are swallowed without
        /// being reported; a non-Ok reply or an exception gives an empty string.
        /// </summary>
        public static async Task<string> GetTripMagicKey(TripOverview trip)
        {
            try
            {
                var service = DorvaTia.Instance;
                var dataParameters = new Dictionary<string, object>
                {
                    { "TripId", trip.TripId.ToString()}
                };
                var res = await service.CallWebserviceJson("GetMobileUrlForTrip", dataParameters);
                if ((string)res["Result"] == "Ok")
                {
                    return (string) res["UrlId"];
                }
            }
            catch (Exception)
            {
            }
            return "";
        }
    }
}
