// Stand-in of the host's timeline registry: what the timeline parts register, and the timelines and entities made from it.
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace Host;

public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
{
    public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
    public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
    public Dictionary<(string TimelineType, Type Entity), Func<object>> EntityFactories { get; } = new();
    public Dictionary<string, SourceType> SourceTypes { get; } = new();
    public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
    public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
    public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();

    public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

    public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline => TimelineFactories[timelineTypeName] = create;

    public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : class =>
        EntityFactories[(timelineTypeName, typeof(T))] = create;

    public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

    public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

    public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

    public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) =>
        AddTimelineViewModelFactories[sourceTypeName] = createViewModel;

    public Timeline Create(string timelineTypeName, string folderName) =>
        TimelineFactories.TryGetValue(timelineTypeName, out var create)
            ? create()
            : throw new InvalidOperationException($"No timeline type {timelineTypeName} is registered.");

    /// <summary>The entity the timeline's type registered for T or a type derived from it, else a plain T.</summary>
    public T Create<T>(Timeline timeline) where T : class, new() =>
        EntityFactories.Where(f => f.Key.TimelineType == timeline.TimelineType.TypeName && typeof(T).IsAssignableFrom(f.Key.Entity))
            .Select(f => (T)f.Value())
            .FirstOrDefault() ?? new T();
}

/// <summary>The host's string tables aren't here: a key translates to the English text a part added for it, else to itself.</summary>
public class Translator : ITranslator
{
    private readonly Dictionary<string, string> _english = new();

    public string GetTranslation(string key) => _english.GetValueOrDefault(key, key);

    public void AddTranslation(string culture, string key, string text)
    {
        if (culture == "en")
            _english[key] = text;
    }
}

/// <summary>The stand-in keeps timeline passwords as they are given.</summary>
public class PlainPE : IPE
{
    public string Decrypt(string protectedPassword) => protectedPassword;
}
