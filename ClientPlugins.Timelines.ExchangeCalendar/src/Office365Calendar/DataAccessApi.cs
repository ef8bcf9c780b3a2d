using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>
/// Reads calendars, their events and the mailbox time zone from Microsoft Graph, at the address
/// the MICROSOFT_GRAPH_API setting names (the public Graph address when unset).
/// </summary>
public class DataAccessApi
{
    private static readonly HttpClient HttpClient = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _baseAddress = Environment.GetEnvironmentVariable("MICROSOFT_GRAPH_API") ?? "https://graph.microsoft.com/v1.0/";

    public async Task<Models.Office365Calendar[]> GetCalendars(string accessToken)
    {
        var page = await Get<Page<Models.Office365Calendar>>(accessToken, _baseAddress + "me/calendars").ConfigureAwait(false);
        return page.Value;
    }

    public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime start, DateTime end)
    {
        // The events come a page at a time; each page but the last names the next one. Their times
        // are asked for in the mailbox's own time zone, in which the importer reads them.
        var timeZone = (await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false)).TimeZone;
        var url = $"{_baseAddress}me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={Format(start)}&endDateTime={Format(end)}";
        while (url != null)
        {
            var page = await Get<Page<CalendarItem>>(accessToken, url, timeZone).ConfigureAwait(false);
            foreach (var item in page.Value)
            {
                yield return item;
            }
            url = page.NextLink;
        }
    }

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
        Get<Office365TimeZone>(accessToken, _baseAddress + "me/mailboxSettings");

    private static string Format(DateTime time) => Uri.EscapeDataString(time.ToUniversalTime().ToString("o"));

    private static async Task<T> Get<T>(string accessToken, string url, string timeZone = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (timeZone != null)
        {
            request.Headers.Add("Prefer", $"outlook.timezone=\"{timeZone}\"");
        }
        using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false);
    }

    private class Page<T>
    {
        public T[] Value { get; set; }

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
