// Stands in for the data classes of the Google Calendar v3 client library (not served): the members
// of the calendar-list, colours and events responses that the plug-in reads.
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data;

public class CalendarList
{
    [JsonProperty("items")] public virtual IList<CalendarListEntry> Items { get; set; }
}

public class CalendarListEntry
{
    [JsonProperty("id")] public virtual string Id { get; set; }
    [JsonProperty("summary")] public virtual string Summary { get; set; }
    [JsonProperty("description")] public virtual string Description { get; set; }
    [JsonProperty("colorId")] public virtual string ColorId { get; set; }
    /// <summary>The calendar's colour as "#rrggbb".</summary>
    [JsonProperty("backgroundColor")] public virtual string BackgroundColor { get; set; }
}

public class Colors
{
    /// <summary>The calendar colours by colour id.</summary>
    [JsonProperty("calendar")] public virtual IDictionary<string, ColorDefinition> Calendar { get; set; }
}

public class ColorDefinition
{
    /// <summary>"#rrggbb".</summary>
    [JsonProperty("background")] public virtual string Background { get; set; }
}

public class Events
{
    [JsonProperty("items")] public virtual IList<Event> Items { get; set; }
    [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
}

public class Event
{
    [JsonProperty("id")] public virtual string Id { get; set; }
    [JsonProperty("summary")] public virtual string Summary { get; set; }
    [JsonProperty("location")] public virtual string Location { get; set; }
    [JsonProperty("description")] public virtual string Description { get; set; }
    [JsonProperty("start")] public virtual EventDateTime Start { get; set; }
    [JsonProperty("end")] public virtual EventDateTime End { get; set; }
}

public class EventDateTime
{
    /// <summary>"yyyy-mm-dd" for an all-day event, else null.</summary>
    [JsonProperty("date")] public virtual string Date { get; set; }
    /// <summary>The RFC 3339 time of a timed event.</summary>
    [JsonProperty("dateTime")] public virtual string DateTimeRaw { get; set; }

    [JsonIgnore]
    public virtual DateTimeOffset? DateTimeDateTimeOffset =>
        DateTimeRaw == null ? null : DateTimeOffset.Parse(DateTimeRaw, System.Globalization.CultureInfo.InvariantCulture);
}
