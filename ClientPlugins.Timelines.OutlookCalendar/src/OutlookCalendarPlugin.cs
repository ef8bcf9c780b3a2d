/*
 * Registers the Outlook calendar timeline and source types with the host registries when the
 * plugin is constructed, and defines the timeline whose settings live in its property bag. The
 * constructor builds one TimelineType and hands the registries factories for timelines and
 * entities, plus the injected wizard view model factory, activity fetcher and day view loader, so
 * the host can create and fill timelines of this type later. OutlookCalendarTimeline keeps its
 * calendar list and category flag in Properties, and a read with no stored value first writes a
 * default back.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public partial class OutlookCalendarPlugin
    {
        private const string NameLocalizationKey = "ManicTime.Plugin.OutlookCalendar.Name";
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
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameLocalizationKey));

            // The factory closes over the single timelineType built above, so every timeline it
            // creates shares that type and its translated name.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => CreateTimeline(timelineType, translator));
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each entity the host creates for this timeline type is a SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

            // The source and timeline type strings are equal and use the same localization key, so
            // both show the same translated name.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameLocalizationKey), serializeOpen: true));
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        }
    }

    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
                // With no stored list, a new empty list is written back through the setter, so
                // later reads return that same instance and changes made to it stay in Properties.
                var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
                if (outlookCalendars == null)
                {
                    outlookCalendars = OutlookCalendars = new List<OutlookCalendar>();
                }
                return outlookCalendars;
            }
            set
            {
                Properties["OutlookCalendars"] = value;
            }
        }

        public bool UseCategories
        {
            // A missing value yields false and stores it, so the key exists after the first read.
            get => GetPropertyValueOrDefault<bool?>("UseCategories") ?? (UseCategories = false);
            set
            {
                Properties["UseCategories"] = value;
            }
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
