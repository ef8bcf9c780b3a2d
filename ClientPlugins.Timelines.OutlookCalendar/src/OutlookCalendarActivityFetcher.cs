/*
 * Produces calendar activities for a timeline across a range of day numbers, walking from endDate
 * back to startDate. For each day it turns the day number into start and end times using the
 * global day-start shift. It then asks OutlookCalendarImporter for that day's events, passing
 * factory callbacks that create groups and activities bound to the timeline. Results are yielded
 * lazily, so each day is fetched only when the caller iterates that far.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        //get activities between startDate and endDate, one day at a time, latest day first
        public IEnumerable<Activity> Enumerate(
            Timeline timeline,
            int startDate,
            int endDate,
            string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // Read once when iteration begins, so every day in one enumeration uses the same
            // shift.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            // With startDate 10 and endDate 12 this visits 12, 11, 10; if startDate exceeds
            // endDate, nothing is yielded.
            for (int date = endDate; date >= startDate; date--)
            {
                // A timeline of any other type throws InvalidCastException here, on the first day
                // visited.
                var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                Activity[] events = OutlookCalendarImporter.GetEvents(
                    outlookCalendarTimeline.OutlookCalendars,
                    outlookCalendarTimeline.UseCategories,
                    getNewGroup: () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                    getNewActivity: () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift),
                    dayStartShift: dayStartShift);

                // Sorting inside each day, combined with the descending day loop, keeps the output
                // latest first.
                foreach (Activity activity in 
                         events.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
