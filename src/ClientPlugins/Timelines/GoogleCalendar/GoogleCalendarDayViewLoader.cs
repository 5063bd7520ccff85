/*
 * Loads calendar events for a day view outside the caller's flow and reports them only through a
 * callback. The queued work goes through the requested timelines one by one and asks the importer
 * for events in the same from–to range for each. It calls back once per timeline with a
 * single-entry dictionary, so the receiver must expect several calls and merge the results itself.
 * A failure for one timeline is reported as a null result with its exception, and the loop moves
 * on to the next timeline.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    // Day view loader: fetches calendar events for the given time range and produces
    // DayViewLoadResult per-timeline.
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception?> onLoadComplete)
        {
            // BeginLoad returns once the delegate is queued, and onLoadComplete is invoked from
            // whatever thread runs that delegate.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // Unlike the activity fetcher, this loader does not split the range
                            // into days or apply a day-start shift: fromLocalTime and toLocalTime
                            // are passed to the importer as given.
                            var events = _googleCalendarImporter.GetEvents(
                                ((GoogleCalendarTimeline)timeline).TimelineKey,
                                () => _timelineEntityFactory.Create<Group>(timeline),
                                () => _timelineEntityFactory.Create<Activity>(timeline),
                                ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                                fromLocalTime,
                                toLocalTime);

                            // The result pairs the importer's events, unsorted, with an empty
                            // folder array and null.
                            onLoadComplete(new[] { timeline }.ToDictionary(t => t, _ => new DayViewLoadResult(events, new Folder[] { }, null)), null);
                        }
                        catch (Exception exception)
                        {
                            // The nullable cast lets the failed timeline map to null within the
                            // same dictionary shape.
                            onLoadComplete(new[] { timeline }.ToDictionary(t => t, _ => (DayViewLoadResult?)null), exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // This is reached only for errors outside the per-timeline try, and every
                    // requested timeline is then mapped to null in a single call.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, _ => (DayViewLoadResult?)null), exception);
                }
            });
        }
    }
}
