/*
 * Checks the Exchange calendar timeline against a timeline loaded from
 * stubs/office365-timeline.json, whose properties a test can change before use. The tests cover
 * the timeline, activity and source types the plugin registers, and the day view's events for the
 * selected calendars. They also cover falling back to the default calendar, a rejected or
 * still-valid access token, fetching several days, and converting event times into the mailbox
 * time zone clipped to the range asked for.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace Tests;

public class ExchangeCalendarTests
{
    private const string TypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

    /// <summary>
    /// Each call loads the file anew, so a change made through change stays within that test.
    /// </summary>
    private static Timeline Timeline(Action<Timeline>? change = null)
    {
        var timeline = TimelineCommands.LoadTimeline(TestHost.Host, Path.Combine(TestHost.RepositoryDir, "stubs", "office365-timeline.json"));
        change?.Invoke(timeline);
        return timeline;
    }

    private static string[] Describe(IEnumerable<Activity> activities) => activities.Select(TimelineCommands.Describe).ToArray();

    private static readonly DateTime Day = new(2026, 12, 17);

    [Fact]
    public void PartRegistersItsTimelineAndSourceTypes()
    {
        var timelines = TestHost.Host.Timelines;

        Assert.True(timelines.TimelineTypes[TypeName].AllowMultipleInstances);
        Assert.IsType<ExchangeCalendarTimeline>(timelines.Create(TypeName, ""));
        Assert.IsType<SingleGroupActivity>(timelines.Create<Activity>(timelines.Create(TypeName, "")));
        Assert.Equal(7, timelines.SourceTypes[ExchangeCalendarLoaderPluginConstants.SourceTypeName].Order);
        Assert.IsType<ExchangeCalendarDayViewLoader>(timelines.DayViewLoaders[ExchangeCalendarLoaderPluginConstants.SourceTypeName]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(timelines.ActivityFetchers[ExchangeCalendarLoaderPluginConstants.SourceTypeName]);
        Assert.True(timelines.AddTimelineViewModelFactories.ContainsKey(ExchangeCalendarLoaderPluginConstants.SourceTypeName));
    }

    [Fact]
    public void DayViewShowsTheSelectedCalendarsEventsOfTheDay()
    {
        // Each row reads start - end, [calendar colour], subject, @ location and [categories], and
        // the whole-day item shows (inactive). Rows are grouped by calendar, and Release, which
        // runs past midnight, is cut off at the end of the day.
        var (activities, error) = TimelineCommands.Day(TestHost.Host, Timeline(), Day);

        Assert.Null(error);
        Assert.Equal(
        [
            "2026-12-17 00:00 - 2026-12-18 00:00  [Work #1F77B4] Offsite (inactive)",
            "2026-12-17 09:00 - 2026-12-17 09:15  [Work #1F77B4] Standup @ Room 1 [Team]",
            "2026-12-17 22:00 - 2026-12-18 00:00  [Work #1F77B4] Release",
            "2026-12-17 16:00 - 2026-12-17 17:00  [Personal #E377C2] Dentist @ Clinic"
        ], Describe(activities));
        // The tooltip is the row's description on one line and the subject on the next.
        Assert.Equal("Standup @ Room 1 [Team]" + Environment.NewLine + "Standup", activities[1].TooltipDescription);
    }

    [Fact]
    public void WithoutSelectedCalendarsTheDefaultCalendarIsShownAsKtlo()
    {
        // With SelectedCalendars removed, only the default calendar's three events come back, all
        // in the KTLO group.
        var (activities, _) = TimelineCommands.Day(TestHost.Host, Timeline(t => t.Properties.Remove("SelectedCalendars")), Day);

        Assert.Equal(["KTLO"], activities.Select(a => a.Group!.DisplayName).Distinct());
        Assert.Equal(3, activities.Length);
    }

    [Fact]
    public void WrongTokenGivesTheServicesErrorAndTokenValidForMinutesMoreNeedsNoSignIn()
    {
        // An AccessToken the service rejects gives no activities and an error carrying the HTTP
        // 401 status.
        var (activities, error) = TimelineCommands.Day(TestHost.Host, Timeline(t => t.Properties["AccessToken"] = "wrong"), Day);
        Assert.Empty(activities);
        Assert.Contains("401", error?.Message);

        var validUntil = DateTimeOffset.UtcNow.AddMinutes(11).ToString("o");
        // With ValidUntilUtc 11 minutes ahead, the stored token is used as it is and the day gives
        // all four events.
        Assert.Equal(4, TimelineCommands.Day(TestHost.Host, Timeline(t => t.Properties["ValidUntilUtc"] = validUntil), Day).Activities.Length);
    }

    [Fact]
    public void FetchGivesEachDaysEventsLatestFirst()
    {
        // Days come latest first; within a day the whole-day item leads and the rest follow by
        // start time, latest first. Release shows once for each day it touches: 22:00 to midnight
        // on the 17th and midnight to 01:00 on the 18th.
        var activities = Describe(TimelineCommands.Fetch(TestHost.Host, Timeline(), Day, Day.AddDays(1)));

        Assert.Equal(
        [
            "2026-12-18 00:00 - 2026-12-19 00:00  [Work #1F77B4] Holiday (inactive)",
            "2026-12-18 14:00 - 2026-12-18 15:00  [Work #1F77B4] Review @ Room 2 [Team, Quality]",
            "2026-12-18 00:00 - 2026-12-18 01:00  [Work #1F77B4] Release",
            "2026-12-17 00:00 - 2026-12-18 00:00  [Work #1F77B4] Offsite (inactive)",
            "2026-12-17 22:00 - 2026-12-18 00:00  [Work #1F77B4] Release",
            "2026-12-17 16:00 - 2026-12-17 17:00  [Personal #E377C2] Dentist @ Clinic",
            "2026-12-17 09:00 - 2026-12-17 09:15  [Work #1F77B4] Standup @ Room 1 [Team]"
        ], activities);
    }

    [Fact]
    public void TimesAreConvertedToTheMailboxTimeZoneAndClipped()
    {
        // W. Europe Standard Time is UTC+1 in December, so 09:00 to 10:00 UTC becomes 10:00 to
        // 11:00.
        var berlin = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");
        CalendarItem Item(int startHour, int endHour) => new()
        {
            Start = new DateTimeTimeZone { DateTime = Day.AddHours(startHour), TimeZone = "UTC" },
            End = new DateTimeTimeZone { DateTime = Day.AddHours(endHour), TimeZone = "UTC" }
        };

        var times = CalendarItemService.GetTimes(Item(9, 10), berlin, Day, Day.AddDays(1));
        Assert.Equal((Day.AddHours(10), Day.AddHours(11)), (times?.StartTime, times?.EndTime));

        // -3 to 2 UTC is 22:00 the day before to 03:00 local; the start is clipped to the day,
        // giving midnight to 03:00.
        times = CalendarItemService.GetTimes(Item(-3, 2), berlin, Day, Day.AddDays(1));
        Assert.Equal((Day, Day.AddHours(3)), (times?.StartTime, times?.EndTime));

        // 23 to 25 UTC starts at the midnight after the day, and -5 to -1 UTC ends exactly at its
        // first midnight, so neither overlaps the range and both give null.
        Assert.Null(CalendarItemService.GetTimes(Item(23, 25), berlin, Day, Day.AddDays(1)));
        Assert.Null(CalendarItemService.GetTimes(Item(-5, -1), berlin, Day, Day.AddDays(1)));
    }
}
