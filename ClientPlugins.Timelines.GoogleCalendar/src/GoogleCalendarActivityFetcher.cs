/*
 * Supplies the activities of a Google Calendar timeline by asking the calendar importer for events
 * one day at a time. For each date from the end of the range back to its start, it builds that
 * day's time window using the user's day start shift, fetches the events, and yields them latest
 * end time first, so results stream in reverse chronological order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    public const string Name = "GoogleCalendarActivityFetcher";

    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        // The factories are handed to the importer so each group and activity it builds belongs to
        // the requested timeline.
        Func<Group> createGroup = () => _timelineEntityFactory.Create<Group>(timeline);
        Func<Activity> createActivity = () => _timelineEntityFactory.Create<Activity>(timeline);
        // Read once per enumeration, so every day in the range uses the same shift.
        DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

        // Both bounds are inclusive and the walk runs backwards: with startDate 5 and endDate 7,
        // days 7, 6 and 5 are fetched, and nothing is yielded when endDate is below startDate.
        for (int date = endDate; date >= startDate; date--)
        {
            GoogleCalendarTimeline calendarTimeline = (GoogleCalendarTimeline)timeline;
            Activity[] events = _googleCalendarImporter.GetEvents(calendarTimeline.TimelineKey, createGroup, createActivity,
                calendarTimeline.CalendarsToShow,
                WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift));

            foreach (Activity activity in events.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
