/*
 * Registers the Outlook calendar timeline: its type, factory, entity factory, source type, day view
 * loader, activity fetcher and wizard, under its source and timeline type identifiers, which share
 * one string value.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// All the work happens once, in the constructor, which gets its collaborators by injection and
    /// keeps no fields. The timeline type is built first because that one instance is both
    /// registered and captured by the timeline factory, so every timeline the factory creates
    /// shares it. The loader, fetcher and wizard factory are then attached under the source type's
    /// key.
    /// </summary>
    [Finkit.ManicTime.Shared.Plugins.Plugin]
    public class OutlookCalendarPlugin 
    {
        /// <summary>
        /// The translator is called only when the lambdas below run, not when the plugin is
        /// constructed.
        /// </summary>
        const string displayName = "ManicTime.Plugin.OutlookCalendar.Name"; //localization key
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // Created before any registration so the same object can go to RegisterTimeline and
            // into the factory closure.
            TimelineType timelineType = new TimelineType(
                pluginContext.Spec,
                TimelineTypeName,
                () => translator.GetTranslation(displayName))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each new timeline gets the literal "Outlook Calendar" and takes its display name
            // from its timeline type's default.
            timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(
                TimelineTypeName,
                () => new OutlookCalendarTimeline(
                    timelineType,
                    SourceTypeName,
                    "Outlook Calendar",
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

            // The source type shows the same translated name as the timeline type and links a help
            // topic.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(displayName), 6)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
            // These three registrations use the same key as RegisterSourceType above, so they
            // attach to that source type.
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
        }
    }
}
