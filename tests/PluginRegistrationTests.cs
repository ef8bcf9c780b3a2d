using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Xunit;

/// <summary>
/// Each calendar plug-in, started by the example as the host starts it, registers its timeline
/// type with a factory, its source type, the add-timeline wizard created by the container, its
/// fetcher and its day-view loader, all under the names its wizard saves timelines with.
/// </summary>
public class PluginRegistrationTests
{
    public static TheoryData<string, string, Type, Type, Type, Type> Plugins => new()
    {
        { GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.SourceTypeName, typeof(GoogleCalendarTimeline),
            typeof(AddGoogleCalendarTimelineViewModel), typeof(GoogleCalendarActivityFetcher), typeof(GoogleCalendarDayViewLoader) },
        { ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName, typeof(ExchangeCalendarTimeline),
            typeof(AddExchangeCalendarSourceTimelineViewModel), typeof(ExchangeCalendarActivityFetcher), typeof(ExchangeCalendarDayViewLoader) },
        { OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName, typeof(OutlookCalendarTimeline),
            typeof(AddOutlookCalendarSourceTimelineViewModel), typeof(OutlookCalendarActivityFetcher), typeof(OutlookCalendarDayViewLoader) },
    };

    [Theory]
    [MemberData(nameof(Plugins))]
    public void PluginRegistersItsTimelineSourceWizardFetcherAndLoader(string timelineTypeName, string sourceTypeName,
        Type timeline, Type wizard, Type fetcher, Type loader)
    {
        using var host = new Example.Program.PluginHost(Path.Combine(Path.GetTempPath(), "registration-host"), TextWriter.Null);
        var registry = host.Registry;

        Assert.IsType(timeline, registry.Create(timelineTypeName, ""));
        Assert.Contains(timelineTypeName, registry.TimelineTypes.Keys);
        Assert.Contains(sourceTypeName, registry.SourceTypes.Keys);
        Assert.IsType(wizard, registry.AddTimelineViewModelFactories[sourceTypeName]());
        Assert.IsType(fetcher, registry.ActivityFetchers[sourceTypeName]);
        Assert.IsType(loader, registry.DayViewLoaders[sourceTypeName]);
    }
}
