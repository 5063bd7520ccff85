/*
 * Registers BluebeamRevuRetriever as a singleton document retriever, so one instance and its
 * per-version metadata cache live as long as the container.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.BluebeamRevu
{
    public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
        }
    }
}
