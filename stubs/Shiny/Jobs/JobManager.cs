// Stand-in for Shiny's job manager (Shiny.Jobs): keeps registered jobs in the repository, runs
// them every 15 s while they repeat and their internet need is met, or at once on Run.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Shiny.Infrastructure;
using Xamarin.Essentials;

namespace Shiny.Jobs
{
    class JobManager : IJobManager, IShinyStartupTask, IDisposable
    {
        static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);

        readonly IServiceProvider services;
        readonly IRepository repository;
        readonly ILogger logger;
        // One gate per job, so a job never runs twice at once.
        readonly ConcurrentDictionary<string, SemaphoreSlim> gates = new ConcurrentDictionary<string, SemaphoreSlim>();
        Timer timer;


        public JobManager(IServiceProvider services, IRepository repository, ILogger<JobManager> logger)
        {
            this.services = services;
            this.repository = repository;
            this.logger = logger;
        }


        public void Start() => this.timer = new Timer(_ => this.RunDueJobs(), null, Interval, Interval);

        public void Dispose() => this.timer?.Dispose();


        public Task Register(JobInfo jobInfo) => this.repository.Set(jobInfo.Identifier, jobInfo);

        public Task Cancel(string identifier) => this.repository.Remove<JobInfo>(identifier);

        public Task<JobRunResult> Run(string identifier, CancellationToken cancelToken = default)
            => this.RunJob(identifier, true, cancelToken);


        /// <summary>
        /// Timer tick: every repeating job whose internet need is met, except those running now.
        /// </summary>
        async void RunDueJobs()
        {
            try
            {
                var online = Connectivity.NetworkAccess == NetworkAccess.Internet;
                var jobs = await this.repository.GetList<JobInfo>().ConfigureAwait(false);
                foreach (var job in jobs.Where(x => x.Repeat && (online || x.RequiredInternetAccess == InternetAccess.None)))
                    await this.RunJob(job.Identifier, false, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Running due jobs failed");
            }
        }


        /// <summary>
        /// Waits for (or, from the timer, skips) a run already going, then runs the job as kept
        /// now, built through the container, off the calling thread. A job left with Repeat
        /// false is dropped.
        /// </summary>
        async Task<JobRunResult> RunJob(string identifier, bool wait, CancellationToken cancelToken)
        {
            var gate = this.gates.GetOrAdd(identifier, _ => new SemaphoreSlim(1, 1));
            if (wait)
                await gate.WaitAsync(cancelToken).ConfigureAwait(false);
            else if (!await gate.WaitAsync(0).ConfigureAwait(false))
                return null;

            JobInfo jobInfo = null;
            try
            {
                jobInfo = await this.repository.Get<JobInfo>(identifier).ConfigureAwait(false);
                if (jobInfo == null)
                    return null;

                this.logger.LogDebug("Running job {Identifier}", identifier);
                var job = (IJob)ActivatorUtilities.CreateInstance(this.services, jobInfo.Type);
                await Task.Run(() => job.Run(jobInfo, cancelToken), cancelToken).ConfigureAwait(false);

                if (!jobInfo.Repeat)
                    await this.Cancel(identifier).ConfigureAwait(false);

                return new JobRunResult(jobInfo, null);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Job {Identifier} failed", identifier);
                return new JobRunResult(jobInfo, ex);
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
