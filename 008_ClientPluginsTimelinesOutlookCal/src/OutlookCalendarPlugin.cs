/*
 * Marks the plugin class and holds its source and timeline type identifiers, which share one
 * string value.
 */
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Finkit.ManicTime.Shared.Plugins.Plugin]
    public class OutlookCalendarPlugin 
    {
        const string displayName = "ManicTime.Plugin.OutlookCalendar.Name"; //localization key
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
    }
}
