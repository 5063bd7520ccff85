/*
 * Registers the Google Calendar plugin with the host, all from the constructor. It first builds
 * the timeline type, which the factories and the template then capture. It registers timeline and
 * entity factories and a source type with its day-view loader, activity fetcher and add-timeline
 * wizard. Translations for the name key come next, and finally a timeline template. The
 * display-name lambdas look up translations only when invoked, so translations added after
 * registration still apply. The template's description is translated immediately.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// The source type and timeline type share one string, and every registration below is
        /// keyed by these constants.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        public const string DefaultFolderName = "Google Calendar";


        /// <summary>
        /// Translation key used for both the timeline type name and the source type name.
        /// </summary>
        private const string GOOGLECALENDAR_NAME = "ManicTime.Plugin.GoogleCalendar.Name";
        
        public GoogleCalendarPlugin(
            Finkit.ManicTime.Plugins.ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // The name is passed as a lambda, so it is translated on each request rather than once
            // here. Multiple instances allow more than one such timeline to exist.
            TimelineType timelineType = new TimelineType(
                pluginContext.Spec,
                TimelineTypeName,
                () => translator.GetTranslation(GOOGLECALENDAR_NAME))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each call produces a fresh timeline bound to the shared timeline type. Its display
            // name falls back to the type's default name.
            timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(
                TimelineTypeName,
                () => new GoogleCalendarTimeline(
                    timelineType,
                    SourceTypeName,
                    "Person",
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));

            // Entities of this timeline are created as single-group activities.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

            // The source type name, help topic and description text are all resolved lazily
            // through the translator.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(GOOGLECALENDAR_NAME), 8)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Description")));
            // The loader and fetcher come from the container as singletons and serve every
            // timeline of this source type.
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
            // A factory delegate rather than an instance is registered, so each add-timeline
            // request can obtain its own view model.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);

            // Only the Czech and French entries differ from the English text. The others repeat
            // it.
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
            // Unlike the lambdas above, this description is translated now, in whatever language
            // is active at construction.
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
