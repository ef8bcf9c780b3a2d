/*
 * Fetches Office 365 calendar data through the data access API, always using the access token held
 * in the shared global credentials. GetSelectedCalendarsWithItems, GetCalendars and
 * GetTimezoneSetting each run WithRefreshedTokenAsync first, which renews the token when it is
 * near expiry. When they receive a timeline and a renewal happens, the new credentials are copied
 * onto that timeline and the timeline is saved. GetActivities does not call the API directly: it
 * walks a range of day numbers and passes each shifted day, together with this service, to
 * ExchangeCalendarImporter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Timelines.Messaging.Messages.Record;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
	private readonly Office365Authentication authentication;
	/// <summary>
	/// Every API call in this class reads AccessToken from here, and its expiry and token cache
	/// decide how WithRefreshedTokenAsync renews.
	/// </summary>
	private readonly Office365Credentials globCredentials;
	private readonly TimelinesMessageClient timelinesMessageClient;
	private readonly DataAccessApi dataAccessApi;

	public Office365CalendarService(
		Office365Credentials globCredentials,
		Office365Authentication authentication,
		TimelinesMessageClient timelinesMessageClient,
		DataAccessApi dataAccessApi
	)
	{
		this.globCredentials = globCredentials;
		this.authentication = authentication;
		this.timelinesMessageClient = timelinesMessageClient;
		this.dataAccessApi = dataAccessApi;
	}

	/// <summary>
	/// The timeline's activities from the first to the last day (day numbers), each day imported
	/// from its start to its end under the day-start shift. A timeline holding an access token
	/// makes its stored credentials the global ones first.
	/// </summary>
	public Activity[] GetActivities(
		Office365Credentials credentials,
		Timeline timeline,
		Func<Group> getNewGroup,
		Func<Activity> getNewActivity,
		int firstDay,
		int lastDay,
		string? excludeFilter,
		Func<string, string> decryptPassword,
		TimeSpan dayStartShift
	)
	{
		// The cast throws InvalidCastException when the timeline is not an
		// ExchangeCalendarTimeline.
		var calendarTimeline = (ExchangeCalendarTimeline) timeline;
		if (calendarTimeline.AccessToken != null)
		{
			credentials.SetGlobalCredentialsFromTimelineOptions(calendarTimeline);
		}

		var activities = new List<Activity>();
		// The range is inclusive, so firstDay 10 and lastDay 12 run three imports, while firstDay
		// greater than lastDay returns an empty array.
		for (var day = firstDay; day <= lastDay; day++)
		{
			activities.AddRange(ExchangeCalendarImporter.GetEvents(calendarTimeline, getNewGroup, getNewActivity,
				WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift),
				WindowsDayStartShiftHelper.AsEndDateTime(day, dayStartShift),
				this, decryptPassword, dayStartShift));
		}

		return activities.ToArray();
	}

	public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
		DateTime from,
		DateTime to,
		ExchangeCalendarTimeline? timeline = null
	)
	{
		await WithRefreshedTokenAsync(timeline).ConfigureAwait(false);

		var calendars = await dataAccessApi
			.GetCalendars(globCredentials.AccessToken)
			.ConfigureAwait(false);

		var selectedCalendars = timeline?.SelectedCalendars;

		// A timeline with a non-empty selection limits the query to those calendar ids; with no
		// timeline or an empty selection, only the default calendar is used.
		bool Selector(Office365Calendar calendar)
		{
			if (!selectedCalendars.IsNullOrEmpty())
			{
				return selectedCalendars!.Contains(calendar.Id);
			}

			return calendar.IsDefault;
		}

		var calendarsToQuery = calendars.Where(Selector).ToList();

		foreach (var calendar in calendarsToQuery)
		{
			// Calendars are queried one after another, and each calendar's items are fully
			// buffered before the pair is yielded.
			var items = await GetCalendarItems(calendar.Id, from, to).ToArrayAsync();

			yield return new CalendarWithItems(calendar, items);
		}

		// Forwards the API's item stream for one calendar, using the global token that is current
		// when enumeration starts.
		async IAsyncEnumerable<CalendarItem> GetCalendarItems(
			string calendarId,
			DateTime start,
			DateTime end
		)
		{
			await foreach (
				var item in dataAccessApi
					.GetCalendarItemsForCalendar(
						globCredentials.AccessToken,
						calendarId,
						start,
						end
					)
					.ConfigureAwait(false)
			)
			{
				yield return item;
			}
		}
	}

	public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
	{
		// Passing no timeline means a token renewal here updates nothing and saves nothing.
		var calendars = await GetCalendars(null).ConfigureAwait(false);

		return calendars
			.Select(
				calendar =>
					new Office365CalendarViewModelItem
					{
						Id = calendar.Id,
						Name = calendar.Name,
						IsChecked = false,
						CalendarColor = ClientColorHelper.FromArgb(
							calendar.Color.IsNullOrEmpty()
								? Office365DefaultCalendarColor.Get()
								: ColorHelper.ToArgb(calendar.Color)
						),
					}
			)
			.ToArray();
	}

	public async Task<Office365Calendar[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
	{
		await WithRefreshedTokenAsync(timeline).ConfigureAwait(false);

		var calendars = await dataAccessApi
			.GetCalendars(globCredentials.AccessToken)
			.ConfigureAwait(false);
		return calendars;
	}

	public async Task<Office365TimeZone?> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
	{
		await WithRefreshedTokenAsync(timeline).ConfigureAwait(false);

		var timezoneSettings = await dataAccessApi
			.GetCalendarTimeZoneSetting(globCredentials.AccessToken)
			.ConfigureAwait(false);
		return timezoneSettings;
	}

	private async Task WithRefreshedTokenAsync(
		ExchangeCalendarTimeline? timeline,
		CancellationToken cancellationToken = default
	)
	{
		// Renews when expiry falls within the next minute, for example valid until 12:00:30 with
		// now 11:59:45 gives 12:00:45, so a renewal runs.
		if (globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(1)))
		{
			// Without a serialized token cache there is nothing to refresh silently, so full
			// authentication runs instead.
			if (globCredentials.SerializedTokenCache == null)
			{
				await authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
			}
			else
			{
				await authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
			}

			// The timeline is only updated and saved when a renewal actually ran.
			if (timeline != null)
			{
				CopyCredentialsToTimeline(timeline);
			}
		}
	}

	private void CopyCredentialsToTimeline(ExchangeCalendarTimeline timeline)
	{
		timeline.AccessToken = globCredentials.AccessToken;
		timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(globCredentials.ValidUntilUtc);
		// The token cache bytes are stored on the timeline as an int array.
		timeline.SerializedTokenCache = globCredentials.SerializedTokenCache.Select(b => (int) b).ToArray();
		timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;

		// Blocks until the save completes, then keeps the returned timestamp on the timeline.
		timeline.Timestamp = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result.Timestamp;
	}
}
