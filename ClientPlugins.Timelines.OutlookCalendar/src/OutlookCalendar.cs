/*
 * Plain data record of one chosen calendar, kept in a timeline's calendar list.
 */
using System.Collections.Concurrent;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendar
{
    public string Name { get; set; }
    public int Color { get; set; }

    public string OutlookCalendarId { get; set; }
}
