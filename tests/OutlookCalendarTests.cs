/*
 * Runs a mixed day view in which the Outlook timeline fails without COM while a Microsoft 365
 * timeline is served locally. It also checks OutlookGroups' fixed colour table and its
 * category-to-group lookup. The day-view test sets and clears MICROSOFT_GRAPH_API itself and uses
 * one temporary directory as both timeline folder and data folder.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

public class OutlookCalendarTests
{
    /// <summary>
    /// There is no COM here, so the Outlook timeline fails in its loader and is reported with its
    /// error, while a Microsoft 365 timeline in the same day view loads that day alone.
    /// </summary>
    [Fact]
    public void DayViewReportsTheOutlookTimelinesErrorAndTheOthersStillLoad()
    {
        // The using declaration stops the server when the method returns.
        using var server = new CalendarServer.Server(TestData.File("exchange-calendar.json"), 5185);
        Environment.SetEnvironmentVariable("MICROSOFT_GRAPH_API", server.MicrosoftGraphApi);
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "outlook.json"), """
            {"type": "ManicTime/OutlookCalendar", "displayName": "Outlook", "properties": {"OutlookCalendars": [{"Name": "Calendar", "Color": 8750469}]}}
            """);
        File.WriteAllText(Path.Combine(dir, "work.json"), """
            {"type": "ManicTime/ExchangeCalendar", "displayName": "Work", "properties": {"AccessToken": "graph-token",
             "ValidUntilUtc": "2999-01-01T00:00:00Z", "SerializedTokenCache": [], "SelectedCalendars": ["work"]}}
            """);
        var output = new StringWriter();

        int code = Example.Program.Run(["timeline", Path.Combine(dir, "outlook.json"), Path.Combine(dir, "work.json"),
            "--from", "2026-01-04", "--to", "2026-01-04", "--day-view", "--data", dir], output, TextWriter.Null);

        // The variable is cleared before the asserts, so a failing assert does not leave it set
        // for later tests.
        Environment.SetEnvironmentVariable("MICROSOFT_GRAPH_API", null);
        Assert.Equal(1, code);
        Assert.StartsWith("Outlook: error: ", output.ToString());
        // Only the Work timeline's lines for 2026-01-04 end the output; Night call is cut off at
        // midnight.
        Assert.EndsWith("""
            Work
              2026-01-04 23:00 - 2026-01-04 23:30 | Work | Early
              2026-01-04 23:30 - 2026-01-05 00:00 | Work | Night call

            """, output.ToString().ReplaceLineEndings("\n"));
    }

    [Fact]
    public void CategoryColoursMapToRgbAndOnlyTwentySixExist()
    {
        // Index 0 maps to 0xA6A6A6 and index 25 to 0x808080. Index 26 throws, so valid indices run
        // from 0 to 25.
        Assert.Equal(0xA6A6A6, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0x808080, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }

    [Fact]
    public void GetGroupTakesTheFirstCategoryAndFallsBackToTheDefaultGroup()
    {
        var groups = new OutlookGroups();
        // Before any default group is set, an unknown category throws a plain Exception;
        // Assert.Throws requires that exact type.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var work = new Group { DisplayName = "Work" };
        var calendar = new Group { DisplayName = "Calendar" };
        groups.Add(work);
        groups.SetDefaultGroup(new Group());
        // The second default replaces the first rather than being added, which is why Count is 2.
        groups.SetDefaultGroup(calendar);

        Assert.Equal(2, groups.Count);
        // Only the first category before the semicolon is looked up.
        Assert.Same(work, groups.GetGroup("Work; Travel"));
        Assert.Same(calendar, groups.GetGroup("Travel"));
        // An empty category string also falls back to the default group.
        Assert.Same(calendar, groups.GetGroup(""));
    }
}
