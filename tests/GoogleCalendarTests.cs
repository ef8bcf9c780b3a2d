/*
 * Runs the example program's timeline command against a local calendar server on port 5183,
 * pointing the Google plug-in at it through GOOGLE_CALENDAR_API. Each test writes timeline JSON
 * files and a matching token file into a fresh temporary directory. It then runs Program.Run with
 * "--data" set to that directory's data subfolder and compares the captured output. Dispose clears
 * the variable, stops the server and deletes the directory; because the variable is process-wide,
 * the assembly turns off parallel test runs.
 */
using System.Text.Json;
using ClientPlugins.Timelines.GoogleCalendar;
using Xunit;

/// <summary>
/// The Google Calendar timelines, through the example against the stand-in server
/// serving Data/google-calendar.json (times in UTC; the expected lines assume a machine in UTC).
/// </summary>
public class GoogleCalendarTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Port 5183 differs from the 5184 and 5185 used by the Exchange and Outlook tests.
    /// </summary>
    private readonly CalendarServer.Server _server = new(TestData.File("google-calendar.json"), 5183);

    public GoogleCalendarTests() => Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_API", _server.GoogleCalendarApi);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_API", null);
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Saves a timeline of the chosen calendars and stores a token for its key in the plug-in's
    /// content folder, where the served sign-in broker finds it without a browser.
    /// </summary>
    private string SaveTimeline(string key, params string[] calendarIds)
    {
        string file = Path.Combine(_dir, key + ".json");
        File.WriteAllText(file, JsonSerializer.Serialize(new
        {
            type = GoogleCalendarPlugin.TimelineTypeName, key, displayName = key, properties = new { CalendarsToShow = calendarIds }
        }));
        // CreateDirectory returns the existing folder when it is already there, so saving a second
        // timeline in the same test reuses it.
        string contentDir = Directory.CreateDirectory(Path.Combine(_dir, "data", "ClientPlugins.Timelines.GoogleCalendar")).FullName;
        // The name follows the "type full name - key" pattern that the Google auth library's file
        // store uses. The token is issued now with a 3600-second lifetime, so it stays valid for
        // the whole run.
        File.WriteAllText(Path.Combine(contentDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + key),
            $$"""{"access_token":"test-token","token_type":"Bearer","expires_in":3600,"IssuedUtc":"{{DateTime.UtcNow:o}}"}""");
        return file;
    }

    private (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        int code = Example.Program.Run([.. args, "--data", Path.Combine(_dir, "data")], output, new StringWriter());
        // Line endings are left as written; each test normalises them itself.
        return (code, output.ToString());
    }

    [Fact]
    public void FetcherYieldsEachDaysEventsPerCalendarFromTheLastDayBack()
    {
        // Trip spans both days and is listed once per day, each time clipped to that day. Late
        // ends at the following midnight.
        var (code, output) = Run("timeline", SaveTimeline("google", "work@example.com", "home@example.com"),
            "--from", "2024-05-07", "--to", "2024-05-08");

        Assert.Equal(0, code);
        Assert.Equal("""
            google
              2024-05-08 00:00 - 2024-05-09 00:00 | Work | Trip (inactive)
              2024-05-08 22:00 - 2024-05-09 00:00 | Home | Late
              2024-05-08 18:00 - 2024-05-08 19:00 | Home | Gym
              2024-05-08 09:00 - 2024-05-08 09:15 | Work | Standup (Room 1)
              2024-05-07 00:00 - 2024-05-08 00:00 | Work | Trip (inactive)
              2024-05-07 00:00 - 2024-05-08 00:00 | Work | Offsite (inactive)
              2024-05-07 00:00 - 2024-05-07 10:00 | Work | Review
              2024-05-07 09:00 - 2024-05-07 09:15 | Work | Standup (Room 1)

            """, output.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void DayViewReportsEachTimelineAndAFailingOneWithItsError()
    {
        var (code, output) = Run("timeline", SaveTimeline("missing", "missing@example.com"), SaveTimeline("home", "home@example.com"),
            "--from", "2024-05-08", "--to", "2024-05-08", "--day-view");

        Assert.Equal(1, code);
        var lines = output.ReplaceLineEndings("\n").Split('\n');
        Assert.StartsWith("missing: error: ", lines[0]);
        Assert.Contains("NotFound", lines[0]);
        // The range 1..3 takes elements 1 and 2: the timeline name and its single event line.
        Assert.Equal(["home", "  2024-05-08 18:00 - 2024-05-08 19:00 | Home | Gym"], lines[1..3]);
    }

    [Fact]
    public void AllDayEventIsKeptOnlyWhenItCoversTheWholeRange()
    {
        // Offsite covers only 2024-05-07, so this day view over two days drops it, although the
        // fetcher test lists it.
        var (_, output) = Run("timeline", SaveTimeline("work", "work@example.com"), "--from", "2024-05-07", "--to", "2024-05-08", "--day-view");

        Assert.Contains("| Work | Trip (inactive)", output);
        Assert.DoesNotContain("Offsite", output);
    }
}
