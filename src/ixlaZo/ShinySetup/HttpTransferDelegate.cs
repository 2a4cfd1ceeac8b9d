using System;
using System.Threading.Tasks;

using Serilog;

using Shiny.Net.Http;

namespace ixlaZo.ShinySetup
{
    /// <summary>
    /// Hears how each upload job ended; History is updated by the job itself.
    /// </summary>
    public class HttpTransferDelegate : IHttpTransferDelegate
    {
        public Task OnCompleted(HttpTransfer transfer)
        {
            Log.Information("Upload {Identifier} completed.", transfer.Identifier);
            return Task.CompletedTask;
        }

        public Task OnError(HttpTransfer transfer, Exception ex)
        {
            Log.Warning(ex, "Upload {Identifier} ended with {Status}.", transfer.Identifier, transfer.Status);
            return Task.CompletedTask;
        }
    }
}
