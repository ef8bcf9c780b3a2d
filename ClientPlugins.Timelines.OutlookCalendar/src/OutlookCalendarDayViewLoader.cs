/*
 * Loads calendar events for the day view on a queued work item and reports through a callback
 * rather than a return value. Each timeline key is loaded separately. onLoadComplete receives a
 * one-entry dictionary for each timeline, holding either its result with a null exception or a
 * null result with the error. The requested time range is passed straight to
 * OutlookCalendarImporter with the current day-start shift.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader(
        ITimelineEntityFactory timelineEntityFactory,
        GlobalAppSettings globalAppSettings)
        : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory = timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;

        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception?> onLoadComplete)
        {
            // BeginLoad returns immediately; onLoadComplete is invoked from the queued work, not
            // from this call.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (Timeline timeline in timelinesWithTimestamps.Keys)
                    {
                        // Catching per timeline means a failing cast or import still lets the
                        // remaining timelines load and be reported.
                        try
                        {
                            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                            // The day-start shift is read from a fresh settings snapshot for each
                            // timeline.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ => new DayViewLoadResult(
                                OutlookCalendarImporter.GetEvents(
                                outlookCalendarTimeline.OutlookCalendars,
                                outlookCalendarTimeline.UseCategories,
                                getNewGroup: () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                getNewActivity: () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                fromLocalTime,
                                toLocalTime,
                                _globalAppSettings.GetSnapshot().GetDayStartShift()),
                            [],
                            null
                            )), null);

                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            // Reports a null result for just this timeline, alongside the
                            // exception.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a,
                                _ => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached only when something escapes the per-timeline handling, such as the
                    // callback throwing. Every timeline is then reported null, including ones
                    // already delivered.
                    ApplicationLog.WriteError(ex);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a,
                        _ => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
