/*
 * Loads Outlook calendar events for the day view on a background thread and reports them through a
 * callback. Each timeline gets its own call to onLoadComplete, with a one-entry dictionary holding
 * its events, an empty folder array and a null third value. A failure for one timeline is logged
 * and reported with a null result and the exception, and the remaining timelines still load. The
 * timestamp values in the dictionary are not read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarDayViewLoader : IDayViewLoader
	{
		public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.globalAppSettings = globalAppSettings;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			// BeginLoad returns at once, and onLoadComplete is called on the worker thread, so
			// callers must marshal any UI work themselves.
			ThreadHelper.QueueUserWorkItem(delegate
			{
				try
				{
					foreach (Timeline timeline in timelinesWithTimestamps.Keys)
					{
						try
						{
							OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
							// The day start shift is read again for each timeline, not once per
							// load.
							onLoadComplete(new[] { timeline }.ToDictionary((Timeline a) => a, (Timeline a) => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, () => this.timelineEntityFactory.Create<Group>(outlookCalendarTimeline), () => this.timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), fromLocalTime, toLocalTime, (TimeSpan)this.globalAppSettings.GetSnapshot().GetDayStartShift()), new Folder[0], null)), null);
						}
						catch (Exception exception)
						{
							ApplicationLog.WriteError(exception);
							// The null result together with the exception tells the caller this
							// timeline failed, without stopping the loop.
							onLoadComplete(new[] { timeline }.ToDictionary((Timeline a) => a, (Timeline a) => (DayViewLoadResult)null), exception);
						}
					}
				}
				catch (Exception exception)
				{
					ApplicationLog.WriteError(exception);
					// This covers exceptions that escape the per-timeline handling, and it reports
					// every key with a null result and the same exception.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary((Timeline a) => a, (Timeline a) => (DayViewLoadResult)null), exception);
				}
			});
		}

		private readonly ITimelineEntityFactory timelineEntityFactory;

		private readonly GlobalAppSettings globalAppSettings;
	}
}
