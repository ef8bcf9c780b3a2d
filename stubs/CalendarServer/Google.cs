// Stand-in server: the Google Calendar API v3 part (see Server.cs). Serves users/me/calendarList,
// colors and calendars/{id}/events from the "google" section of the data file:
// { "colors": { "1": { "background": "#rrggbb" } },
//   "calendars": [ { "id", "summary", "description", "colorId", "backgroundColor",
//                    "events": [ { "id", "summary", "location", "description",
//                                  "start": { "dateTime" } or { "date" }, "end": ...,
//                                  "recurrence": [ "RRULE:FREQ=DAILY|WEEKLY;COUNT=n" ] } ] } ] }
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace CalendarServer;

public partial class Server
{
    private const int GooglePageSize = 2;

    private (int Status, string ContentType, string Body) Google(HttpListenerRequest request, string path)
    {
        if (request.Headers["Authorization"]?.StartsWith("Bearer ") != true)
        {
            return (401, "application/json", """{"error":{"code":401,"message":"Login Required."}}""");
        }

        var google = _data["google"]!;
        var calendars = google["calendars"]!.AsArray();
        var parts = path.Split('/');
        if (path == "users/me/calendarList")
        {
            return (200, "application/json", new JsonObject { ["items"] = WithoutEvents(calendars) }.ToJsonString());
        }
        if (path == "colors")
        {
            return (200, "application/json", new JsonObject { ["calendar"] = google["colors"]!.DeepClone() }.ToJsonString());
        }
        if (parts.Length == 3 && parts[0] == "calendars" && parts[2] == "events")
        {
            var id = Uri.UnescapeDataString(parts[1]);
            var calendar = calendars.FirstOrDefault(c => (string)c!["id"]! == id);
            if (calendar != null)
            {
                return (200, "application/json", GoogleEvents(calendar, request.QueryString).ToJsonString());
            }
        }
        return (404, "application/json", """{"error":{"code":404,"message":"Not Found"}}""");
    }

    /// <summary>
    /// The events that overlap timeMin..timeMax, ordered by start, one page of GooglePageSize at a
    /// time (the page token is the number of events already sent). With singleEvents=true a
    /// recurring event comes as its instances; without it, as itself when an instance overlaps.
    /// </summary>
    private static JsonObject GoogleEvents(JsonNode calendar, NameValueCollection query)
    {
        var timeMin = query["timeMin"] is { } min ? DateTimeOffset.Parse(min, CultureInfo.InvariantCulture) : DateTimeOffset.MinValue;
        var timeMax = query["timeMax"] is { } max ? DateTimeOffset.Parse(max, CultureInfo.InvariantCulture) : DateTimeOffset.MaxValue;
        var singleEvents = query["singleEvents"] == "true";
        var found = new List<(DateTimeOffset Start, JsonNode Event)>();
        foreach (var calendarEvent in calendar["events"]!.AsArray())
        {
            // All-day dates are read in the time zone of the request's timeMin.
            var instances = GoogleInstances(calendarEvent!, timeMin.Offset).Where(i => i.End > timeMin && i.Start < timeMax).ToList();
            if (singleEvents)
            {
                found.AddRange(instances.Select(i => (i.Start, i.Event)));
            }
            else if (instances.Any())
            {
                found.Add((instances[0].Start, calendarEvent!.DeepClone()));
            }
        }

        var events = found.OrderBy(e => e.Start).Select(e => e.Event).ToList();
        var skip = int.Parse(query["pageToken"] ?? "0");
        var result = new JsonObject
        {
            ["summary"] = calendar["summary"]?.DeepClone(),
            ["items"] = new JsonArray(events.Skip(skip).Take(GooglePageSize).ToArray()),
        };
        if (skip + GooglePageSize < events.Count)
        {
            result["nextPageToken"] = (skip + GooglePageSize).ToString();
        }
        return result;
    }

    /// <summary>An event, or each instance of a recurring one, with its start and end.</summary>
    private static IEnumerable<(DateTimeOffset Start, DateTimeOffset End, JsonNode Event)> GoogleInstances(JsonNode calendarEvent, TimeSpan offset)
    {
        var rule = (string?)calendarEvent["recurrence"]?[0];
        var (stepDays, count) = (0, 1);
        if (rule != null)
        {
            var ruleParts = rule["RRULE:".Length..].Split(';').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
            stepDays = ruleParts["FREQ"] switch { "DAILY" => 1, "WEEKLY" => 7, _ => throw new NotSupportedException(rule) };
            count = int.Parse(ruleParts["COUNT"]);
        }

        for (var n = 0; n < count; n++)
        {
            var instance = calendarEvent.DeepClone().AsObject();
            instance["start"] = GoogleShift(calendarEvent["start"]!, n * stepDays);
            instance["end"] = GoogleShift(calendarEvent["end"]!, n * stepDays);
            if (rule != null)
            {
                instance.Remove("recurrence");
                instance["recurringEventId"] = calendarEvent["id"]!.DeepClone();
                instance["id"] = $"{calendarEvent["id"]}_{GoogleTime(instance["start"]!, offset):yyyyMMdd}";
            }
            yield return (GoogleTime(instance["start"]!, offset), GoogleTime(instance["end"]!, offset), instance);
        }
    }

    private static JsonObject GoogleShift(JsonNode time, int days) =>
        time["date"] is { } date
            ? new JsonObject { ["date"] = DateTime.Parse((string)date!, CultureInfo.InvariantCulture).AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
            : new JsonObject { ["dateTime"] = DateTimeOffset.Parse((string)time["dateTime"]!, CultureInfo.InvariantCulture).AddDays(days).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture) };

    private static DateTimeOffset GoogleTime(JsonNode time, TimeSpan offset) =>
        time["date"] is { } date
            ? new DateTimeOffset(DateTime.Parse((string)date!, CultureInfo.InvariantCulture), offset)
            : DateTimeOffset.Parse((string)time["dateTime"]!, CultureInfo.InvariantCulture);
}
