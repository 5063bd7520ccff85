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
        using var snapshot = globalAppSettings.GetSnapshot();
        var dayStartShift = snapshot.GetDayStartShift();
        return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds)
            .Result.SelectMany(i =>
            {
                var displayGroup = createGroup();
                displayGroup.DisplayName = i.Title;
                displayGroup.DisplayKey = displayGroup.DisplayName;
                displayGroup.Color = i.Color;
                displayGroup.SourceId = i.Id;

                return i.CalendarEvents
                    .Where(j => !j.IsAllDay
                                || (j.StartTime.DateTime.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift)
                                    && j.EndTime.DateTime.FromUnshiftedDateTime() >= to.AsStartDate(dayStartShift)))
                    .Select(j =>
                    {
                        var item = createActivity();
                        item.SourceId = displayGroup.SourceId + ";" + j.Id;
                        item.DisplayName = j.Summary + (!string.IsNullOrEmpty(j.Location) ? " - " + j.Location + "" : "");
                        var details = j.Description;
                        item.DetailsDescription = item.DisplayName.GetPluginDetailsDescription(details);
                        item.TooltipDescription = item.DisplayName.GetPluginTooltipDescription(details);
                        if (!j.IsAllDay)
                        {
                            item.StartTime = from > j.StartTime.DateTime ? from : j.StartTime.DateTime;
                            item.EndTime = to < j.EndTime.DateTime ? to : j.EndTime.DateTime;
                        }
                        else
                        {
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
