/*
 * Loads Exchange calendar activities for a set of timelines on a worker thread and reports them
 * through a callback. Each timeline is fetched once over the whole requested local time range.
 * Credentials from that timeline are applied to the shared Office 365 credentials first. Every
 * timeline ends up with a result, which is empty when its fetch failed, and the callback also
 * receives the last exception seen, if any.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService, IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// The method returns at once after queueing the work, and onLoadComplete is invoked from
        /// the queued work item rather than from the caller.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps,
                              DateTime fromLocalTime,
                              DateTime toLocalTime,
                              Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                // Every timeline starts at null so the finally block can tell which ones did not
                // get a loaded result.
                Dictionary<Timeline, DayViewLoadResult> result =
                    timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null);
                Exception error = null;

                // The loop runs over a copied key list because it writes values into the same
                // dictionary.
                foreach (Timeline timeline in result.Keys.ToList())
                {
                    try
                    {
                        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
                        // Timelines without an access token skip this step and fetch with whatever
                        // the shared credentials object already holds.
                        if (exchangeTimeline.AccessToken != null)
                            _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

                        Activity[] calendarData = ExchangeCalendarImporter.GetEvents(exchangeTimeline,
                            () => _timelineEntityFactory.Create<Group>(timeline),
                            () => _timelineEntityFactory.Create<Activity>(timeline),
                            fromLocalTime, toLocalTime, _office365CalenderService, _ipe.Decrypt,
                            (TimeSpan)_globalAppSettings.GetSnapshot().GetDayStartShift());

                        // A successful load carries the activities, an empty folder array and null
                        // as the third argument.
                        result[timeline] = new(
                            calendarData,
                            new Folder[0],
                            null);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        // Only the most recent failure is kept, so an earlier timeline's exception
                        // is overwritten, and the loop goes on to the next timeline.
                        error = e;
                    }
                    finally
                    {
                        // This guarantees a non-null DayViewLoadResult for every timeline, so a
                        // failed timeline comes back as an empty result rather than a null one.
                        if (result[timeline] == null)
                        {
                            result[timeline] = new();
                        }
                    }
                }

                // The callback runs once, after all timelines are processed, and error is null
                // only if no timeline threw.
                onLoadComplete(result, error);
            });
        }
    }
}
