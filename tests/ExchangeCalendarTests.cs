using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using Xunit;

/// <summary>
/// The Microsoft 365 and older Exchange calendar timelines, through the example
/// against the stand-in server serving Data/exchange-calendar.json (Graph event times in the
/// mailbox time zone, Tokyo, UTC+9; the expected lines assume a machine in UTC).
/// </summary>
public class ExchangeCalendarTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly CalendarServer.Server _server = new(TestData.File("exchange-calendar.json"), 5184);

    public ExchangeCalendarTests()
    {
        Environment.SetEnvironmentVariable("MICROSOFT_GRAPH_API", _server.MicrosoftGraphApi);
        Environment.SetEnvironmentVariable("EXCHANGE_WEB_SERVICES", _server.ExchangeWebServices);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MICROSOFT_GRAPH_API", null);
        Environment.SetEnvironmentVariable("EXCHANGE_WEB_SERVICES", null);
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    private string SaveTimeline(string key, object properties)
    {
        string file = Path.Combine(_dir, key + ".json");
        File.WriteAllText(file, JsonSerializer.Serialize(new
        {
            type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName, key, displayName = key, properties
        }));
        return file;
    }

    /// <summary>A timeline of the chosen calendars whose stored token is still valid, so no sign-in is needed.</summary>
    private string SaveTimeline(string key, params string[] selectedCalendars) => SaveTimeline(key, new
    {
        AccessToken = "graph-token", ValidUntilUtc = "2999-01-01T00:00:00Z", SerializedTokenCache = Array.Empty<int>(), SelectedCalendars = selectedCalendars
    });

    private (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        int code = Example.Program.Run([.. args, "--data", Path.Combine(_dir, "data")], output, new StringWriter());
        return (code, output.ToString().ReplaceLineEndings("\n"));
    }

    /// <summary>
    /// Work has five events around the day, more than a page: all are read, those outside the
    /// day dropped and those reaching over its bounds clipped.
    /// </summary>
    [Fact]
    public void FetcherYieldsTheSelectedCalendarsEventsInTheirGroupsInLocalTime()
    {
        var (code, output) = Run("timeline", SaveTimeline("m365", "work", "private"), "--from", "2026-01-05", "--to", "2026-01-05");

        Assert.Equal(0, code);
        Assert.Equal("""
            m365
              2026-01-05 00:00 - 2026-01-05 00:30 | Work | Night call
              2026-01-05 01:00 - 2026-01-05 01:30 | Work | Standup | Room 1  (Team)
              2026-01-05 03:00 - 2026-01-05 04:00 | Private | Dentist
              2026-01-05 05:00 - 2026-01-05 06:00 | Work | Review
              2026-01-05 00:00 - 2026-01-06 00:00 | Work | Offsite (inactive)

            """, output);
    }

    [Fact]
    public void DayViewGivesEachTimelineItsOwnActivities()
    {
        var (code, output) = Run("timeline", SaveTimeline("private", "private"), SaveTimeline("work", "work"),
            "--from", "2026-01-05", "--to", "2026-01-05", "--day-view");

        Assert.Equal(0, code);
        Assert.Equal("""
            private
              2026-01-05 03:00 - 2026-01-05 04:00 | Private | Dentist
            work
              2026-01-05 00:00 - 2026-01-05 00:30 | Work | Night call
              2026-01-05 01:00 - 2026-01-05 01:30 | Work | Standup | Room 1  (Team)
              2026-01-05 05:00 - 2026-01-05 06:00 | Work | Review
              2026-01-05 00:00 - 2026-01-06 00:00 | Work | Offsite (inactive)

            """, output);
    }

    /// <summary>The stored password is decrypted by the host; the next day's item of the widened window is left out.</summary>
    [Fact]
    public void OlderTimelineIsReadThroughExchangeWebServicesIntoOneGreyGroup()
    {
        var file = SaveTimeline("old", new Dictionary<string, string>
        {
            [ExchangeCalendarPlugin.oldServer] = Convert.ToBase64String("secret"u8), [ExchangeCalendarPlugin.oldEmail] = "old@example.com"
        });

        var (code, output) = Run("timeline", file, "--from", "2026-01-05", "--to", "2026-01-05");

        Assert.Equal(0, code);
        Assert.Equal("""
            old
              2026-01-05 09:00 - 2026-01-05 10:00 | Exchange calendar | Weekly sync | Room 2  (Ops)
              2026-01-05 00:00 - 2026-01-06 00:00 | Exchange calendar | Holiday (inactive)

            """, output);
    }

    /// <summary>A load that fails, here on a wrong stored password, is reported with its error.</summary>
    [Fact]
    public void DayViewReportsAFailedLoadWithItsError()
    {
        var file = SaveTimeline("old", new Dictionary<string, string>
        {
            [ExchangeCalendarPlugin.oldServer] = Convert.ToBase64String("wrong"u8), [ExchangeCalendarPlugin.oldEmail] = "old@example.com"
        });

        var (code, output) = Run("timeline", file, "--from", "2026-01-05", "--to", "2026-01-05", "--day-view");

        Assert.Equal(1, code);
        Assert.StartsWith("old: error: ", output);
        Assert.Contains("401", output);
    }

    /// <summary>
    /// With nothing selected only the default calendar is read, into the grey default group; each
    /// day is imported on its own, an event over midnight split between them and the all-day event
    /// only on the day it starts.
    /// </summary>
    [Fact]
    public void NothingSelectedReadsTheDefaultCalendarIntoTheDefaultGroupDayByDay()
    {
        var (code, output) = Run("timeline", SaveTimeline("default"), "--from", "2026-01-04", "--to", "2026-01-05");

        Assert.Equal(0, code);
        Assert.Equal("""
            default
              2026-01-04 23:00 - 2026-01-04 23:30 | Exchange calendar | Early
              2026-01-04 23:30 - 2026-01-05 00:00 | Exchange calendar | Night call
              2026-01-05 00:00 - 2026-01-05 00:30 | Exchange calendar | Night call
              2026-01-05 01:00 - 2026-01-05 01:30 | Exchange calendar | Standup | Room 1  (Team)
              2026-01-05 05:00 - 2026-01-05 06:00 | Exchange calendar | Review
              2026-01-05 00:00 - 2026-01-06 00:00 | Exchange calendar | Offsite (inactive)

            """, output);
    }
}
