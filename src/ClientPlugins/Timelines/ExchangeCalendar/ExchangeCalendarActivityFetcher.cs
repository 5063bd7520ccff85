/*
 * Streams calendar activities for one timeline, newest day first, by asking the Exchange calendar
 * importer for a single day's events at a time. Each day's start and end come from the global
 * day-start shift. Credentials stored on the timeline are applied to the shared Office 365
 * credentials before any fetch.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;
        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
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
        /// This method is a lazy iterator. The cast, the credential step and every fetch run only
        /// as the caller enumerates, and stopping early skips the remaining days. If startDate is
        /// greater than endDate, nothing is fetched.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // The cast throws InvalidCastException for any timeline that is not an
            // ExchangeCalendarTimeline.
            var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
            if (exchangeTimeline.AccessToken != null)
                _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // Days are walked downward. For example, startDate 10 and endDate 12 fetch days 12, 11
            // and 10 in that order, with one importer call per day.
            for (var day = endDate; day >= startDate; day--)
            {
                Activity[] calendarData = ExchangeCalendarImporter.GetEvents(exchangeTimeline,
                    () => _timelineEntityFactory.Create<Group>(timeline),
                    () => _timelineEntityFactory.Create<Activity>(timeline),
                    day.AsStartDateTime(dayStartShift), day.AsEndDateTime(dayStartShift),
                    _office365CalenderService, _ipe.Decrypt, (TimeSpan)dayStartShift);

                // Each day's activities are sorted newest end time first, which matches the
                // downward day order.
                foreach (var activity in calendarData.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
