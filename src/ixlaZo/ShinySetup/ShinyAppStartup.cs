using Microsoft.Extensions.DependencyInjection;

using Shiny;
using Shiny.Extensions.Dialogs;
using Shiny.Net.Http;

using ixlaZo.Infrastructure;
using ixlaZo.Services;

namespace ixlaZo.ShinySetup
{
    /// <summary>
    /// Registers the services the app resolves through ShinyHost. Runs before the App is built.
    /// </summary>
    public class ShinyAppStartup : ShinyStartup
    {
        public override void ConfigureServices(IServiceCollection services, IPlatform platform)
        {
            services.UseRepository();
            services.UseMessageBus();
            services.UseConnectivity();
            services.UseJobs();
            services.UseNotifications();
            services.UseBleClient<BleClientDelegate>();

            services.AddSingleton<IDialogs, Dialogs>();
            services.AddSingleton<IRecording, RecordingMgr>();
            services.AddSingleton<IHttpTransferDelegate, HttpTransferDelegate>();

            // One transfer manager, which is also started with the host.
            services.AddSingleton<SIHttpClientHttpTransferManager>();
            services.AddSingleton<IHttpTransferManager>(sp => sp.GetRequiredService<SIHttpClientHttpTransferManager>());
            services.AddSingleton<IShinyStartupTask>(sp => sp.GetRequiredService<SIHttpClientHttpTransferManager>());
        }
    }
}
