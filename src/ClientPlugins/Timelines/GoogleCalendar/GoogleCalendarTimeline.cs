/*
 * Holds a Google Calendar timeline's settings, a group colour and the list of calendars to show,
 * in the base timeline's Properties dictionary under string keys, reading each back with a default
 * when it is unset.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarTimeline : Timeline
    {
        /// <summary>The timeline type and source type the plugin registers.</summary>
        public const string PluginName = GoogleCalendarPlugin.TimelineTypeName;

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        public int GroupColor
        {
            get { return GetPropertyValueOrDefault<int>("color"); }
			// Writes go straight into Properties, so this key must match the getter's key exactly
			// or the value will not read back.
			set { Properties["color"] = value; }
		}

		public string[] CalendarsToShow
        {
            // Returns null, not an empty array, when no calendar list has been stored.
            get { return GetPropertyValueOrDefault("calendars_to_show", (string[])null); }
            set { Properties["calendars_to_show"] = value; }
        }
    }
}
