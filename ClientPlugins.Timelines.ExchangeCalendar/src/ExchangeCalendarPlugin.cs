/*
 * Registers the Exchange calendar plugin with the host when it is constructed. It creates a
 * timeline type that allows multiple instances and registers a factory that builds
 * ExchangeCalendarTimeline objects. It also registers SingleGroupActivity as the timeline's entity
 * type. The source type is then registered, and the add-timeline wizard view model factory, the
 * activity fetcher and the day view loader are bound to it. All of these registrations are keyed
 * by the constant names in ExchangeCalendarLoaderPluginConstants.
 */
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar {

	[Plugin]
	public class ExchangeCalendarPlugin {
		private const string extLoaderName = "ManicTime.Plugin.ExchangeCalendar.Name";
		/// <summary>
		/// The importer reads these timeline property keys to decide whether a timeline uses the
		/// legacy web service.
		/// </summary>
		public const string oldServer = "Server", oldEmail = "Email";

		public ExchangeCalendarPlugin(
			ITranslator translator,
			ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry,
			PluginContext pluginContext,
			ExchangeCalendarDayViewLoader loader,
			Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
			ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher) {

			// This same type object is passed to the timeline factory below and registered on its
			// own, so each created timeline refers to it.
			var exchangeCalendarTimelineTypeForComponents = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
				() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.TimelineType")).WithAllowMultipleInstances();

			timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
				() => new ExchangeCalendarTimeline(exchangeCalendarTimelineTypeForComponents, "ManicTime.Plugin.ExchangeCalendar.TimelineType", extLoaderName, timeline => timeline.TimelineType.GetDefaultDisplayName()));

			timelineTypeRegistry.RegisterTimeline(exchangeCalendarTimelineTypeForComponents);

			timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

			// serializeOpen is passed as true. The name, description and help topic are supplied
			// through translator lookups and web topic constants.
			sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
				() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceType"), serializeOpen: true)
				.WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
				.WithIcon32Path("ClientPlugins.Timelines.ExchangeCalendar@32.png")
				.WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceType.Description")));

			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);

			sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);

			sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
		}

	}

}
