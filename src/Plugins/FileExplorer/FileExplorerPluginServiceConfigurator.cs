/*
 * Registers FileExplorerRetriever as the IDocumentRetreiver implementation in the dependency
 * injection container.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.FileExplorer
{
    public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // As a singleton, one FileExplorerRetriever instance is shared by every consumer that
            // resolves it from the container.
            services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever> ();
        }
    }
}
