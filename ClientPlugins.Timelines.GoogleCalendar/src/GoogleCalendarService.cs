/*
 * Connects to the Google Calendar API with read-only OAuth access and turns its results into the
 * plugin's own types. Each fetch first authorizes with the timeline key as the user id, so tokens
 * are stored and reused per timeline in a file store under the given path. It then builds a
 * short-lived CalendarService and disposes it when done. Calendar colors are fetched once and kept
 * in CalendarColors, which event loading passes along to color each group. The calendar list is
 * mapped to unchecked items with a brush built from each entry's background color.
 */
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;

using ManicTime.GoogleCalendar;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ClientPlugins.Timelines.GoogleCalendar.Wizard;

using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarService
{
    /// <summary>
    /// Built with fullPath set to true, so keyPath is used as given rather than under the user's
    /// application data folder, and authorization saves its tokens here keyed by timelineKey.
    /// </summary>
    private readonly FileDataStore dataStore;
    private readonly string clientSecret;
    private readonly string clientId;

    public IDictionary<string, ColorDefinition> CalendarColors { get; set; }

    public GoogleCalendarService(string keyPath)
    {
        clientSecret = Properties.Resources.CalendarClientSecret;
        clientId = Properties.Resources.CalendarClientId;
        dataStore = new FileDataStore(keyPath, true);
    }

    public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            var clientSecrets = new ClientSecrets
            {
                ClientId = clientId,
                ClientSecret = clientSecret
            };

            string[] scopes = new[] { CalendarService.Scope.CalendarReadonly };

            var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                clientSecrets, scopes, timelineKey, cancellationToken, dataStore).ConfigureAwait(false);

            return credential;
        }
        catch (ArgumentException)
        {
            // An ArgumentException from authorization is replaced by a plain Exception carrying
            // the resource message, and the original is not kept as the inner exception.
            throw new Exception(Properties.Resources.CouldntReadClientSecretsFile);
        }
    }

    public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
        // Colors load only while CalendarColors is null. The first call therefore authorizes and
        // builds a service twice, later calls reuse the cached map, and a caller may also set it
        // directly.
        if (CalendarColors == null)
        {
            await SetColors(timelineKey);
        }

        using var calendarService = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

        var events = await GoogleApiService.GetCalendarEventsAsync(calendarService, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
        return events;
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        using var calendarService = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

        var calendarList = (await GoogleApiService.GetCalendarListAsync(calendarService))
            .Items.Select(CalendarListEntryToCalendarListItem).ToArray();

        return calendarList;
    }

    private async Task SetColors(string timelineKey)
    {
        using var calendarService = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
        CalendarColors = await GoogleApiService.GetColorsAsync(calendarService);
    }

    /// <summary>
    /// Each call authorizes again and builds a new CalendarService, which the caller disposes; with
    /// stored tokens in the data store this does not prompt, otherwise it opens the browser sign-in flow.
    /// </summary>
    private async Task<CalendarService> GetCalendarServiceAsync(string timelineKey)
    {
        var credentials = await GetCredentialsAsync(timelineKey, CancellationToken.None);

        var calendarService = new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credentials,
            ApplicationName = $"Google.com_ManicTime_{Utils.AssemblyVersion!}"
        });

        return calendarService;
    }

    private Color ColorFromInt(int colorNr)
    {
        // The int is packed ARGB, so 0xFF3366CC gives A=255, R=51, G=102, B=204.
        var color = System.Drawing.Color.FromArgb(colorNr);

        return Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    private GoogleCalendarListItem CalendarListEntryToCalendarListItem(CalendarListEntry calendarListEntry)
    {
        return new GoogleCalendarListItem
        {
            IsChecked = false,
            Summary = calendarListEntry.Summary,
            Id = calendarListEntry.Id,
            Description = calendarListEntry.Description,
            BackgroundColor = new SolidColorBrush(ColorFromInt(calendarListEntry.BackgroundColor.ToArgb())),
        };
    }
}
