using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Client.Main.Logic;
using Oblatix.ManicTime.Client.Timelines.Messaging;
using Oblatix.ManicTime.Client.Timelines.Messaging.Messages.Record;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
	private readonly Office365Authentication authentication;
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

		// Explicitly selected calendar ids take precedence. With no selection, null or empty, only
		// the default calendar is queried.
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
			var items = await GetCalendarItems(calendar.Id, from, to).ToArrayAsync();

			yield return new CalendarWithItems(calendar, items);
		}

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
		// Passing null fetches the calendars without writing any renewed credentials to a
		// timeline.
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
		// Renews one minute before expiry so a token that is nearly expired is not sent on the
		// requests that follow. An expired or nearly expired token is replaced before any call to
		// dataAccessApi.
		if (globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(1)))
		{
			// With no cached token there is nothing to refresh silently, so a full sign-in is done
			// instead.
			if (globCredentials.SerializedTokenCache == null)
			{
				await authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
			}
			else
			{
				await authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
			}

			// The timeline is updated only when a renewal happened; otherwise it keeps the
			// credentials it already holds.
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
		// Each byte of the token cache is widened to an int, because that is the element type of
		// the timeline property.
		timeline.SerializedTokenCache = globCredentials.SerializedTokenCache.Select(b => (int) b).ToArray();
		timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;

		// This blocks on the save through .Result and waits until it completes. The returned
		// timestamp is written back so the in-memory timeline matches the saved record.
		timeline.Timestamp = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result.Timestamp;
	}
}
