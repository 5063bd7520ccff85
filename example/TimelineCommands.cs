using System.Globalization;
using System.Text.Json;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using Microsoft.Extensions.DependencyInjection;

namespace Example;

/// <summary>The host's day view and search over a timeline that a file describes.</summary>
public static class TimelineCommands
{
    /// <summary>
    /// Creates the timeline through the registered factory of its type: TimelineType, SourceTypeName, DisplayName,
    /// TimelineKey and the Properties the part keeps.
    /// </summary>
    public static Timeline LoadTimeline(PluginHost host, string file)
    {
        using var json = JsonDocument.Parse(File.ReadAllText(file));
        var root = json.RootElement;
        var timeline = host.Timelines.Create(root.GetProperty("TimelineType").GetString()!, "");
        timeline.SourceTypeName = root.GetProperty("SourceTypeName").GetString();
        if (root.TryGetProperty("DisplayName", out var displayName))
            timeline.DisplayName = displayName.GetString();
        if (root.TryGetProperty("TimelineKey", out var key))
            timeline.TimelineKey = key.GetString()!;
        if (root.TryGetProperty("Properties", out var properties))
        {
            foreach (var property in properties.EnumerateObject())
            {
                timeline.Properties[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString()!,
                    JsonValueKind.True or JsonValueKind.False => property.Value.GetBoolean(),
                    _ => property.Value.Clone()
                };
            }
        }
        return timeline;
    }

    /// <summary>What the day view loader registered for the timeline's source type gives for the day, or its error.</summary>
    public static (Activity[] Activities, Exception? Error) Day(PluginHost host, Timeline timeline, DateTime date)
    {
        var shift = host.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetDayStartShift();
        var from = date.Date + (TimeSpan)shift;
        var loader = host.Timelines.DayViewLoaders[timeline.SourceTypeName!];
        var done = new TaskCompletionSource<(Activity[], Exception?)>();
        loader.BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp ?? 0 }, from, from.AddDays(1),
            (results, error) => done.TrySetResult((results.GetValueOrDefault(timeline)?.Activities ?? [], error)));
        return done.Task.Result;
    }

    /// <summary>What the activity fetcher registered for the timeline's source type gives for the days.</summary>
    public static IEnumerable<Activity> Fetch(PluginHost host, Timeline timeline, DateTime from, DateTime to) =>
        host.Timelines.ActivityFetchers[timeline.SourceTypeName!]
            .Enumerate(timeline, DayNumbers.FromDate(from), DayNumbers.FromDate(to), null, DefaultNodeBehavior.IncludeAll);

    public static string Describe(Activity activity) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm}  [{activity.Group?.DisplayName} #{activity.Group?.Color:X6}] {activity.DisplayName}{(activity.IsActive ? "" : " (inactive)")}");

    public static DateTime ParseDate(string text) => DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
}
