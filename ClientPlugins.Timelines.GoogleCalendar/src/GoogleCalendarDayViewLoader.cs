/*
 * Loads Google Calendar events for the day view on a background work item and reports them through
 * the callback one timeline at a time. Each timeline is cast to GoogleCalendarTimeline, and its
 * key and calendar list are passed to GoogleCalendarImporter.GetEvents. The importer receives
 * factories that create groups and activities bound to that timeline. Only the dictionary keys are
 * used; the timestamp values are ignored.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        public const string Name = "GoogleCalendarDayViewLoader";

        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps, // timestamps cannot be used in this loader
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // The work runs off the calling thread, so BeginLoad returns at once and
            // onLoadComplete is invoked later on the worker thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // onLoadComplete is called once per timeline, each time with a single-entry
                    // dictionary, so callers must accept several partial results.
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try 
                        {
                            // ToDictionary runs the value selector immediately, so an importer or
                            // cast exception is thrown before onLoadComplete is reached and is
                            // handled by the catch below.
                            onLoadComplete(new Timeline[] { timeline }.ToDictionary(x => x, x => 
                            {
                                // A timeline of any other type throws an InvalidCastException
                                // here, which is reported only for that timeline.
                                var tl = (GoogleCalendarTimeline)x;
                                var activities = _googleCalendarImporter.GetEvents(
                                    tl.TimelineKey,
                                    () => _timelineEntityFactory.Create<Group>(timeline),
                                    () => _timelineEntityFactory.Create<Activity>(timeline),
                                    tl.CalendarsToShow,
                                    from: fromLocalTime,
                                    to: toLocalTime
                                );

                                // This loader never produces folders, so an empty array is passed.
                                return new DayViewLoadResult(
                                    activities,
                                    new Folder[] { },
                                    null
                                );
                            }), null);
                        }
                        catch (Exception ex)
                        {
                            // A failure is reported against its own timeline with a null result,
                            // and the loop then moves on to the remaining timelines.
                            onLoadComplete(new Timeline[] { timeline }.ToDictionary(i => i, i => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This is reached only if something outside the per-timeline try throws. Every
                    // timeline is then reported with a null result and the same exception.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(timeline => timeline, timeline => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
