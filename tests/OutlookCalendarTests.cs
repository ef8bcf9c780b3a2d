using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Tests;

public class OutlookCalendarTests
{
    [Fact]
    public void ThePluginRegistersItsTimelineSourceWizardFetcherAndLoader()
    {
        using var host = new Example.Program.PluginHost(Path.Combine(Path.GetTempPath(), "outlook-host"), TextWriter.Null);
        var registry = host.Registry;

        var timeline = registry.Create(OutlookCalendarPlugin.TimelineTypeName, "");
        Assert.IsType<OutlookCalendarTimeline>(timeline);
        Assert.Equal("ManicTime.Plugin.OutlookCalendar.Name", timeline.TimelineType.GetDefaultDisplayName());
        Assert.Contains(OutlookCalendarPlugin.SourceTypeName, registry.SourceTypes.Keys);
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[OutlookCalendarPlugin.SourceTypeName]);
        Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[OutlookCalendarPlugin.SourceTypeName]);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[OutlookCalendarPlugin.SourceTypeName]());
    }

    [Fact]
    public void CategoryColoursMapToRgbAndOnlyTwentySixExist()
    {
        Assert.Equal(0xA6A6A6, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0x808080, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }

    [Fact]
    public void GetGroupTakesTheFirstCategoryAndFallsBackToTheDefaultGroup()
    {
        var groups = new OutlookGroups();
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var work = new Group { DisplayName = "Work" };
        var calendar = new Group { DisplayName = "Calendar" };
        groups.Add(work);
        groups.SetDefaultGroup(new Group());
        groups.SetDefaultGroup(calendar);

        Assert.Equal(2, groups.Count);
        Assert.Same(work, groups.GetGroup("Work; Travel"));
        Assert.Same(calendar, groups.GetGroup("Travel"));
        Assert.Same(calendar, groups.GetGroup(""));
    }
}
