// Stand-in for Shiny's job types (Shiny.Jobs): IJob, JobInfo, InternetAccess, JobRunResult and
// IJobManager. The manager itself is JobManager.cs.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shiny.Jobs
{
    public interface IJob
    {
        /// <summary>
        /// One run. Clearing jobInfo.Repeat ends the job once this returns.
        /// </summary>
        Task Run(JobInfo jobInfo, CancellationToken cancelToken);
    }


    public enum InternetAccess
    {
        None,
        Any
    }


    public class JobInfo
    {
        public JobInfo(Type type, string identifier = null, bool runOnForeground = false)
        {
            this.Type = type;
            this.Identifier = identifier;
            this.RunOnForeground = runOnForeground;
        }

        public Type Type { get; }
        public string Identifier { get; }
        public bool RunOnForeground { get; set; }
        public InternetAccess RequiredInternetAccess { get; set; }
        public bool DeviceCharging { get; set; }
        public bool BatteryNotLow { get; set; }
        public bool Repeat { get; set; } = true;
    }


    public class JobRunResult
    {
        public JobRunResult(JobInfo job, Exception exception)
        {
            this.Job = job;
            this.Exception = exception;
        }

        public JobInfo Job { get; }
        public Exception Exception { get; }
        public bool Success => this.Exception == null;
    }


    public interface IJobManager
    {
        /// <summary>
        /// Keeps the job (across restarts) until it clears Repeat or is canceled.
        /// </summary>
        Task Register(JobInfo jobInfo);

        /// <summary>
        /// Runs the job now and returns when its run has ended; null when no such job is kept.
        /// </summary>
        Task<JobRunResult> Run(string identifier, CancellationToken cancelToken = default);

        Task Cancel(string identifier);
    }
}
