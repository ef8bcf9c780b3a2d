using System;

namespace ManicTime.GoogleCalendar;

/// <summary>
/// One calendar's events; Color is the calendar's colour as a packed ARGB value.
/// </summary>
public class CalendarEventGroup
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public CalendarEvent[] CalendarEvents { get; set; }
}

/// <summary>
/// An event in local time; an all-day event runs from the local midnight of its first day to that
/// of the day after its last.
/// </summary>
public class CalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}
