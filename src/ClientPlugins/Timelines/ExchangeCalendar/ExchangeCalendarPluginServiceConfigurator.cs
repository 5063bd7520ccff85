/*
 * Registers the calendar plug-in's services with the dependency injection container. All but the
 * wizard view model are singletons, so each shares one instance for the application's lifetime.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using ManicTime.Office365Calendar;
    using Microsoft.Extensions.DependencyInjection;

    using ApiDataAccess = ManicTime.Office365Calendar.DataAccessApi;

    /// <summary>
    /// Registers exchange calendar source plug-in services.
    /// </summary>
    public class ExchangeCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
    {
        /// <inheritdoc />
        public void ConfigureServices(IServiceCollection services)
        {
            // As a singleton, the credentials instance that Office365Authentication fills through
            // SetGlobalCredentials is the same one any other resolved service receives.
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<ApiDataAccess>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            // Transient, so each resolution gets a fresh wizard view model and no wizard state
            // carries over between uses.
            services.AddTransient<Wizard.AddExchangeCalendarSourceTimelineViewModel>();
        }
    }
}
