/*
 * Turns calendar items into Activity arrays for the window from..to, reading from one of two
 * sources. If the timeline's properties hold a username and password, items come from the legacy
 * Exchange service; otherwise an access token selects the Office 365 service; with neither, the
 * call throws. Both sources are asked for one extra day on each side of the window. Each extractor
 * then filters the items, clips them to the window and gives them a group. An all-day event is
 * kept only when it starts at the shifted start of `from`, and it then covers the whole window as
 * an inactive activity.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// Returns activities for one timeline and window, choosing the legacy or Office 365 path
        /// from the credentials the timeline holds.
        /// </summary>
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalenderService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift)
        {
            // The legacy path needs both properties; a password without a username falls through
            // to the access-token check.
            if (timeline.Properties.TryGetValue("password", out var pw))
            {
                if (timeline.Properties.TryGetValue("username", out var u))
                {
                    // The stored password is decrypted only here, and the range is widened by a
                    // day each way so items touching the window edges are fetched too.
                    var items = ExchangeCalendarService.GetCalendarItems((string)u, decryptPassword((string)pw),
                                                                             from.AddDays(-1), to.AddDays(1));
                    return ExtractEvents(getNewActivity, getNewGroup, items.ToArray(), from, to, dayStartShift);
                }
            }

            if (timeline.AccessToken != null)
            {
                // Both async calls are waited on with .Result, so this method stays synchronous
                // and blocks until the service answers.
                var calendarsWithItems = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync().Result;
                var timezoneSettings = office365CalenderService.GetTimezoneSetting(timeline).Result;

                // When no calendars are selected, isKtlo is true and every item goes into the
                // single KTLO group instead of a group per calendar.
                return ExtractEvents(getNewActivity, getNewGroup, calendarsWithItems, from, to, dayStartShift, timezoneSettings,
                                     timeline.SelectedCalendars.IsNullOrEmpty());
            }

            // Reached when the timeline has neither the username/password pair nor an access
            // token.
            throw new Exception("Missing credentials");
        }

        private static Activity[] ExtractEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendars, DateTime from,
                                                DateTime to, TimeSpan dayStartShift, Office365TimeZone officeTimezone, bool isKtlo)
        {
            var activities = new List<Activity>();

            // The mailbox's time zone id is looked up among system zones; an id the system does
            // not know makes FindSystemTimeZoneById throw.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(officeTimezone.TimeZone);

            foreach (var calendar in calendars)
            {
                // A fresh group is made per calendar, so all items of one calendar share it.
                var group = isKtlo ? getNewGroup().UpdateKtloAuto() : getNewGroup().UpdateOffice365(calendar.CalendarData.Name, calendar.CalendarData.Color);

                var items = calendar.Items;

                for (int i = 0; i < items.Length; i++)
                {
                    var item = items[i];

                    // All-day items are dropped unless their start equals `from` shifted by
                    // dayStartShift, which keeps only the event belonging to the viewed day.
                    if (item.IsAllDay && (from.GetShiftedTime(dayStartShift) != item.Start.DateTime))
                        continue;

                    Office365CalendarItemStartEnd startEnd = CalendarItemService.GetTimes(item, timeZone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                    // For a timed item, a null from GetTimes means it has no part inside the
                    // window.
                    if (!item.IsAllDay && startEnd == null)
                        continue;

                    var activity = getNewActivity();
                    activity.SourceId = item.Id;
                    // Example: subject "Standup", location "Room 2", categories Red and Blue give
                    // "Standup @ Room 2 [Red, Blue]".
                    activity.DisplayName = item.Subject
                                             + (!string.IsNullOrEmpty(item.Location?.DisplayName) ? " @ " + item.Location.DisplayName : "")
                                             + (item.Categories?.Count > 0 ? $" [{String.Join(", ", item.Categories)}]" : "");

                    // The bare subject is passed separately so the tooltip and details can set it
                    // apart from the decorated display name.
                    string subject = item.Subject;

                    // All-day events span the whole window and are marked inactive.
                    if (item.IsAllDay)
                    {
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }
                    else
                    {
                        activity.StartTime = startEnd.StartTime;
                        activity.EndTime = startEnd.EndTime;
                    }

                    activity.Group = group;
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);

                    activities.Add(activity);
                }
            }

            return activities.ToArray();
        }

        /// <summary>
        /// Gives the group the fixed name and source id "KTLO" and the green RGB(0,191,0).
        /// </summary>
        private static Group UpdateKtloAuto(this Group group)
        {
            group.DisplayName = "KTLO";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(0, 191, 0);
            group.SourceId = "KTLO";

            return group;
        }

        private static Group UpdateOffice365(this Group group, string name, string color)
        {
            group.DisplayName = name;
            group.DisplayKey = group.DisplayName;
            // Calendars without a colour fall back to the same green; SourceId is the calendar
            // name, so two calendars with the same name share a source id.
            group.Color = color != null ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(0, 191, 0);
            group.SourceId = name;

            return group;
        }

        /// <summary>
        /// Legacy Exchange extraction: all items go into one group with the fixed source id "id".
        /// </summary>
        private static Activity[] ExtractEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] items, DateTime from,
                                                DateTime to, TimeSpan dayStartShift)
        {
            var group = getNewGroup();
            group.SourceId = "id";
            group.DisplayName = "id";
            group.DisplayKey = group.DisplayName;

            var activities = new List<Activity>();

            group.Color = ColorHelper.RgbValuesToColor(0, 191, 0);

            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];

                // The item start is converted to local clock time before being compared with the
                // shifted window start.
                if (item.IsAllDayEvent && (from.GetShiftedTime(dayStartShift) != item.Start.ToClockLocalTime()))
                    continue;

                var activity = getNewActivity();
                activity.SourceId = item.ItemId.Id;

                activity.DisplayName = item.Subject
                                       + (!string.IsNullOrEmpty(item.Location) ? " @ " + item.Location : "")
                                       + (item.Categories == null || item.Categories.Length == 0 ? "" : $" [{string.Join(", ", item.Categories)}]");

                string subject = item.Subject;

                if (item.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Timed items are clipped to the window; example: an item from 8:00 to 10:00
                    // in a window from 9:00 to 17:00 becomes 9:00 to 10:00.
                    activity.StartTime = from > item.Start.ToClockLocalTime() ? from : item.Start.ToClockLocalTime();
                    activity.EndTime = to < item.End.ToClockLocalTime() ? to : item.End.ToClockLocalTime();
                }

                activity.Group = group;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);

                activities.Add(activity);
            }

            return activities.ToArray();
        }
    }
}
