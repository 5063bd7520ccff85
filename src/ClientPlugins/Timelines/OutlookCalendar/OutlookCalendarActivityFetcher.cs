/*
 * Lists a timeline's Outlook calendar events as activities for a range of day numbers, from the
 * last day back to the first. Each day is mapped to a local time window using the day start shift,
 * and OutlookCalendarImporter fetches the events in that window. Its groups and activities are
 * created by factories bound to the timeline. Each day's events are sorted by end time, newest
 * first, and yielded lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarActivityFetcher : IActivityFetcher
	{
		public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
		{
			// The setting is read once per enumeration, so every day in the range uses the same
			// shift even if it changes while iterating.
			DayStartShift dayStartShift = this.globalAppSettings.GetSnapshot().GetDayStartShift();
			// If startDate is greater than endDate, the loop never runs and nothing is yielded.
			for (int day = endDate; day >= startDate; day--)
			{
				// The cast throws InvalidCastException for any timeline that is not an
				// OutlookCalendarTimeline.
				OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
				foreach (Activity activity in from a in OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, () => this.timelineEntityFactory.Create<Group>(outlookCalendarTimeline), () => this.timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), WindowsDayStartShiftHelper.AsStartDateTime(day, (TimeSpan)dayStartShift), WindowsDayStartShiftHelper.AsEndDateTime(day, (TimeSpan)dayStartShift), (TimeSpan)dayStartShift)
					orderby a.EndTime descending
					select a)
				{
					// Because this is an iterator, the importer is only called as the caller
					// advances, so stopping early skips the earlier days.
					yield return activity;
				}
			}
		}

		private readonly ITimelineEntityFactory timelineEntityFactory;

		private readonly GlobalAppSettings globalAppSettings;
	}
}
