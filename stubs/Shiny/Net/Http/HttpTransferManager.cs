// Stand-in for Shiny's HTTP transfer manager (Shiny.Net.Http): IHttpTransferManager,
// IHttpTransferDelegate and the HttpClientHttpTransferManager base, whose subclass decides how a
// request is stored and which job performs it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Shiny.Infrastructure;
using Shiny.Jobs;

namespace Shiny.Net.Http
{
    public interface IHttpTransferManager
    {
        Task<HttpTransfer> Enqueue(HttpTransferRequest request);

        /// <summary>
        /// The stored transfers, each Pending until its job ends.
        /// </summary>
        Task<IEnumerable<HttpTransfer>> GetTransfers(QueryFilter filter = null);

        /// <summary>
        /// Drops the stored transfer and its job.
        /// </summary>
        Task Cancel(string id);
    }


    public interface IHttpTransferDelegate
    {
        Task OnError(HttpTransfer transfer, Exception ex);
        Task OnCompleted(HttpTransfer transfer);
    }


    public abstract class HttpClientHttpTransferManager : IHttpTransferManager, IShinyStartupTask
    {
        readonly IJobManager jobManager;
        readonly ILogger logger;


        protected HttpClientHttpTransferManager(ShinyCoreServices services, IJobManager jobManager, ILogger logger)
        {
            this.Services = services;
            this.jobManager = jobManager;
            this.logger = logger;
        }


        protected ShinyCoreServices Services { get; }


        /// <summary>
        /// Stored jobs are kept and run by the job manager, so nothing is left to start here.
        /// </summary>
        public virtual void Start()
        {
        }


        public Task<HttpTransfer> Enqueue(HttpTransferRequest request)
        {
            this.logger.LogInformation("Enqueue {Direction} {Uri}", request.IsUpload ? "upload" : "download", request.Uri);
            return request.IsUpload
                ? this.CreateUpload(request)
                : this.CreateDownload(request);
        }


        public async Task<IEnumerable<HttpTransfer>> GetTransfers(QueryFilter filter = null)
        {
            var stored = await this.Services.Repository.GetList<HttpTransferStore>().ConfigureAwait(false);
            return stored
                .Select(x => new HttpTransfer(
                    x.Id,
                    x.Uri,
                    x.LocalFile,
                    x.IsUpload,
                    x.UseMeteredConnection,
                    null,
                    x.IsUpload && File.Exists(x.LocalFile) ? new FileInfo(x.LocalFile).Length : 0,
                    0,
                    HttpTransferState.Pending
                ))
                .ToList();
        }


        public async Task Cancel(string id)
        {
            this.logger.LogInformation("Cancel transfer {Id}", id);
            await this.Services.Repository.Remove<HttpTransferStore>(id).ConfigureAwait(false);
            await this.jobManager.Cancel(id).ConfigureAwait(false);
        }


        protected abstract Task<HttpTransfer> CreateUpload(HttpTransferRequest request);
        protected abstract Task<HttpTransfer> CreateDownload(HttpTransferRequest request);
    }
}
