/*
 * Builds a dependency-injection container the way the host application does, then creates the
 * classes marked [Plugin] in the Plugins assembly from it. Host services go in first: logging,
 * settings, one shared TimelineRegistry under four interfaces, and a few others. Next, each
 * concrete IServiceConfigurator adds its own registrations. Only then is the provider built and
 * the plug-ins created, so a plug-in constructor can depend on anything a configurator registered.
 * Document and status lookups ask the registered retrievers and providers in attribute order and
 * keep the first non-null answer.
 */
using System.Reflection;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Host;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Example;

/// <summary>Loads the plug-ins as the host does: configurators fill one container, then [Plugin] classes are created from it.</summary>
public sealed class PluginHost : IDisposable
{
    public PluginHost(string dataDir)
    {
        DataDir = dataDir;
        Directory.CreateDirectory(dataDir);
        var types = LoadableTypes(Assembly.Load("Plugins"));

        var services = new ServiceCollection();
        // All log messages go to standard error, which keeps standard output for the commands'
        // results. The minimum level drops Debug and Trace messages.
        services.AddLogging(builder => builder
            .AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace)
            .SetMinimumLevel(LogLevel.Information));
        var settings = new GlobalAppSettings(dataDir);
        // The static day-start shift is set from the settings before any configurator or plug-in
        // runs, so the day boundaries they compute already include it.
        DateTimeHelper.DayStartShift = (TimeSpan)settings.GetSnapshot().GetDayStartShift();
        services.AddSingleton(settings);
        services.AddSingleton<TimelineRegistry>();
        // The registry is a single instance. This line and the next three hand out that same
        // object under each interface, so timeline types one plug-in registers are the ones the
        // Timelines property and other plug-ins see.
        services.AddSingleton<ITimelineTypeRegistry>(p => p.GetRequiredService<TimelineRegistry>());
        services.AddSingleton<ISourceTypeRegistry>(p => p.GetRequiredService<TimelineRegistry>());
        services.AddSingleton<ITimelineFactory>(p => p.GetRequiredService<TimelineRegistry>());
        services.AddSingleton<ITimelineEntityFactory>(p => p.GetRequiredService<TimelineRegistry>());
        services.AddSingleton<ITranslator, Translator>();
        services.AddSingleton<IPE, PlainPE>();
        services.AddSingleton<TimelinesMessageClient>();
        services.AddSingleton(TimeProvider.System);

        // Configurators run before the provider is built, which makes their registrations visible
        // to every plug-in created below. Each configurator needs exactly one public constructor,
        // since Single throws otherwise, and every constructor parameter receives the type's
        // PluginContext.
        foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var constructor = type.GetConstructors().Single();
            var arguments = constructor.GetParameters().Select(_ => (object)Context(type)).ToArray();
            ((IServiceConfigurator)constructor.Invoke(arguments)).ConfigureServices(services);
        }

        Services = services.BuildServiceProvider();
        // ToArray creates all plug-ins here, at once, so a plug-in constructor or missing
        // dependency that throws aborts the host's construction.
        Plugins = types
            .Where(t => t.GetCustomAttribute<PluginAttribute>() != null)
            .Select(CreatePlugin)
            .ToArray();
    }

    public string DataDir { get; }

    public TimelineRegistry Timelines => Services.GetRequiredService<TimelineRegistry>();

    public ServiceProvider Services { get; }

    public IReadOnlyList<object> Plugins { get; }

    /// <summary>The document retrievers in their call order.</summary>
    public IEnumerable<IDocumentRetreiver> DocumentRetreivers =>
        Services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);

    /// <summary>The status providers, highest priority first.</summary>
    public IEnumerable<IApplicationStatusProvider> StatusProviders =>
        Services.GetServices<IApplicationStatusProvider>()
            .OrderByDescending(p => p.GetType().GetCustomAttribute<ApplicationStatusProviderAttribute>()?.ApplicationStatusPriority
                                    ?? ApplicationStatusPriority.Medium);

    /// <summary>
    /// Retrievers are asked in ascending CallOrder, and one without the attribute counts as 0. The
    /// lazy Select stops at the first non-null document, so later retrievers are not called.
    /// OrderBy is stable, so retrievers with the same CallOrder keep their registration order.
    /// </summary>
    public DocumentInfo? GetDocument(ApplicationInfo application) =>
        DocumentRetreivers.Select(r => r.GetDocument(application)).FirstOrDefault(d => d != null);

    public ApplicationStatus? GetStatus(ActiveProcess process, nint windowHandle) =>
        StatusProviders.Select(p => p.GetApplicationStatus(process, windowHandle)).FirstOrDefault(s => s != null);

    private object CreatePlugin(Type type)
    {
        var constructor = type.GetConstructors().Single();
        var arguments = constructor.GetParameters()
            .Select(p => p.ParameterType == typeof(PluginContext) ? Context(type) : Resolve(p.ParameterType))
            .ToArray();
        return constructor.Invoke(arguments);
    }

    /// <summary>The assembly's types but those that need WPF, which doesn't run here (the wizards' views).</summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // When some types fail to load, Types holds null in their places; OfType drops the
            // nulls and keeps the types that did load.
            return exception.Types.OfType<Type>().ToArray();
        }
    }

    /// <summary>The context of the part a type belongs to: a part is a namespace.</summary>
    private PluginContext Context(Type type) =>
        new(type.Namespace!, Path.GetDirectoryName(type.Assembly.Location)!, Path.Combine(DataDir, "Plugins", type.Namespace!));

    private object Resolve(Type type)
    {
        // A parameter of any type other than Func<T> is resolved at once and must be registered,
        // or GetRequiredService throws.
        if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(Func<>))
            return Services.GetRequiredService(type);

        // For Func<T>, the generic GetRequiredService<T> extension is closed over T. It is then
        // bound to Services as its first argument, giving a parameterless delegate that resolves T
        // only when the plug-in calls it.
        var resolved = typeof(ServiceProviderServiceExtensions).GetMethods()
            .Single(m => m.Name == nameof(ServiceProviderServiceExtensions.GetRequiredService) && m.IsGenericMethod)
            .MakeGenericMethod(type.GetGenericArguments()[0]);
        return Delegate.CreateDelegate(type, Services, resolved);
    }

    public void Dispose()
    {
        // The plug-ins were created by reflection, not by the container, so the container would
        // not dispose them. They are disposed first, while the services they use are still alive;
        // then the container disposes the singletons it created.
        foreach (var plugin in Plugins.OfType<IDisposable>())
            plugin.Dispose();
        Services.Dispose();
    }
}
