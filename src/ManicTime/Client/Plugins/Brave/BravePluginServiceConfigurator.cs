using Plugins.Brave;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime.Client.Plugins.Brave;

public class BravePluginServiceConfigurator : IServiceConfigurator
  {
    public void ConfigureServices( IServiceCollection services )
      {
        services.AddSingleton< IDocumentRetreiver, Brave88UrlRetreiver >();

        services.AddSingleton< IApplicationStatusProvider, BraveApplicationStatusProvider >();
        services.AddSingleton< IApplicationStatusProvider, Brave70ApplicationStatusProvider >();
        services.AddSingleton< IDocumentRetreiver, Brave89UrlRetreiver >();
        services.AddSingleton< IDocumentRetreiver, Brave92UrlRetreiver >();
        services.AddSingleton< IDocumentRetreiver, Brave116UrlRetreiver >();
        services.AddSingleton< IDocumentRetreiver, Brave142UrlRetreiver >();
        services.AddSingleton< IDocumentRetreiver, Brave143UrlRetreiver >();
        services.AddSingleton< IDocumentRetreiver, Brave144UrlRetreiver >();
        services.AddSingleton< IDocumentRetreiver, Brave146UrlRetreiver >();
      }
  }
