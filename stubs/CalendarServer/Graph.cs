// Stand-in server: the Microsoft Graph part (see Server.cs). Serves the data file's "graph" section:
// me/calendars, me/calendars/{id}/calendarView (paged through @odata.nextLink) and me/mailboxSettings,
// to a request carrying the section's bearer token. Event times in the file are local times of the
// mailbox time zone. As Graph does, timed events are answered in the zone that the request's
// Prefer: outlook.timezone="ZONE" header names, and in UTC without one; all-day events as stored.
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CalendarServer;

public partial class Server
{
    private const int GraphPageSize = 2;

    private (int Status, string ContentType, string Body) Graph(HttpListenerRequest request, string path)
    {
        var graph = _data["graph"]!;
        if (request.Headers["Authorization"] != "Bearer " + (string)graph["accessToken"]!)
            return (401, "application/json", "{\"error\":{\"code\":\"InvalidAuthenticationToken\"}}");
        var timeZone = (string)graph["timeZone"]!;
        var calendars = graph["calendars"]!.AsArray();
        if (path == "me/mailboxSettings")
            return GraphJson(new JsonObject { ["timeZone"] = timeZone });
        if (path == "me/calendars")
            return GraphJson(new JsonObject { ["value"] = WithoutEvents(calendars) });

        var parts = path.Split('/');
        var found = calendars.FirstOrDefault(c => parts.Length == 4 && parts[3] == "calendarView" && (string)c!["id"]! == parts[2]);
        if (found == null)
            return (404, "application/json", "{\"error\":{\"code\":\"ErrorItemNotFound\"}}");

        // Events overlapping the requested range, the time zone's local times compared in UTC.
        var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
        DateTime Utc(JsonNode? time) => TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse((string)time!), zone);
        var query = request.QueryString;
        var rangeStart = DateTimeOffset.Parse(query["startDateTime"]!).UtcDateTime;
        var rangeEnd = DateTimeOffset.Parse(query["endDateTime"]!).UtcDateTime;
        var events = found["events"]!.AsArray().Where(e => Utc(e!["start"]) < rangeEnd && Utc(e!["end"]) > rangeStart).ToList();

        var answerZone = Regex.Match(request.Headers["Prefer"] ?? "", "outlook\\.timezone=\"([^\"]+)\"") is { Success: true } prefer ? prefer.Groups[1].Value : "UTC";
        JsonObject Time(JsonNode e, string name) => new()
        {
            ["dateTime"] = (bool?)e["isAllDay"] == true ? (string)e[name]! :
                TimeZoneInfo.ConvertTimeFromUtc(Utc(e[name]), TimeZoneInfo.FindSystemTimeZoneById(answerZone)).ToString("s"),
            ["timeZone"] = answerZone
        };

        var skip = int.Parse(query["$skip"] ?? "0");
        var page = new JsonObject
        {
            ["value"] = new JsonArray(events.Skip(skip).Take(GraphPageSize).Select(e =>
            {
                var item = e!.DeepClone().AsObject();
                item["start"] = Time(e!, "start");
                item["end"] = Time(e!, "end");
                return (JsonNode)item;
            }).ToArray())
        };
        if (skip + GraphPageSize < events.Count)
            page["@odata.nextLink"] = $"{MicrosoftGraphApi}{path}?startDateTime={Uri.EscapeDataString(query["startDateTime"]!)}" +
                $"&endDateTime={Uri.EscapeDataString(query["endDateTime"]!)}&$skip={skip + GraphPageSize}";
        return GraphJson(page);
    }

    private static (int, string, string) GraphJson(JsonNode node) => (200, "application/json", node.ToJsonString());
}
