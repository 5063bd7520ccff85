using Finkit.ManicTime.Localization;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";


        private const string GOOGLECALENDAR_NAME = "ManicTime.Plugin.GoogleCalendar.Name";
        
        public GoogleCalendarPlugin(TimelineType timelineType, Finkit.ManicTime.Plugins.ITranslator translator)
        {
            translator.AddTranslation("en", GOOGLECALENDAR_NAME, "Google Calendar");
            translator.AddTranslation("cs", GOOGLECALENDAR_NAME, "Google kalendář");
            translator.AddTranslation("zh-Hans", GOOGLECALENDAR_NAME, "Google Calendar");
            translator.AddTranslation("zh-Hant", GOOGLECALENDAR_NAME, "Google Calendar");
            translator.AddTranslation("it", GOOGLECALENDAR_NAME, "Google Calendar");
            translator.AddTranslation("ja", GOOGLECALENDAR_NAME, "Google Calendar");
            translator.AddTranslation("de", GOOGLECALENDAR_NAME, "Google Calendar");
            translator.AddTranslation("pl", GOOGLECALENDAR_NAME, "Google Calendar"); 
            translator.AddTranslation("pt-BR", GOOGLECALENDAR_NAME, "Google Calendar");
            translator.AddTranslation("ru", GOOGLECALENDAR_NAME, "Google Calendar");
            translator.AddTranslation("sv", GOOGLECALENDAR_NAME, "Google Calendar"); 
            translator.AddTranslation("tr", GOOGLECALENDAR_NAME, "Google Calendar"); 
            translator.AddTranslation("th", GOOGLECALENDAR_NAME, "Google Calendar"); 
            translator.AddTranslation("uk", GOOGLECALENDAR_NAME, "Google Calendar"); 
            translator.AddTranslation("vi", GOOGLECALENDAR_NAME, "Google Calendar"); 
            translator.AddTranslation("ko", GOOGLECALENDAR_NAME, "Google Calendar"); 
            translator.AddTranslation("nb-NO", GOOGLECALENDAR_NAME, "Google Calendar"); 
            translator.AddTranslation("fi", GOOGLECALENDAR_NAME, "Google Calendar"); 
            translator.AddTranslation("da", GOOGLECALENDAR_NAME, "Google Calendar"); 
            translator.AddTranslation("es", GOOGLECALENDAR_NAME, "Google Calendar");
            translator.AddTranslation("fr", GOOGLECALENDAR_NAME, "Calendrier Google");
            timelineType.AddTimelineTemplate(
                new GoogleCalendarTimeline(
                    timelineType,
                    "Person",
                    translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Description"),
                    timeline => timeline.TimelineType.GetDefaultDisplayName()
                ),
                () => new SingleGroupActivity()
            );
        }
    }
}
