/*
 * Registers a Google Calendar timeline with the host when the plugin is constructed. The
 * constructor builds a source type, a timeline type, a day view, an aggregated view and a factory
 * for GoogleCalendarTimeline. It then registers them, together with the injected loader, activity
 * fetcher and wizard view model factory, in the timeline-type and source-type registries, all
 * keyed by the same type-name string.
 */
using System.Diagnostics.CodeAnalysis;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.ActivityFetchers.DayLoader;
using Finkit.ManicTime.Plugins.TimelineBrowserViews;
using Finkit.ManicTime.Plugins.TimelineBrowserViews.AggregateView;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// SourceTypeName and TimelineTypeName hold the same string, and the registrations below use
    /// one or the other as a key, so changing only one of them splits the source from its timeline.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    
    private const string NameLocalizationKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // The display name is translated once, here, and is not refreshed afterwards.
        var sourceType = new SourceType(
            SourceTypeName, 
            translator.GetTranslation(NameLocalizationKey), 
            isLocal: false, 
            [], 
            hasMultipleEnabledTimelines: true, 
            supportsMultipleTimelines: false, 
            supportsMultipleTimelineDisplayNames: true
        );
        
        // The timeline type links back to its source through SourceTypeName and declares no
        // settings.
        var timelineType = new TimelineType(
            TimelineTypeName, 
            translator.GetTranslation(NameLocalizationKey),
            SourceTypeName,
            SourceDataItems: [],
            SourceSettings: [],
            HasSettings: false,
            (timeline) => timeline.TimelineType.GetDefaultDisplayName(),
            SupportsReadOnly: true,
            IsPublic: true
        );
        
        // Both views attach to this timeline type by TimelineTypeName, and to the loader and
        // fetcher by their Name constants.
        var dayView = new ActivityDayView(
            GoogleCalendarDayViewLoader.Name, 
            TimelineTypeName
        );
        
        var aggregatedView = new AggregatedView(
            GoogleCalendarActivityFetcher.Name,
            TimelineTypeName,
            activityCreator: () => new SingleGroupActivity()
        );
        
        var views = new IPluginView[] { dayView, aggregatedView };
        
        // The typeName literal repeats SourceTypeName's value and has to stay equal to it.
        var timelineFactory = () => new GoogleCalendarTimeline(
            timelineType,
            typeName: "ManicTime/GoogleCalendar",
            genericTypeName: "ManicTime/GoogleCalendar",
            getDefaultDisplayName: timeline => timeline.TimelineType.GetDefaultDisplayName()
        );

        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, timelineFactory);
        timelineTypeRegistry.RegisterTimeline(timelineType);
        foreach (var view in views)
        {
            timelineTypeRegistry.RegisterView(view);
        }

        sourceTypeRegistry.RegisterSourceType(sourceType);
        // This registers a Func, so each call builds a new view model, matching its transient
        // registration.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
        // The fetcher and loader are the singleton instances injected into this constructor.
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
    }
}
