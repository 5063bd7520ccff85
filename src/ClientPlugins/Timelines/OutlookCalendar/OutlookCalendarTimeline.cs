/*
 * Exposes a timeline's settings as typed properties over its Properties bag, each stored under its
 * own property name. The calendar list defaults to empty and category use defaults to true, and
 * each getter writes its default back into the bag on first read.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
  public List<OutlookCalendar> OutlookCalendars
  {
    get
    {
      // A missing entry is replaced by a new empty list that is also stored, so items later added
      // to the returned list are kept on the timeline.
      var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars));
      if (outlookCalendars == null)
        OutlookCalendars = outlookCalendars = new List<OutlookCalendar>();

      return outlookCalendars;
    }

    set { Properties[nameof(OutlookCalendars)] = value; }
  }

  public bool UseCategories
  {
    get
    {
      var useCategories = GetPropertyValueOrDefault<bool?>(nameof(UseCategories));
      // A missing value counts as true and is stored, so later reads find it directly.
      if (useCategories == null) {
        useCategories = true;

        UseCategories = true;
      }

      return useCategories.Value;
    }

    set { Properties[nameof(UseCategories)] = value; }
  }

  public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) { }
}
