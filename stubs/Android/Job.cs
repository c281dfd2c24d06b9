// Stand-in for Android (Android.App.Job): the job scheduler keeps the jobs scheduled; the host runs
// one by id (Phone.RunJob), binding its JobService as Android does.
using System.Collections.Generic;
using Android.Content;
using Android.Host;
using Android.OS;

namespace Android.App.Job
{
    public enum NetworkType
    {
        None = 0,
        Any = 1,
    }

    public enum BackoffPolicy
    {
        Linear = 0,
        Exponential = 1,
    }

    public abstract class JobService : Service
    {
        public override IBinder OnBind(Intent intent) => new Binder();

        public abstract bool OnStartJob(JobParameters @params);
        public abstract bool OnStopJob(JobParameters @params);

        public void JobFinished(JobParameters @params, bool wantsReschedule) => Phone.JobFinished(this, @params, wantsReschedule);
    }

    public sealed class JobParameters : Java.Lang.Object
    {
        internal JobParameters(int jobId) { JobId = jobId; }

        public int JobId { get; }
    }

    public sealed class JobInfo : Java.Lang.Object
    {
        public int Id { get; private set; }
        public ComponentName Service { get; private set; }
        public NetworkType NetworkType { get; private set; }
        public bool IsRequireDeviceIdle { get; private set; }
        public bool IsRequireCharging { get; private set; }
        public long InitialBackoffMillis { get; private set; } = 30000;
        public BackoffPolicy BackoffPolicy { get; private set; } = BackoffPolicy.Exponential;
        public bool IsPeriodic { get; private set; }
        public long IntervalMillis { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            readonly JobInfo j = new JobInfo();

            public Builder(int jobId, ComponentName jobService)
            {
                j.Id = jobId;
                j.Service = jobService;
            }

            public Builder SetRequiredNetworkType(NetworkType networkType) { j.NetworkType = networkType; return this; }
            public Builder SetRequiresDeviceIdle(bool requiresDeviceIdle) { j.IsRequireDeviceIdle = requiresDeviceIdle; return this; }
            public Builder SetRequiresCharging(bool requiresCharging) { j.IsRequireCharging = requiresCharging; return this; }

            public Builder SetBackoffCriteria(long initialBackoffMillis, BackoffPolicy backoffPolicy)
            {
                j.InitialBackoffMillis = initialBackoffMillis;
                j.BackoffPolicy = backoffPolicy;
                return this;
            }

            /// <summary>
            /// Android raises a periodic interval below its 15-minute minimum up to that minimum.
            /// This stub keeps the interval as given, so IntervalMillis can be shorter.
            /// </summary>
            public Builder SetPeriodic(long intervalMillis) { j.IsPeriodic = true; j.IntervalMillis = intervalMillis; return this; }

            /// <summary>
            /// This stub copies the settings without any check and gives a job with no constraints
            /// anyway, whereas Android's build throws IllegalArgumentException (Java.Lang in
            /// Xamarin) for such a job.
            /// </summary>
            public JobInfo Build() => (JobInfo)j.MemberwiseClone();
        }
    }

    public sealed class JobScheduler : Java.Lang.Object
    {
        public const int ResultFailure = 0;
        public const int ResultSuccess = 1;

        internal readonly List<JobInfo> Jobs = new List<JobInfo>();

        internal JobScheduler() { }

        /// <summary>Keeps the job, replacing one of the same id.</summary>
        public int Schedule(JobInfo job)
        {
            lock (Jobs)
            {
                Jobs.RemoveAll(j => j.Id == job.Id);
                Jobs.Add(job);
            }
            return ResultSuccess;
        }
    }
}
