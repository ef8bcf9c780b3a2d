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
  private readonly IPE _iIpe;
  private readonly GlobalAppSettings _globalAppSettings;

  public ExchangeCalendarDayViewLoader(
    ITimelineEntityFactory timelineEntityFactory,
    Office365Credentials credentials,
    Office365CalendarService office365CalenderService,
    IPE iIpe,
    GlobalAppSettings globalAppSettings)
  {
    _timelineEntityFactory = timelineEntityFactory;
    _credentials = credentials;
    _office365CalenderService = office365CalenderService;
    _iIpe = iIpe;
    _globalAppSettings = globalAppSettings;
  }

  public void BeginLoad(Dictionary<Timeline,object> timelinesWithTimestamps,
    DateTime fromLocalTime, DateTime toLocalTime,
    Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
  {
    // Runs on a worker thread, so onLoadComplete is called off the caller's thread.
    ThreadHelper.QueueUserWorkItem(() =>
    {
      // Only the first timeline sets the day-start shift and the query; an empty dictionary makes
      // First() throw inside the work item, and onLoadComplete is then never called.
      var startDate = DayStartShift.Create(timelinesWithTimestamps.First().Key, fromLocalTime);
      var endDate = DayStartShift.Create(timelinesWithTimestamps.First().Key, toLocalTime);

      var timeline = timelinesWithTimestamps.First().Key;
      var activities = _office365CalenderService.GetActivities(_credentials,
        timeline, () => _timelineEntityFactory.Create<Group>(timeline),
        () => _timelineEntityFactory.Create<Activity>(timeline),
        startDate,endDate, _globalAppSettings.LocalAppSettings.SelectedTargetExcludeFilter).OrderBy(a => a.EndTime).ToArray();
      
      // Every requested timeline receives the same activities and an empty folder list.
      var dict = timelinesWithTimestamps.Keys.ToDictionary(t => t,
        _ => new DayViewLoadResult(activities, new Folder[0], null));
      // The exception argument is always null here.
      onLoadComplete(dict, null);
    });
  }
}
