// Stand-in for Shiny's host (Shiny.ShinyHost, ShinyStartup, IPlatform, IShinyStartupTask): a
// Microsoft.Extensions.DependencyInjection container that the phone builds before the App.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Shiny
{
    /// <summary>
    /// The phone head; the stand-in needs nothing from it.
    /// </summary>
    public interface IPlatform
    {
    }


    /// <summary>
    /// A registered service that is started once the container is built.
    /// </summary>
    public interface IShinyStartupTask
    {
        void Start();
    }


    public abstract class ShinyStartup
    {
        public abstract void ConfigureServices(IServiceCollection services, IPlatform platform);
    }


    public static class ShinyHost
    {
        static ServiceProvider provider;

        /// <summary>
        /// Builds the container (replacing, and disposing, one built before) and starts its
        /// startup tasks.
        /// </summary>
        public static void Init(IPlatform platform, ShinyStartup startup)
        {
            var services = new ServiceCollection();
            services.AddSingleton(platform);
            startup.ConfigureServices(services, platform);

            var old = provider;
            provider = services.BuildServiceProvider();
            old?.Dispose();

            foreach (var task in provider.GetServices<IShinyStartupTask>())
                task.Start();
        }

        /// <summary>
        /// The registered service, or null when none is registered (or the host is not built).
        /// </summary>
        public static T Resolve<T>()
        {
            var current = provider;
            return current == null ? default : current.GetService<T>();
        }
    }
}
