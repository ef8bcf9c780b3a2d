/*
 * Loads calendar activities for a day view off the calling thread and reports them through a
 * callback. BeginLoad queues a work item that turns the local time range into start and end days
 * for each requested timeline. It then fetches that timeline's activities from the Office 365
 * calendar service with the same inputs the activity fetcher uses. The callback gets either a
 * result for every timeline, or the exception and null results.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
  private readonly ITimelineEntityFactory _timelineEntityFactory;
  private readonly Office365Credentials _credentials;
  private readonly Office365CalendarService _office365CalenderService;
  private readonly IPE _passwordDecryptor;
  private readonly GlobalAppSettings _globalAppSettings;

  public ExchangeCalendarDayViewLoader(
    ITimelineEntityFactory timelineEntityFactory,
    Office365Credentials credentials,
    Office365CalendarService office365CalenderService,
    IPE passwordDecryptor,
    GlobalAppSettings globalAppSettings)
  {
    _timelineEntityFactory = timelineEntityFactory;
    _credentials = credentials;
    _office365CalenderService = office365CalenderService;
    _passwordDecryptor = passwordDecryptor;
    _globalAppSettings = globalAppSettings;
  }

  /// <summary>
  /// Returns at once; onLoadComplete is invoked later from the queued work item, not on the
  /// caller's thread, and only the dictionary's keys are read.
  /// </summary>
  public void BeginLoad(Dictionary<Timeline,object> timelinesWithTimestamps,
    DateTime fromLocalTime, DateTime toLocalTime,
    Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
  {
    // The whole load, including every service call, runs in the queued work item so the caller is
    // not blocked.
    ThreadHelper.QueueUserWorkItem(() =>
    {
      try
      {
        // Every requested timeline receives its own activities, read for its own days, and an empty
        // folder list.
        var dict = timelinesWithTimestamps.Keys.ToDictionary(t => t, timeline =>
        {
          var startDate = DayStartShift.Create(timeline, fromLocalTime);
          // toLocalTime is the range's exclusive end, so its last day is the one just before it.
          var endDate = DayStartShift.Create(timeline, toLocalTime.AddTicks(-1));

          // ToArray forces the query here, inside the try, so a service failure is caught below
          // instead of surfacing later when the view enumerates the results.
          var activities = _office365CalenderService.GetActivities(_credentials,
            timeline, () => _timelineEntityFactory.Create<Group>(timeline),
            () => _timelineEntityFactory.Create<Activity>(timeline),
            startDate,endDate, _globalAppSettings.LocalAppSettings.SelectedTargetExcludeFilter,
            _passwordDecryptor.Decrypt, _globalAppSettings.GetSnapshot().GetDayStartShift()).OrderBy(a => a.EndTime).ToArray();
          // No folders are loaded for calendar timelines, so each result carries an empty folder
          // array and null for its last argument.
          return new DayViewLoadResult(activities, new Folder[0], null);
        });
        // Reached only after every timeline has loaded; if any one fails, the catch replaces all
        // results, including those already fetched.
        onLoadComplete(dict, null);
      }
      catch (Exception ex)
      {
        // A failure is reported with the error and a null result for every timeline.
        onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
      }
    });
  }
}
