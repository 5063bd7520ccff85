// Stand-in of the host's timeline model: timelines, their types and source types, entities, loaders and fetchers.
using System.Collections.Concurrent;
using System.Text.Json;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Plugins
{
    public interface ITranslator
    {
        string GetTranslation(string key);

        void AddTranslation(string culture, string key, string text);
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDisplayName;

        public TimelineType(string pluginSpec, string typeName, Func<string> getDisplayName)
        {
            PluginSpec = pluginSpec;
            TypeName = typeName;
            _getDisplayName = getDisplayName;
        }

        public string PluginSpec { get; }
        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        /// <summary>Timelines that the user can start from, each with the activities it makes.</summary>
        public List<(Timeline Template, Func<Activity> CreateActivity)> Templates { get; } = [];

        public void AddTimelineTemplate(Timeline template, Func<Activity> createActivity) => Templates.Add((template, createActivity));

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => _getDisplayName();
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public string? SourceTypeName { get; set; }
        public string? SourceAddress { get; set; }
        public string? DisplayName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public object? Timestamp { get; set; }

        /// <summary>Stored values: set by the parts, or read from a timeline file (JSON values).</summary>
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        public T? GetPropertyValueOrDefault<T>(string name) =>
            !Properties.TryGetValue(name, out var value) ? default
            : value is JsonElement json ? json.Deserialize<T>()
            : (T)value;

        public T GetPropertyValueOrDefault<T>(string name, T defaultValue) =>
            Properties.ContainsKey(name) ? GetPropertyValueOrDefault<T>(name)! : defaultValue;

        public string GetDefaultDisplayName() => _getDefaultDisplayName(this);
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline;

        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : class;
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class, new();
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int order)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Order = order;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int Order { get; }
        public string? HelpTopic { get; private set; }
        public string? Icon32Path { get; private set; }
        public Func<string>? GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string path)
        {
            Icon32Path = path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string? SourceId { get; set; }
        public string? DisplayName { get; set; }
        public string? DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    using Finkit.ManicTime.Plugins.Groups;

    public class Activity
    {
        public string? SourceId { get; set; }
        public string? DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Group? Group { get; set; }
        public string? TooltipDescription { get; set; }
        public string? DetailsDescription { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult()
            : this([], [], null)
        {
        }

        public DayViewLoadResult(Activity[] activities, Folder[] folders, object? state)
        {
            Activities = activities;
            Folders = folders;
            State = state;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object? State { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception?> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        IncludeAll,
        ExcludeAll
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    using Finkit.ManicTime.Client.Main.Views;
    using Finkit.ManicTime.Client.Views;
    using Finkit.ManicTime.Client.Views.DayView;
    using Finkit.ManicTime.Shared.ManicTimeGrammar;

    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, DefaultNodeBehavior defaultNodeBehavior);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);

        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);

        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string folderName);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines; the stand-in has no store, so saving only stamps the timeline.</summary>
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Protects the passwords that timelines store.</summary>
    public interface IPE
    {
        string Decrypt(string protectedPassword);
    }
}
