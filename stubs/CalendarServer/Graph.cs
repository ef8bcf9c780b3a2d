// Stand-in server: the Microsoft Graph part (see Server.cs). Serves the data file's "graph" section:
// me/calendars, me/calendars/{id}/calendarView (paged through @odata.nextLink) and me/mailboxSettings,
// to a request carrying the section's bearer token. Event times in the file are local times of the
// mailbox time zone, and are answered in that zone.
using System.Net;
using System.Text.Json.Nodes;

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

        var skip = int.Parse(query["$skip"] ?? "0");
        var page = new JsonObject
        {
            ["value"] = new JsonArray(events.Skip(skip).Take(GraphPageSize).Select(e =>
            {
                var item = e!.DeepClone().AsObject();
                item["start"] = new JsonObject { ["dateTime"] = (string)e!["start"]!, ["timeZone"] = timeZone };
                item["end"] = new JsonObject { ["dateTime"] = (string)e!["end"]!, ["timeZone"] = timeZone };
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
