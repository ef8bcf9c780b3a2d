/*
 * Supplies a timeline's activities for a day range by asking the Office 365 calendar service for
 * them and returning them ordered by end time. The constructor only stores the entity factory,
 * credentials, service, password decryptor and settings. Enumerate hands all of these to
 * GetActivities, along with factories for timeline-bound groups and activities, the selected
 * exclude filter and the day start shift from a settings snapshot.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
  private readonly ITimelineEntityFactory _timelineEntityFactory;
  private readonly Office365Credentials _credentials;
  private readonly Office365CalendarService _office365CalenderService;
  private readonly IPE _passwordDecryptor;
  private readonly GlobalAppSettings _globalAppSettings;

  public ExchangeCalendarActivityFetcher(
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

  public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate,
    string query, DefaultNodeBehavior defaultNodeBehavior)
  {
    // The factory lambdas let the service create a new Group or Activity tied to this timeline
    // whenever it needs one, and the decryptor is passed as a method group for the service to
    // call.
    var activities = _office365CalenderService.GetActivities(_credentials, timeline, () => _timelineEntityFactory.Create<Group>(timeline),
      () => _timelineEntityFactory.Create<Activity>(timeline), startDate, endDate, _globalAppSettings.LocalAppSettings.SelectedTargetExcludeFilter,
      _passwordDecryptor.Decrypt, _globalAppSettings.GetSnapshot().GetDayStartShift()).OrderBy(a => a.EndTime);
    // Because this is an iterator, the service call runs only when the caller starts enumerating,
    // and OrderBy buffers and sorts the whole result before the first activity is yielded.
    foreach (var activity in activities)
      yield return activity;
  }
}
