/*
 * Routes both upload and download creation into Create, which stores the request as an
 * HttpTransferStore keyed by its URI, registers a repeating background SITransferJob under the
 * same key, and returns a Pending transfer at once. The job later loads that record by its
 * identifier, so the store key and job identifier must stay equal. On iOS the job is also started
 * right away.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Shiny.Infrastructure;
using Shiny.Jobs;
using Shiny.Net.Http.Infrastructure;
using Xamarin.Forms;

namespace Shiny.Net.Http
{
    class SIHttpClientHttpTransferManager : HttpClientHttpTransferManager, IShinyStartupTask
    {
        readonly IJobManager jobManager;

        public SIHttpClientHttpTransferManager(
            ShinyCoreServices services,
            IJobManager jobManager,
            ILogger<SIHttpClientHttpTransferManager> logger
        ) : base(services, jobManager, logger)
        {
            this.jobManager = jobManager;
        }

        protected override Task<HttpTransfer> CreateDownload(HttpTransferRequest request) => this.Create(request);
        protected override Task<HttpTransfer> CreateUpload(HttpTransferRequest request) => this.Create(request);


        async Task<HttpTransfer> Create(HttpTransferRequest request)
        {
            // The URI serves as transfer ID, store key and job identifier, so a second request for
            // the same URI uses the same key.
            var uri = request.Uri;

            await this
                .Services
                .Repository
                .Set(uri, new HttpTransferStore
                {
                    Id = uri,
                    Uri = request.Uri,
                    IsUpload = request.IsUpload,
                    PostData = request.PostData,
                    LocalFile = request.LocalFile.FullName,
                    UseMeteredConnection = request.UseMeteredConnection,
                    HttpMethod = request.HttpMethod.ToString(),
                    Headers = request.Headers
                })
                .ConfigureAwait(false);

            // Repeat starts true so the job runs again after Error results until SITransferJob
            // clears it on completion or cancellation; the job only runs while the battery is not
            // low.
            await this.jobManager.Register(new JobInfo( //this will pick up after awhile, but we need to hyper schedule here
                typeof(SITransferJob),
                uri,
                false
            )
            {
                RequiredInternetAccess = InternetAccess.Any,
                RunOnForeground = false,
                DeviceCharging = false,
                BatteryNotLow = true,
                Repeat = true
            });

            var transfer = new HttpTransfer
            (
                uri,
                request.Uri,
                request.LocalFile.FullName,
                request.IsUpload,
                request.UseMeteredConnection,
                null,
                request.IsUpload
                    ? request.LocalFile.Length
                    : 0,
                0,
                HttpTransferState.Pending
            );

            // The task returned by Run is not awaited, so Create returns the Pending transfer
            // before the job finishes.
            if (Device.RuntimePlatform == Device.iOS)
                jobManager.Run(uri, default);

            return transfer;
        }
    }
}
