/*
 * Keeps trips (TripOverview rows) and GPS points in one shared SQLite connection, and keeps
 * batches of raw sensor samples as JSON files in a "TripData-<tripId>" folder per trip. A trip
 * counts as open while its EndTime equals DateTime.MinValue: StartTrip either reuses the open trip
 * or closes it as stale and inserts a new one, and CompleteTrip sets the end time and distance
 * from the trip's GPS points. At first use, the constructor scans all stored points and creates
 * trips for runs of points that no trip covers. Point queries use half-open tick ranges, and trip
 * changes are announced with the "GPS_UPDATE" message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.DeviceInfo;
using Serilog;
using Xamarin.Forms;
using Newtonsoft.Json;

using LorroLio.Helpers;
using LorroLio.DataAccess;

using Polly;
using System.Dynamic;
using PCLStorage;


namespace LorroLio.Services
{
    public class TrackingDatabase
    {
        /// <summary>
        /// Guards trip start, insert and completion. C# locks are reentrant, so StartTrip can call
        /// InsertNewTrip and CompleteTrip, which take it again, on the same thread without
        /// blocking.
        /// </summary>
        static object locker = new object();
        /// <summary>
        /// A single connection shared by every caller. It is set once by the constructor.
        /// </summary>
        public static SQLite.SQLiteConnection database;
        public static ILoggingService _logger;

        static TrackingDatabase instance;     //Singleton
        static readonly object instanceLocker = new object();
        /// <summary>
        /// Created on first access, under the lock so threads share one. That first access opens
        /// the connection and creates the tables.
        /// </summary>
        public static TrackingDatabase Instance
        {
            get
            {
                lock (instanceLocker)
                {
                    if(instance == null)
                    {
                        instance = new TrackingDatabase();
                    }
                }

                return instance;
            }
        }
        
        /// <summary>
        /// The logger is fetched first so the catch can report a failure in any later step. A 5 s
        /// busy timeout makes calls wait on a locked database rather than fail at once. Both tables
        /// are created before CheckConsistency queries them.
        /// </summary>
        TrackingDatabase()
        {
         
         
            try
            {
             
                _logger = DependencyService.Get<ILoggingService>(DependencyFetchTarget.GlobalInstance);
               
                database = DependencyService.Get<ISQLite>(DependencyFetchTarget.GlobalInstance).GetConnection();
          
                database.BusyTimeout = TimeSpan.FromSeconds(5);

                database.CreateTable<TripOverview>();
                database.CreateTable<GpsPosition>();
                CheckConsistency();
           

            }
            catch (Exception ex)
            {
                _logger.ReportException(ex);
           }
        }


        /// <summary>
        /// Walks all points in time order and splits them into runs wherever two neighbours are
        /// more than 500 s apart. A run that has no trip starting near its first point is turned
        /// into a trip by CompleteMissingTrip, running from the run's first point to its last.
        /// </summary>
        public void CheckConsistency()
        {
            var tps = database.Query<GpsPosition>("SELECT * FROM [GpsPosition] order by timestamp asc");

            if (tps.Count == 0)
            {
                return;
            }

            // This placeholder has a zero timestamp, so the first point's gap equals its full tick
            // count, far over 500 s, and the first point always starts a run.
            GpsPosition previousPosition = new GpsPosition();
            previousPosition.Timestamp = 0;
            GpsPosition startMissingLocation = null;

            foreach (var tp in tps)
            {
                var timeDiff = TimeSpan.FromTicks(tp.Timestamp - previousPosition.Timestamp);

                // Points at 10:00 and 10:20 are 1200 s apart, so 10:20 starts a new run. Points 4
                // minutes apart stay in the same run.
                if (timeDiff.TotalSeconds > 500)
                {
                    // A gap ends the run that came before it, so a pending run without a trip is
                    // closed at the last point before the gap.
                    if (startMissingLocation != null)
                    {
                        
                        CompleteMissingTrip(startMissingLocation, previousPosition);
                        startMissingLocation = null;
                    }

                    // The first trip begun after 30 s before the run's first point: the run is
                    // its trip's if that began within 30 s of the point.
                    var missingTrip = database.Query<TripOverview>("SELECT * FROM [TripOverview] WHERE [StartTime]  > ? order by starttime ", tp.Timestamp - TimeSpan.FromSeconds(30).Ticks).FirstOrDefault();

                    if (missingTrip != null)
                    {
                        var missingTripTimeDiff = TimeSpan.FromTicks(tp.Timestamp - missingTrip.StartTime.Ticks);

                        // A point at 10:00:00 with a trip starting at 10:00:20 gives -20 s and
                        // counts as covered. A trip starting at 10:05 gives 300 s, so the run is
                        // treated as having no trip.
                        if (Math.Abs(missingTripTimeDiff.TotalSeconds) > 30)
                        {
                            Log.Debug("Found No Trip at timestamp " + tp.Timestamp);
                            startMissingLocation = tp;
                        }
                    }
                    else
                    {
                        Log.Debug("Found No Trip at timestamp " + tp.Timestamp);
                        startMissingLocation = tp;
                    }
                   
                }

                previousPosition = tp;
            }

            // The last run has no gap after it to end it, so it is closed here.
            if (startMissingLocation != null)
            {
                //Issue #000197
                CompleteMissingTrip(startMissingLocation, previousPosition);
            }

        }

        /// <summary>
        /// Builds a trip row spanning the run from its first to its last point. It returns false
        /// without saving when previous has a zero timestamp, when the span is under 10 s, or when
        /// an exception is reported.
        /// </summary>
        private async Task<bool> CompleteMissingTrip(GpsPosition startMissingLocation, GpsPosition previous)
        {

            try
            {
                //Issue #000250 Find the matchign data from handset if we can
                if (previous.Timestamp == 0)
                {
                    return false;
                }
                else
                {
                    TripOverview overview = new TripOverview();
                    overview.TripId = Guid.NewGuid();
                    // Replaces the new id with the id of a trip folder whose handset data begins
                    // at the run start. When no folder matches, FindTripIdFromHandsetData itself
                    // returns a fresh Guid.
                    overview.TripId = await FindTripIdFromHandsetData(new DateTime(startMissingLocation.Timestamp));
                    overview.StartTime = new DateTime(startMissingLocation.Timestamp);
                    // Just after the last point, as CompleteTrip ends a trip: the trip's point
                    // ranges leave out their end.
                    overview.EndTime = new DateTime(previous.Timestamp + 1); ;

                    var endtimeSpan = overview.EndTime - overview.StartTime;

                    //Only save if we get more than 10 secs
                    if (endtimeSpan.TotalSeconds < 10)
                    {
                        return false;
                    }

                    // Uses the last point's odometer value rather than a difference, so TripOdo
                    // 4500 gives 4.5 km.
                    overview.DistanceKm = (previous.TripOdo / 1000);
                    database.Insert(overview);
                }
            } catch (Exception ex)
            {
                _logger.ReportException(ex);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Can't work out which trip to add to, so see if we can find raw data for the latest session and trip and use that
        /// </summary>
        /// <returns></returns>
        private async Task<Guid> FindTripIdFromHandsetData(DateTime targetTime)
        {
            // Returned unchanged when no folder matches, so the caller then gets an unrelated new
            // id.
            Guid tripId = Guid.NewGuid();

            try
            {
                var folders = await FileSystem.Current.LocalStorage.GetFoldersAsync();

                foreach (var folder in folders)
                {
                    // This covers every per-trip folder that InsertTripHandsetData or
                    // InsertTripSensorData has made.
                    if (folder.Name.StartsWith("TripData"))
                    {
                        var files = await folder.GetFilesAsync();
                        // Only the first file by name is read. "HandsetSensorData-" sorts before
                        // "SensorData-", so a handset file is chosen whenever the folder has one,
                        // and it is parsed as HandsetSensorData either way.
                        var file = files.OrderBy(x => x.Name).FirstOrDefault();

                        if (file == null)
                        {
                            continue;
                        }

                        var text = await file.ReadAllTextAsync();
                        var alldata = JsonConvert.DeserializeObject<List<HandsetSensorData>>(text);

                        if (alldata == null || alldata.Count == 0)
                        {
                            continue;
                        }

                        var firstSample = new DateTime(alldata.First().Timestamp);
                        var dateDiffSec = (targetTime - firstSample).TotalSeconds;

                        // Target 10:00:03 against a first sample at 10:00:00 gives 3 s, which
                        // matches, as does a first sample up to 5 s after targetTime.
                        if (Math.Abs(dateDiffSec) < 5)
                        {

                            // The id is taken from the folder name. A name that is not a valid
                            // Guid makes Parse throw, and the catch then returns a new Guid.
                            tripId = Guid.Parse(folder.Name.Replace("TripData-", ""));
                            break;
                        }

                    }

                }

            } catch (Exception ex)
            {
                _logger.ReportException(ex);
                return Guid.NewGuid();
            }

            return tripId;
        }

        /// <summary>
        /// Returns the trip that new samples belong to. If there is no open trip, a new one is
        /// inserted. An open trip whose latest point is under 10 minutes old, or that has no
        /// points, is reused. Any other open trip is closed with stop reason StartTrip and replaced
        /// by a new one.
        /// </summary>
        public TripOverview StartTrip(DateTime startTime, AutoStartReason startReason)
        {
            //Query existing trips to see if there is one running
            Log.Verbose("TrackingDatabase-StartTrip");

            lock (locker)
            {
                Log.Verbose("TrackingDatabase-StartTrip-InsideLock");
                var allTrips = database.Query<TripOverview>("SELECT * FROM [TripOverview] order by starttime ").ToList();

                // Only the first open trip found is looked at.
                var existingTrip = database.Query<TripOverview>("SELECT * FROM [TripOverview] WHERE [EndTime] = ?", DateTime.MinValue).FirstOrDefault();

                if (existingTrip == null)
                {
                    Log.Verbose("TrackingDatabase-StartTrip-NoExistingTrip");
                    existingTrip = InsertNewTrip(startTime, startReason);
                }
                else
                {
                    Log.Verbose("TrackingDatabase-StartTrip-OpenTripFound");
                   //check there is recent data
                    var mostRecentGpsPos = database.Query<GpsPosition>("SELECT * FROM [GpsPosition] where Timestamp >= ? and Timestamp < ? ", existingTrip.StartTime, DateTime.UtcNow).OrderByDescending(x => x.Timestamp).FirstOrDefault();                 

                    // A latest point 4 minutes old keeps the trip. One 15 minutes old makes it
                    // stale.
                    if (mostRecentGpsPos == null || (DateTime.UtcNow.Ticks - mostRecentGpsPos.Timestamp) < TimeSpan.FromMinutes(10).Ticks)
                    {
                        Log.Verbose("TrackingDatabase-StartTrip-ContinueRecentTrip");

                        //its a recent trip so carry on with that ID as its a new session
                        return existingTrip;
                    }

                    //This is a Zombie trip so complete it and carry on
                    Log.Verbose("TrackingDatabase-StartTrip-CloseExistingTrip");
                    // The -1 distance stays on the closed trip only when it has no points in
                    // range, because CompleteTrip otherwise works out the distance from the
                    // odometer.
                    CompleteTrip(existingTrip, DateTime.MinValue, -1, AutoStopReason.StartTrip);

                    existingTrip = InsertNewTrip(startTime, startReason);

                    Log.Verbose("TrackingDatabase-StartTrip-MakingTripFolder-" + existingTrip.TripId);
                    //Make a folder for this trip
                    var result = FileSystem.Current.LocalStorage.CreateFolderAsync("TripData-" + existingTrip.TripId, CreationCollisionOption.OpenIfExists).Result;
                }

                //Alert any pages listening that the trip is recognosed
                MessagingCenter.Send<Object>(new Object(), "GPS_UPDATE");

                return existingTrip;
            }
        }


        /// <summary>
        /// Inserts an open trip inside a savepoint and reads it back by id. Each pass uses a fresh
        /// Guid, and the loop repeats until the read-back finds the row, reporting a zero insert
        /// count or a missing row each time. A failed insert is rolled back and rethrown, which
        /// leaves the loop.
        /// </summary>
        private TripOverview InsertNewTrip(DateTime startTime, AutoStartReason startReason)
        {
            lock (locker)
            {           

                Log.Debug("InsertNewTrip-Start");

                var logger = DependencyService.Get<ILoggingService>(DependencyFetchTarget.GlobalInstance);
                TripOverview gotInsert;

                do
                {

                    int insertCount = 0;
                    TripOverview newTrip = new TripOverview();
                    newTrip.TripId = Guid.NewGuid();
                    newTrip.StartTime = startTime;
                    newTrip.EndTime = DateTime.MinValue;
                    newTrip.DistanceKm = 0;
                    newTrip.StartReason = startReason;

                    database.SaveTransactionPoint();

                    try
                    {
                        insertCount = database.Insert(newTrip);
                        database.Commit();
                    }
                    catch (Exception)
                    {
                        database.Rollback();
                        throw;
                    }

                    Log.Debug("New Trip Id: " + newTrip.TripId);
                    Log.Debug("InsertCount: " + insertCount);

                    if (insertCount == 0)
                    {
                        logger.ReportException(new Exception("InsertNewTripCountIsZero"));
                    }

                    gotInsert = GetTripById(newTrip.TripId);
                    
                    if (gotInsert == null)
                    {
                       logger.ReportException(new Exception("InsertNewTripTestIsNull"));
                    }

                    //I don't know why the new trip is null sometimes, buts its a crashed.
                    //THis trip wont get uploaded
                    //Inserting another record seems to fix it

                } while (gotInsert == null);

                return gotInsert;
            }
        }

        public TripOverview GetTripById(Guid id)
        {
            // Returns null when no row has that id.
            return database.Query<TripOverview>("SELECT * FROM [TripOverview] WHERE [TripId] = ?", id).FirstOrDefault();
        }


        /// <summary>
        /// Closes a trip: the given trip, or the first open trip when existingTrip is null. A given
        /// trip that is missing from the table is inserted first. The end time and distance come
        /// from the GPS points between the trip start and now. It returns false only when there is
        /// no trip to close.
        /// </summary>
        public bool CompleteTrip(TripOverview existingTrip, DateTime endTime, double distanceKm, AutoStopReason stopreason)
        {
            Log.Debug("CompleteTrip " + existingTrip?.TripId);

            lock (locker)
            {
                int insertCount = 0;
                TripOverview trip = null;

                if (existingTrip != null)
                {
                    trip = GetTripById(existingTrip.TripId);

                    if (trip == null)
                    {
                        var ln = DependencyService.Get<ILocalNotification>(DependencyFetchTarget.GlobalInstance);
                        ln.RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "Trip not found by ID " + existingTrip.TripId);
                        insertCount = database.Insert(existingTrip);
                        trip = existingTrip;
                        Log.Debug("Insert Count" + insertCount); 
                    }
                }
                else
                {
                    trip = database.Query<TripOverview>("SELECT * FROM [TripOverview] WHERE [EndTime] = ? limit 1", DateTime.MinValue).FirstOrDefault();
                }

                if (trip == null)
                {
                    var ln = DependencyService.Get<ILocalNotification>(DependencyFetchTarget.GlobalInstance);
                    ln.RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "No Trip here");
                    return false;
                }

                //Get Last gps position and calculate odo, just in case last update missed (phone saver may have stopped the last update)

                var latestDate = endTime;

                // Points are taken up to the current time, not up to endTime, so all points
                // recorded since the trip started count.
                var gpsPositions = database.Query<GpsPosition>("SELECT * FROM [GpsPosition] where Timestamp >= ? and Timestamp < ? ", trip.StartTime, DateTime.UtcNow);

                var lastGpsPoint = gpsPositions.OrderByDescending(x => x.Timestamp).FirstOrDefault();
                var firstGpsPoint = gpsPositions.OrderBy(x => x.Timestamp).FirstOrDefault();

                // The endTime argument is never used. The end time is just after the last GPS
                // point's time (the trip's point ranges leave out their end), or now when the trip
                // has no points.
                latestDate = DateTime.UtcNow;

                if (lastGpsPoint != null)
                {
                    latestDate = new DateTime(lastGpsPoint.Timestamp + 1);

                    if (firstGpsPoint != null)
                    {
                        // The distance is the odometer change across the trip: a first TripOdo of
                        // 1200 and a last of 8700 give 7.5 km. When there are no points, the
                        // distanceKm argument is kept.
                        distanceKm = (lastGpsPoint.TripOdo - firstGpsPoint.TripOdo) / 1000;
                    }

                }
               
                trip.StopReason = stopreason;
                trip.EndTime = latestDate;
                trip.DistanceKm = distanceKm;

                // Update matches on the row's primary key, so trip must be the row read back or
                // inserted above.
                insertCount = database.Update(trip);
                Log.Debug("Update Count" + insertCount);
            }

            Settings.LastServerComms = DateTime.MinValue;

            MessagingCenter.Send<Object>(new Object(), "GPS_UPDATE");
            return true;
        }

        /// <summary>
        /// Tags the points from firstCrashSampleTime up to, but not including, lastCrashSampleTime.
        /// A point exactly at the end time stays untagged. Errors are logged and not rethrown.
        /// </summary>
        internal void SetCrashIdForTime(Guid? currentCrashId, DateTime firstCrashSampleTime, DateTime lastCrashSampleTime)
        {
           //Issue#000309
            try
            {
                Log.Verbose("SetCrashIdForTime " + firstCrashSampleTime + " to " + lastCrashSampleTime);

                var set = database.Execute("update [GpsPosition] set [Key]='CrashId', [Value]=? where Timestamp >= ? and Timestamp < ? ", currentCrashId.ToString(), firstCrashSampleTime, lastCrashSampleTime);

            } catch (Exception e)
            {
                Log.Error(e, "ErrorUpdatingGpsPositionForCrash");
            }
        }

        /// <summary>
        /// Returns true whatever number of rows the update changed. Exceptions from Update reach
        /// the caller.
        /// </summary>
        public bool UpdateTrip(TripOverview t)
        {
            database.Update(t);

            MessagingCenter.Send<Object>(new Object(), "GPS_UPDATE");
            return true;
        }


        /// <summary>
        /// Writes one batch to "HandsetSensorData-&lt;first sample ticks&gt;.json" in the trip's
        /// folder. Since this is async void, callers cannot await the write, and errors are only
        /// logged and reported. A later batch with the same first timestamp overwrites the file.
        /// </summary>
        public async void InsertTripHandsetData(Guid tripId, List<HandsetSensorData> d)
        {
            Log.Verbose("InsertTripHandsetData");

            if (d == null)
            {
                return;
            }

            if (d.Count == 0)
            {
                return;
            }

            try

            {


                string filename = "HandsetSensorData-" + d.First().Timestamp.ToString() + ".json";
                var json = JsonConvert.SerializeObject(d.ToList());

                var folder = await FileSystem.Current.LocalStorage.CreateFolderAsync("TripData-" + tripId, CreationCollisionOption.OpenIfExists);
                var file = await folder.CreateFileAsync(filename, CreationCollisionOption.ReplaceExisting);
                await file.WriteAllTextAsync(json);
            }
            catch (Exception e)
            {
                Log.Debug("Error writing  HandsetSensorData " + e.Message);
                _logger.ReportException(e);
            }

         
        }

        /// <summary>
        /// Same as InsertTripHandsetData but for SensorData with a "SensorData-" prefix. It returns
        /// a Task, so callers can wait for the file to be written.
        /// </summary>
        public async Task InsertTripSensorData(Guid tripId, List<SensorData> d)
        {
            Log.Verbose("InsertTripSensorData");

            if (d == null)
            {
                return;
            }

            if (d.Count == 0)
            {
                return;
            }

            try
            {
                string filename = "SensorData-" + d.First().Timestamp.ToString() + ".json";
                var json = JsonConvert.SerializeObject(d.ToList());

                var folder = await FileSystem.Current.LocalStorage.CreateFolderAsync("TripData-" + tripId, CreationCollisionOption.OpenIfExists);
                var file = await folder.CreateFileAsync(filename, CreationCollisionOption.ReplaceExisting);
                await file.WriteAllTextAsync(json);
            }
            catch (Exception e)
            {
                Log.Debug("Error writing  SensorData " + e.Message);
                _logger.ReportException(e);
            }

            return;
        }

        /// <summary>
        /// The folder is opened with OpenIfExists before deletion, so a trip that never stored
        /// sensor data raises no missing-folder error.
        /// </summary>
        internal async void DeleteTripSensorDataById(Guid tripId)
        {
            //We only store sensor data when score is low. There also may not be any data

            try
            {
                var folder = await FileSystem.Current.LocalStorage.CreateFolderAsync("TripData-" + tripId, CreationCollisionOption.OpenIfExists);
                await folder.DeleteAsync();
            } catch (Exception ex)
            {
                _logger.ReportException(ex);
            }

        }


        /// <summary>
        /// A null list inserts nothing and still returns true.
        /// </summary>
        public bool InsertTripData(List<GpsPosition> p)
        {
            try
            {
                if (p != null)
                {
                    // The second argument runs the whole batch in one transaction. A failure
                    // inserts none of the points, is reported, and false is returned.
                    database.InsertAll(p.ToList(), true);
                }

            } catch (Exception ex)
            {
                _logger.ReportException(ex);
                return false;
            }

            return true;
        }

  

    

        public IEnumerable<TripOverview> GetAllTrips()
        {
            // All trips, newest start first, open trips included.
            return (database.Query<TripOverview>("SELECT * FROM [TripOverview] order by StartTime desc"));
        }

        /// <summary>
        /// Trips started within the last n days that have an end time. With n = 7, a finished trip
        /// that started 8 days ago is left out.
        /// </summary>
        public IEnumerable<TripOverview> GetAllTripsForLastDays(int n)
        {
            //Missing trips can have starttime but no endtime
            return (database.Query<TripOverview>("SELECT * FROM [TripOverview] where  [StartTime] > ? AND [EndTime] > ?  order by StartTime desc", DateTime.UtcNow.AddDays(-n), DateTime.MinValue));
        }

        /// <summary>
        /// The finished trip with the latest start, or null if no trip has ended.
        /// </summary>
        public TripOverview GetLastCompleteTrip()
        {
            return (database.Query<TripOverview>("SELECT * FROM [TripOverview] where  [EndTime] > ? order by StartTime desc", DateTime.MinValue).FirstOrDefault());
        }

        public IEnumerable<TripOverview> GetAllNotUploadedTrips()
        {
           // Oldest start first, open trips included.
           return (database.Query<TripOverview>("SELECT * FROM [TripOverview] where Uploaded = 0 order by StartTime"));
        }

        public IEnumerable<TripOverview> GetAllUnScoredTrips()
        {
            // Finished trips whose CombinedScore is null, -1 or 0, newest first.
            return (database.Query<TripOverview>("SELECT * FROM [TripOverview] where (CombinedScore is null  OR CombinedScore = -1 OR CombinedScore = 0) and [EndTime] > ? order by StartTime desc", DateTime.MinValue));
        }

        public void DeleteTripById(Guid tripId)
        {
            try
            {
                // The DELETE runs through Query. Only the trip row goes: its GPS points and sensor
                // folder stay.
                var results = database.Query<TripOverview>("Delete from TripOverview where  TripId = ? ", tripId);
            }
            catch (Exception e)
            {
                _logger.ReportException(e);
            }
        }

        /// <summary>
        /// Removes finished trips that ended more than 60 days ago, while open trips stay. It also
        /// removes all points older than 60 days, whichever trip they belong to. Sensor folders are
        /// not touched.
        /// </summary>
        public void CleanUpOldData()
        {
            try
            {
                var date = DateTime.UtcNow.AddDays(-60);
                var results = database.Query<TripOverview>("delete FROM [TripOverview] where EndTime > ?   and [EndTime] < ?", DateTime.MinValue, date);
                var gpsPoints = database.Query<TripOverview>("Delete from GpsPosition where  Timestamp < ? ", date);
            }
            catch (Exception e)
            {
                _logger.ReportException(e);
            }
        }

        /// <summary>
        /// Empties both tables. Sensor files in the trip folders are left in place.
        /// </summary>
        public void CleanUpAllData()
        {
            try
            {
                var results = database.Query<TripOverview>("delete FROM [TripOverview]");
                var gpsPoints = database.Query<TripOverview>("Delete from GpsPosition  ");
            }
            catch (Exception e)
            {
                _logger.ReportException(e);
            }
        }
        /// <summary>
        /// Half-open range [start, end) with no ORDER BY, so callers should not rely on the order
        /// of the points.
        /// </summary>
        public IEnumerable<GpsPosition> GetTripGpsPointsByDate(DateTime start, DateTime end)
        {
            return (database.Query<GpsPosition>("SELECT * FROM [GpsPosition] where Timestamp >= ? and Timestamp < ? ", start, end));
        }

        public void DeleteTripGpsPointsByDate(DateTime start, DateTime end)
        {
            // Same half-open range as GetTripGpsPointsByDate, so a point exactly at end is kept.
            database.Query<GpsPosition>("DELETE FROM [GpsPosition] where Timestamp >= ? and Timestamp < ? ", start, end);
        }

        /// <summary>
        /// Joins the samples of every "HandsetSensorData-" file in the trip's folder, in the order
        /// the folder lists them. Opening with OpenIfExists creates an empty folder for an unknown
        /// trip, so the result is then empty. An exception is reported and whatever was read before
        /// it is returned.
        /// </summary>
        public async Task<List<HandsetSensorData>> GetHandsetSensorDataByTripId(Guid tripId)
        {
            List<HandsetSensorData> alldata = new List<HandsetSensorData>();
            try
            {
                var folder = await FileSystem.Current.LocalStorage.CreateFolderAsync("TripData-" + tripId, CreationCollisionOption.OpenIfExists);

                if (folder == null)
                {
                    return alldata;
                }

                var files = await folder.GetFilesAsync();

                foreach (var file in files)
                {
                    if (file.Name.StartsWith("HandsetSensorData-"))
                    {

                        var text = await file.ReadAllTextAsync();
                        var samples = JsonConvert.DeserializeObject<List<HandsetSensorData>>(text);

                        if (samples != null)
                        {
                            if (samples.Count > 0)
                            {
                        
                                alldata.AddRange(samples);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ReportException(ex);
            }

            return alldata;
        }

        /// <summary>
        /// Like GetHandsetSensorDataByTripId, but for "SensorData-" files. Handset files start with
        /// "HandsetSensorData-", so they do not match this prefix.
        /// </summary>
        public async Task<List<SensorData>> GetSensorDataByTripId(Guid tripId)
        {
            List<SensorData> alldata = new List<SensorData>();
            try
            {
                var folder = await FileSystem.Current.LocalStorage.CreateFolderAsync("TripData-" + tripId, CreationCollisionOption.OpenIfExists);

                if (folder == null)
                {
                    return alldata;
                }

                var files = await folder.GetFilesAsync();

                foreach (var file in files)
                {
                    if (file.Name.StartsWith("SensorData-"))
                    {

                        var text = await file.ReadAllTextAsync();

                        // A file that fails to parse is skipped quietly so the other files still
                        // load. Folder and read errors go to the outer catch.
                        try
                        {
                            var samples = JsonConvert.DeserializeObject<List<SensorData>>(text);

                            if (samples != null)
                            {
                                if (samples.Count > 0)
                                {
                                    alldata.AddRange(samples);
                                }
                            }

                        }
                        catch (Exception)
                        {
                            
                        }

                    }
                }
            } catch (Exception ex)
            {
                _logger.ReportException(ex);
            }

            return alldata;
        }
    }
}
