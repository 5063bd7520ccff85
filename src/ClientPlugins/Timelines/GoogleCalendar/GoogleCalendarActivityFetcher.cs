/*
 * Lists Google Calendar events for a timeline as activities, one day at a time, from the last
 * requested day back to the first. The day-start shift is read once from a settings snapshot. Each
 * day's boundaries go to the importer together with factories that create groups and activities
 * bound to the timeline. Because Enumerate is an iterator, it does no work until the caller starts
 * enumerating.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.GoogleCalendar;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, DefaultNodeBehavior defaultNodeBehavior)
        {
            DayStartShift dayStartShift;
            // The snapshot is disposed before any day is fetched, so one shift value applies to
            // every day of this enumeration.
            using (var snapshot = _globalAppSettings.GetSnapshot())
            {
                dayStartShift = snapshot.GetDayStartShift();
            }

            // Days are walked backwards and inclusively: startDate 10 and endDate 12 fetch days
            // 12, 11, 10, and a startDate above endDate yields nothing.
            for (var i = endDate; i >= startDate; i--)
            {
                // The casts throw InvalidCastException for any timeline that is not a
                // GoogleCalendarTimeline.
                var events = _googleCalendarImporter.GetEvents(
                    ((GoogleCalendarTimeline)timeline).TimelineKey,
                    () => _timelineEntityFactory.Create<Group>(timeline),
                    () => _timelineEntityFactory.Create<Activity>(timeline),
                    ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                    i.AsStartDateTime(dayStartShift),
                    i.AsEndDateTime(dayStartShift));

                // Sorting each day by descending end time, inside the descending day loop, puts
                // the latest-ending activities first across the whole range.
                foreach (var activity in events.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
