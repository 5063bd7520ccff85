/*
 * Registers the calendar plugin with the host when the plugin is constructed. It creates one
 * timeline type and gives the registry factories for new timelines and for their activities. It
 * then registers a source type under the same identifier and attaches the day-view loader, the
 * activity fetcher and the add-timeline wizard factory to it. All registrations are keyed by the
 * constants class, so its two names must match what stored timelines and sources use.
 */
#nullable disable

using System;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string NAME = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // The display name is translated when it is read, and several timelines of this type
            // may exist at once.
            TimelineType timelineType = new TimelineType(
                pluginContext.Spec,
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(NAME))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each new timeline gets this source type name, a fixed description string and a
            // display name taken from its timeline type's default.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new ExchangeCalendarTimeline(
                    timelineType, 
                    ExchangeCalendarLoaderPluginConstants.SourceTypeName, 
                    "Velvafen Calendar Typed in",
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));

            // Entities on these timelines are created as SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

            
            // The source's name and description are also translated lazily, and it is shown with a
            // help topic and an icon.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => translator.GetTranslation("Plugin.ExchangeCalendar.Source_Name"), 7)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("/ManicTime/Icons/Manual.png")
                .WithGetDescription(() => translator.GetTranslation("Plugin.ExchangeCalendar.Source_Description")));
            // The loader, fetcher and wizard factory are all keyed by the source type name
            // registered just above.
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);

        }
    }
}
