/*
 * Drives the Google Calendar plug-in through the shared host, against the calendar data served by
 * the host's calendar server. The Timeline helper copies a stored token file into the plug-in's
 * content folder, loads a timeline from a JSON file and lets a test change it. The token copy has
 * to happen before the load, and every call repeats it with overwrite, so each test starts from
 * the same token file. The tests then check registration, the day view for single and multi-day
 * events, a missing token, and fetching across two days.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;

namespace Tests;

public class GoogleCalendarTests
{
    /// <summary>
    /// Key under which the source type's day view loader, activity fetcher and add-timeline factory
    /// are all registered.
    /// </summary>
    private const string Name = GoogleCalendarPlugin.SourceTypeName;
    private static readonly DateTime Day = new(2026, 12, 17);

    /// <summary>The stub timeline, its key given a stored, still valid token in the part's content folder.</summary>
    private static Timeline Timeline(Action<GoogleCalendarTimeline>? change = null)
    {
        // The content folder is named after the plug-in type's namespace, under the Plugins folder
        // of the host's data folder.
        var contentDir = Path.Combine(TestHost.Host.DataDir, "Plugins", typeof(GoogleCalendarPlugin).Namespace!);
        Directory.CreateDirectory(contentDir);
        // The copied file's name ends in -demo. Setting the key to anything else, as the
        // missing-token test does, leaves no token to find.
        File.Copy(Path.Combine(TestHost.RepositoryDir, "stubs", "google-token.json"),
            Path.Combine(contentDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-demo"), overwrite: true);
        // The result is cast, so the JSON file must describe a Google Calendar timeline. The
        // optional change runs after loading, so it can override loaded fields such as the key.
        var timeline = (GoogleCalendarTimeline)TimelineCommands.LoadTimeline(TestHost.Host, Path.Combine(TestHost.RepositoryDir, "stubs", "google-timeline.json"));
        change?.Invoke(timeline);
        return timeline;
    }

    /// <summary>
    /// Turns each activity into the one-line form the assertions compare: start and end, then the
    /// group name and colour in brackets, then the title, with inactive events marked.
    /// </summary>
    private static string[] Describe(IEnumerable<Activity> activities) => activities.Select(TimelineCommands.Describe).ToArray();

    [Fact]
    public void PartRegistersItsTimelineAndSourceTypes()
    {
        var timelines = TestHost.Host.Timelines;

        // Creating by plug-in name and default folder must give the plug-in's own timeline type,
        // whose default display name is Google Calendar.
        var timeline = timelines.Create(GoogleCalendarTimeline.PluginName, GoogleCalendarPlugin.DefaultFolderName);
        Assert.IsType<GoogleCalendarTimeline>(timeline);
        Assert.Equal("Google Calendar", timeline.GetDefaultDisplayName());
        Assert.Single(timelines.TimelineTypes[GoogleCalendarPlugin.TimelineTypeName].Templates);
        Assert.IsType<GoogleCalendarDayViewLoader>(timelines.DayViewLoaders[Name]);
        Assert.IsType<GoogleCalendarActivityFetcher>(timelines.ActivityFetchers[Name]);
        Assert.True(timelines.AddTimelineViewModelFactories.ContainsKey(Name));
    }

    [Fact]
    public void DayViewShowsTheCalendarsToShowOneGroupEach()
    {
        // Day returns the activities together with an error instead of throwing, so a good run is
        // checked by a null error.
        var (activities, error) = TimelineCommands.Day(TestHost.Host, Timeline(), Day);

        Assert.Null(error);
        // Activities come grouped by calendar, each calendar's events in start order, and the
        // second calendar's event follows all of the first's. The all-day event covers the whole
        // day, and the 23:00 event ends at midnight.
        Assert.Equal(
        [
            "2026-12-17 00:00 - 2026-12-18 00:00  [Ann #9FE1E7] Conference (inactive)",
            "2026-12-17 10:00 - 2026-12-17 11:00  [Ann #9FE1E7] Planning - Room A",
            "2026-12-17 23:00 - 2026-12-18 00:00  [Ann #9FE1E7] Night deploy",
            "2026-12-17 15:00 - 2026-12-17 16:00  [Team #F691B2] Retro"
        ], Describe(activities));
        // The first and third activities share one group object, so each calendar yields a single
        // group rather than one per event.
        Assert.Same(activities[0].Group, activities[2].Group);
        Assert.Equal("Quarterly planning", activities[1].DetailsDescription);
        // The tooltip is the title line, a newline, then the details text.
        Assert.Equal("Planning - Room A" + Environment.NewLine + "Quarterly planning", activities[1].TooltipDescription);
    }

    [Fact]
    public void AllDayEventsShowOnlyOnTheDaysTheyCover()
    {
        // Two days on, only the trip shows and the conference from the first day is gone, so an
        // all-day event is listed only on the days it covers.
        var (activities, _) = TimelineCommands.Day(TestHost.Host, Timeline(), Day.AddDays(2));

        Assert.Equal(["2026-12-19 00:00 - 2026-12-20 00:00  [Ann #9FE1E7] Trip (inactive)"], Describe(activities));
    }

    [Fact]
    public void KeyWithoutStoredTokenGivesTheError()
    {
        // With a key that has no stored token, the day view gives no activities and an error
        // naming that key.
        var (activities, error) = TimelineCommands.Day(TestHost.Host, Timeline(t => t.TimelineKey = "nobody"), Day);

        Assert.Empty(activities);
        Assert.Contains("No Google account is signed in for nobody", error?.ToString());
    }

    [Fact]
    public void FetchGivesEachDaysEventsLatestFirst()
    {
        // Across two days, the later day's events come first. Within a day, all-day events lead,
        // then the rest by start time descending. The event crossing midnight appears twice, 23:00
        // to 00:00 on the first day and 00:00 to 02:00 on the next, so events are cut at day
        // boundaries.
        Assert.Equal(
        [
            "2026-12-18 00:00 - 2026-12-19 00:00  [Ann #9FE1E7] Trip (inactive)",
            "2026-12-18 09:00 - 2026-12-18 10:00  [Team #F691B2] Demo - Hall",
            "2026-12-18 00:00 - 2026-12-18 02:00  [Ann #9FE1E7] Night deploy",
            "2026-12-17 00:00 - 2026-12-18 00:00  [Ann #9FE1E7] Conference (inactive)",
            "2026-12-17 23:00 - 2026-12-18 00:00  [Ann #9FE1E7] Night deploy",
            "2026-12-17 15:00 - 2026-12-17 16:00  [Team #F691B2] Retro",
            "2026-12-17 10:00 - 2026-12-17 11:00  [Ann #9FE1E7] Planning - Room A"
        ], Describe(TimelineCommands.Fetch(TestHost.Host, Timeline(), Day, Day.AddDays(1))));
    }
}
