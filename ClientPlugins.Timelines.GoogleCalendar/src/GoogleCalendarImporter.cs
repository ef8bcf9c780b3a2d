/*
 * Turns calendar groups and events from GoogleCalendarService into Group and Activity entities
 * created by the caller's factories. The service call is awaited synchronously. For each calendar
 * a group is created, its events are filtered, and each event becomes an activity fitted to the
 * requested range. All-day events are kept only if they cover the whole range; timed events are
 * clipped to it.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            // .Result blocks until the service task finishes, and a failure there propagates to
            // the caller wrapped in an AggregateException.
            var calendarEventsGroups = _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result;

            // The projection is lazy, so both factories are called only when ToArray enumerates
            // it. A calendar with no matching events still gets a group but contributes no
            // activities.
            return calendarEventsGroups
                .SelectMany(group =>
                {
                    var googleCalendarGroup = createGroup();
                    googleCalendarGroup.SourceId = group.Id;
                    googleCalendarGroup.Color = group.Color;
                    googleCalendarGroup.DisplayName = group.Title;
                    googleCalendarGroup.DisplayKey = googleCalendarGroup.DisplayName;

                    // The day-start shift is read from a fresh settings snapshot for each
                    // calendar. The filter uses it to compare all-day dates against the shifted
                    // start dates of from and to.
                    var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

                    return group.CalendarEvents
                    .Where(calendarEvent =>
                    {
                        // Timed events are never filtered out. An all-day event passes only if it
                        // starts on or before from's start date and ends on or after to's start
                        // date.
                        if (!calendarEvent.IsAllDay)
                        {
                            return true;
                        }

                        var startDate = calendarEvent.StartTime;
                        if (startDate.DateTime.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift))
                        {
                            return false;
                        }

                        var endDate = calendarEvent.EndTime;

                        return endDate.DateTime.FromUnshiftedDateTime() >= to.AsStartDate(dayStartShift);
                    })
                    .Select(calendarEvent =>
                    {

                        var googleCalendarActivity = createActivity();
                        // The activity id joins the group's GroupId and the event id with a pipe,
                        // so the same event id in two calendars yields different ids.
                        googleCalendarActivity.SourceId = $"{googleCalendarGroup.GroupId}|{calendarEvent.Id}";
                        // For example, summary "Standup" with location "Room 2" gives "Standup
                        // (Room 2)"; an empty location leaves just "Standup".
                        googleCalendarActivity.DisplayName = calendarEvent.Summary + (string.IsNullOrEmpty(calendarEvent.Location) ? "" : $" ({calendarEvent.Location})");
                        googleCalendarActivity.TooltipDescription = googleCalendarActivity.DisplayName.GetPluginTooltipDescription(calendarEvent.Description);
                        googleCalendarActivity.DetailsDescription = googleCalendarActivity.DisplayName.GetPluginDetailsDescription(calendarEvent.Description);
                        googleCalendarActivity.Group = googleCalendarGroup;

                        if (calendarEvent.IsAllDay)
                        {
                            // All-day events are stretched over the whole requested range and
                            // marked inactive.
                            googleCalendarActivity.StartTime = from;
                            googleCalendarActivity.EndTime = to;
                            googleCalendarActivity.IsActive = false;
                        }
                        else
                        {
                            // Timed events are clipped to the range. For example, an event from
                            // 08:00 to 10:00 with a range of 09:00 to 17:00 becomes 09:00 to
                            // 10:00.
                            googleCalendarActivity.StartTime = from > calendarEvent.StartTime.DateTime
                            ? from
                            : calendarEvent.StartTime.DateTime;

                            googleCalendarActivity.EndTime = to < calendarEvent.EndTime.DateTime
                                ? to
                                : calendarEvent.EndTime.DateTime;
                        }

                        return googleCalendarActivity;
                    });
                }).ToArray();
        }

    }
}
