/*
 * Registers the plugin's services in the container. The calendar service is built directly with
 * the plugin's content directory. The fetcher, loader and importer are shared singletons, while
 * the wizard view model is transient, so each request gets a new one.
 */
using ManicTime;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext) : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddTransient<Wizard.AddGoogleCalendarTimelineViewModel>();
    }
}
