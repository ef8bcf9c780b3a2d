namespace ManicTime.Office365Calendar.Models;

public class CalendarItem
{
    public string Id { get; set; }

    public string Subject { get; set; }

    public bool IsAllDay { get; set; }

    public DateTimeTimeZone Start { get; set; }

    public DateTimeTimeZone End { get; set; }

    public Location Location { get; set; }

    public List<object> Categories { get; set; }

    /// <summary>
    /// The item's start and end, read as times of the given zone, as local times clipped to
    /// from-to; null when the item lies outside that range.
    /// </summary>
    public CalendarItemTimes? GetTimes(TimeZoneInfo zone, DateTime from, DateTime to)
    {
        var start = TimeZoneInfo.ConvertTime(Start.DateTime, zone, TimeZoneInfo.Local);
        var end = TimeZoneInfo.ConvertTime(End.DateTime, zone, TimeZoneInfo.Local);
        if (start >= to || end <= from)
        {
            return null;
        }

        return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
    }
}

public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);

public class DateTimeTimeZone
{
    public DateTime DateTime { get; set; }

    public string TimeZone { get; set; }
}

public class Location
{
    public string DisplayName { get; set; }
}
