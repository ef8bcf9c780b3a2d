using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

/// <summary>
/// The plug-in's calls to the Google Calendar API through an authorized CalendarService.
/// </summary>
public static class GoogleApiService
{
    public static Task<CalendarList> GetCalendarListAsync(CalendarService service)
    {
        return service.CalendarList.List().ExecuteAsync();
    }

    /// <summary>
    /// The calendar colours by colour id.
    /// </summary>
    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
    {
        return (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;
    }

    /// <summary>
    /// One group per chosen calendar, with the calendar's title and colour and its events between
    /// from and to; recurring events come as their single instances and every page is read.
    /// </summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
        string[] calendarIds, IDictionary<string, ColorDefinition> colors)
    {
        var calendars = (await GetCalendarListAsync(service).ConfigureAwait(false)).Items;
        var groups = new List<CalendarEventGroup>();

        foreach (var calendarId in calendarIds)
        {
            var calendarEvents = new List<CalendarEvent>();
            string pageToken = null;
            do
            {
                var request = service.Events.List(calendarId);
                request.TimeMin = from;
                request.TimeMax = to;
                request.SingleEvents = true;
                request.PageToken = pageToken;

                var page = await request.ExecuteAsync().ConfigureAwait(false);
                calendarEvents.AddRange(page.Items.Select(ToCalendarEvent));
                pageToken = page.NextPageToken;
            }
            while (pageToken != null);

            var calendar = calendars.First(c => c.Id == calendarId);
            groups.Add(new CalendarEventGroup
            {
                Id = calendarId,
                Title = calendar.Summary,
                Color = colors[calendar.ColorId].Background.ToArgb(),
                CalendarEvents = calendarEvents.ToArray()
            });
        }

        return groups.ToArray();
    }

    private static CalendarEvent ToCalendarEvent(Event calendarEvent)
    {
        return new CalendarEvent
        {
            Id = calendarEvent.Id,
            Summary = calendarEvent.Summary,
            Location = calendarEvent.Location,
            Description = calendarEvent.Description,
            IsAllDay = calendarEvent.Start.Date != null,
            StartTime = ToLocalTime(calendarEvent.Start),
            EndTime = ToLocalTime(calendarEvent.End)
        };
    }

    /// <summary>
    /// An all-day event's date is taken as local midnight; a timed event's time is moved to the
    /// local time zone.
    /// </summary>
    private static DateTimeOffset ToLocalTime(EventDateTime time)
    {
        return time.Date != null
            ? new DateTimeOffset(DateTime.Parse(time.Date, CultureInfo.InvariantCulture))
            : time.DateTimeDateTimeOffset.Value.ToLocalTime();
    }
}
