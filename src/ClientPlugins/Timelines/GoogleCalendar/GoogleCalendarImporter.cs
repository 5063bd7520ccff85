/*
 * Turns Google Calendar events for a time range into activities. The service is queried with the
 * timeline key, range and calendar ids, and the call blocks until the result arrives. Each
 * returned calendar becomes one group, and each of its events becomes an activity in that group.
 * Timed events are clipped to the range. An all-day event is kept only when it covers the whole
 * range, and then it spans the range as an inactive activity.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
{
    private readonly GoogleCalendarService googleCalendarService = googleCalendarService;
    private readonly GlobalAppSettings globalAppSettings = globalAppSettings;

    public Activity[] GetEvents(
        string timelineKey,
        Func<Group> createGroup,
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to)
    {
        // The snapshot is disposed when the method returns. The day-start shift is read once and
        // reused for every all-day comparison below.
        using var snapshot = globalAppSettings.GetSnapshot();
        var dayStartShift = snapshot.GetDayStartShift();
        // `.Result` blocks the calling thread until the asynchronous fetch completes.
        return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds)
            .Result.SelectMany(calendar =>
            {
                // A new group is made for each calendar, and all that calendar's activities share
                // it. The display key is the calendar title.
                var displayGroup = createGroup();
                displayGroup.DisplayName = calendar.Title;
                displayGroup.DisplayKey = displayGroup.DisplayName;
                displayGroup.Color = calendar.Color;
                displayGroup.SourceId = calendar.Id;

                // Timed events always pass this filter. An all-day event passes only if its
                // unshifted start is at or before `from` and its end is at or after `to`, with
                // both bounds converted through the day-start shift.
                return calendar.CalendarEvents
                    .Where(calendarEvent => !calendarEvent.IsAllDay
                                            || (calendarEvent.StartTime.DateTime.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift)
                                                && calendarEvent.EndTime.DateTime.FromUnshiftedDateTime() >= to.AsStartDate(dayStartShift)))
                    .Select(calendarEvent =>
                    {
                        var item = createActivity();
                        // Joining the calendar id and the event id with ';' keeps equal event ids
                        // from different calendars apart.
                        item.SourceId = displayGroup.SourceId + ";" + calendarEvent.Id;
                        // The location is appended only when non-empty. For example, summary
                        // "Standup" with location "Room 2" gives "Standup - Room 2".
                        item.DisplayName = calendarEvent.Summary + (!string.IsNullOrEmpty(calendarEvent.Location) ? " - " + calendarEvent.Location : "");
                        var details = calendarEvent.Description;
                        item.DetailsDescription = item.DisplayName.GetPluginDetailsDescription(details);
                        item.TooltipDescription = item.DisplayName.GetPluginTooltipDescription(details);
                        if (!calendarEvent.IsAllDay)
                        {
                            // Clamps the event to the range. With range 09:00–09:30 and event
                            // 08:30–10:00, the activity becomes 09:00–09:30.
                            item.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
                            item.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                        }
                        else
                        {
                            // All-day events that passed the filter fill the requested range
                            // exactly and are flagged inactive.
                            item.StartTime = from;
                            item.EndTime = to;
                            item.IsActive = false;
                        }
                        item.Group = displayGroup;
                        return item;
                    });
            }).ToArray();
    }
}
