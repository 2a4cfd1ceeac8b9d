// Stand-in for Shiny's service registration helpers (Shiny.ShinyServices): repository, message
// bus, connectivity, jobs and notifications. The Bluetooth part is in BluetoothLE/.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Shiny.Infrastructure;
using Shiny.Jobs;
using Shiny.Net;
using Shiny.Notifications;

namespace Shiny
{
    public static partial class ShinyServices
    {
        public static void UseRepository(this IServiceCollection services)
            => services.TryAddSingleton<IRepository, FileRepository>();

        public static void UseMessageBus(this IServiceCollection services)
            => services.TryAddSingleton<IMessageBus, MessageBus>();

        public static void UseConnectivity(this IServiceCollection services)
            => services.TryAddSingleton<IConnectivity, PhoneConnectivity>();

        public static void UseNotifications(this IServiceCollection services)
            => services.TryAddSingleton<INotificationManager, NotificationManager>();

        /// <summary>
        /// The job manager (also a startup task: its timer starts with the host), the repository
        /// it keeps jobs in, ShinyCoreServices and logging.
        /// </summary>
        public static void UseJobs(this IServiceCollection services)
        {
            services.UseRepository();
            services.AddLogging();
            services.TryAddSingleton<ShinyCoreServices>();
            services.TryAddSingleton<JobManager>();
            services.AddSingleton<IJobManager>(sp => sp.GetRequiredService<JobManager>());
            services.AddSingleton<IShinyStartupTask>(sp => sp.GetRequiredService<JobManager>());
        }
    }
}
