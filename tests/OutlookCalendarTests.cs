/*
 * Checks the Outlook calendar plug-in in three parts. Its timeline type and its source type's
 * loader, fetcher and add-timeline factory must be registered with the host. A day view loaded
 * from a timeline JSON file reports the importer's error instead of throwing. Two helpers on the
 * group list are covered: mapping Outlook colour indexes to colours, and choosing a group from a
 * category string with a default as fallback.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Example;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace Tests;

public class OutlookCalendarTests
{
    private const string Name = OutlookCalendarPlugin.SourceTypeName;

    [Fact]
    public void PartRegistersItsTimelineAndSourceTypes()
    {
        var timelines = TestHost.Host.Timelines;

        Assert.IsType<OutlookCalendarTimeline>(timelines.Create(OutlookCalendarPlugin.TimelineTypeName, ""));
        Assert.True(timelines.SourceTypes.ContainsKey(Name));
        Assert.IsType<OutlookCalendarDayViewLoader>(timelines.DayViewLoaders[Name]);
        Assert.IsType<OutlookCalendarActivityFetcher>(timelines.ActivityFetchers[Name]);
        Assert.True(timelines.AddTimelineViewModelFactories.ContainsKey(Name));
    }

    [Fact]
    public void DayViewHandsTheImportersErrorToTheHost()
    {
        var timeline = TimelineCommands.LoadTimeline(TestHost.Host, Path.Combine(TestHost.RepositoryDir, "stubs", "outlook-timeline.json"));

        // The result has no activities and a non-null error, yet the timeline still holds the
        // single calendar read from the file.
        var (activities, error) = TimelineCommands.Day(TestHost.Host, timeline, new DateTime(2026, 12, 17));

        Assert.Empty(activities);
        Assert.NotNull(error);
        Assert.Equal("Calendar", ((OutlookCalendarTimeline)timeline).OutlookCalendars.Single().Name);
    }

    [Fact]
    public void ColourTableMapsOutlookColourIndexes()
    {
        // Indexes 0 through 25 map to colours, while 26 and -1 throw, so the table has exactly 26
        // entries.
        Assert.Equal(ColorHelper.RgbValuesToColor(139, 80, 148), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(ColorHelper.RgbValuesToColor(16, 133, 67), OutlookGroups.MapOutlookColorToColor(3));
        Assert.Equal(ColorHelper.RgbValuesToColor(0, 200, 33), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }

    [Fact]
    public void GroupIsTheFirstCategoryElseTheCalendarsDefault()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Travel" }, new Group { DisplayName = "Client" } };
        // With no default group set, GetGroup throws a plain Exception, even for a category that
        // matches a group.
        Assert.Throws<Exception>(() => groups.GetGroup("Travel"));

        var work = new Group { DisplayName = "Work" };
        var home = new Group { DisplayName = "Home" };
        groups.SetDefaultGroup(work);
        // Only the first comma-separated category is used, trimmed of spaces: "Travel, Client"
        // gives Travel, and "Client,Travel" gives Client.
        Assert.Same(groups[0], groups.GetGroup("Travel, Client"));
        Assert.Same(groups[1], groups.GetGroup("Client,Travel"));
        // Matching is case-sensitive, so travel finds nothing and falls back to the default, as do
        // empty and null categories.
        Assert.Same(work, groups.GetGroup("travel"));
        Assert.Same(work, groups.GetGroup(""));
        Assert.Same(work, groups.GetGroup(null!));

        groups.SetDefaultGroup(home);
        Assert.Same(home, groups.GetGroup("Other"));
        // After two defaults, only the last one appears, at the end of the list.
        Assert.Equal(["Travel", "Client", "Home"], groups.Select(g => g.DisplayName));
    }
}
