/*
 * Connects a Google Calendar account and lets the user choose which calendars a timeline shows, as
 * the single page of a wizard. For a new timeline, the authorize command signs in under a fresh
 * key and then loads the calendar list. For an existing timeline, the list is loaded when the view
 * loads, using the timeline's stored key, and its saved calendars come pre-checked. Moving on
 * saves the timeline on the UI dispatcher, creating or updating it with the checked calendar ids
 * and refusing when none are checked.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Shared.Helpers;

using ClientPlugins.Timelines.GoogleCalendar.Properties;
using Finkit.ManicTime.Plugins.Timelines;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        /// <summary>
        /// Generated once per view model. It is passed to the credential request and the calendar
        /// list load, and it is stored on a new timeline, so all three share the same key.
        /// </summary>
        private readonly string timelineKey = Guid.NewGuid().ToString();
        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;

        private UserCredential credential;
        /// <summary>
        /// Non-null only while ConnectAsync awaits sign-in. OnCancel relies on this to tell whether
        /// a sign-in is pending.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand AuthorizeCommand { get => authorizeCommand; private set => authorizeCommand = value; }
        public string Title { get => title; set { if (title == value) return; title = value; OnPropertyChanged(nameof(Title)); } }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }

                connectionStatusVisible = value;

                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful is computed rather than stored, so it is re-announced
                // whenever the status visibility changes.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                {
                    return;
                }

                error = value;

                // Each distinct new value, including null, is handed to ViewHelper.ShowError
                // before the change notification is raised.
                ViewHelper.ShowError(WindowHost, error);
                OnPropertyChanged(nameof(Error));
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                {
                    return;
                }

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible { get => calendarListVisible; set { if (calendarListVisible == value) return; calendarListVisible = value; OnPropertyChanged(nameof(CalendarListVisible)); } }
        public string ConnectionErrorHelpTopic { get => connectionErrorHelpTopic; set { if (connectionErrorHelpTopic == value) return; connectionErrorHelpTopic = value; OnPropertyChanged(nameof(ConnectionErrorHelpTopic)); } }
        /// <summary>
        /// True when editing an existing timeline or when a credential was obtained, and no error
        /// is set. For example, a new timeline whose sign-in threw gets a null credential and a set
        /// Error, so this is false.
        /// </summary>
        public bool ConnectionSuccessful { get => (State.EditedTimeline != null || credential != null) && Error == null; }

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current["Add Google Calendar timeline"];
            Title = Translation.Current["Add Google Calendar timeline"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(ConnectAsync);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }        

        /// <summary>
        /// The method is async void, so load failures are caught here and stored in Error rather
        /// than thrown.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            bool isNewTimeline = State.EditedTimeline == null;

            if (!isNewTimeline)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
					? Translation.Current["Google Calendar [UserDisplayName]'s account"]
					: State.EditedTimeline.DisplayName;

                try
                {
                    await LoadCalendarListAsync();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // An existing timeline loads its list by its stored key, so the authorize command is
            // enabled only for new timelines.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        /// <summary>
        /// Runs as the authorize command: it signs in with a cancellable token, loads the calendar
        /// list if a credential was obtained, and then reveals the connection status.
        /// </summary>
        private async void ConnectAsync()
        {
            try
            {
                Error = null;
                IsRefreshing = true;
                ShowCancelButton = true;

                cancellationTokenSource = new CancellationTokenSource();

                await GetCredentialsAsync(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            { }
            catch (Exception ex)
            {
                credential = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;

                // Once this is cleared, a later OnCancel neither cancels nor closes the wizard.
                cancellationTokenSource = null;
            }

            // Only after a sign-in: without a credential the load would start another sign-in.
            if (credential != null)
            {
                try
                {
                    await LoadCalendarListAsync();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // The credential may have changed, so the page's ability to advance is re-announced.
            OnPropertyChanged(nameof(CanMoveToNextPage));
            ConnectionStatusVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // SaveTimelineOnUiThread runs on a pool thread and blocks there until the dispatcher
            // finishes SaveTimeline. The task's result is that save's true or false.
            return await Task.Factory.StartNew(SaveTimelineOnUiThread);
        }

        private async Task<bool> GetCredentialsAsync(CancellationToken ct)
        {
            credential = await googleCalendarService.GetCredentialsAsync(this.timelineKey, ct);

            return credential != null;
        }

        private bool SaveTimeline()
        {
            // Hidden while saving so a stale status isn't shown. It is shown again only when the
            // calendar check fails.
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline newTimeline;

            if (State.EditedTimeline == null)
            {
                if (credential == null)
                {
                    // A new timeline with no completed sign-in cannot be saved, so the wizard
                    // stays on this page.
                    return false;
                }

                newTimeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "127.0.0.1");
                newTimeline.TimelineKey = timelineKey;
                newTimeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                newTimeline.SourceAddress = "";
            }
            else
            {
                newTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            // An empty title falls back to a generic translated name.
            newTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Google Calendar timeline"];
            newTimeline.UpdateInterval = TimeSpan.FromMinutes(3);

            // The checked items are the only ones stored; a list that was never loaded has none.
            var calendarListItems = CalendarList?.Where(c => c.IsChecked).ToArray() ?? [];

            // If no calendar is checked, the timeline is neither added nor updated. The error is
            // shown and the page stays open.
            if (!calendarListItems.Any())
            {
                Error = new ArgumentException("Please select at least one calendar!");
                ConnectionStatusVisible = true;

                return false;
            }

            // Only the calendar ids are stored. On a later edit, LoadCalendarListAsync uses them
            // to pre-check the matching items.
            newTimeline.CalendarsToShow = calendarListItems.Select(c => c.Id).ToArray();

            if (State.EditedTimeline == null)
            {
                State.AddTimeline(newTimeline);
            }
            else
            {
                State.UpdateTimeline(newTimeline);
            }

            return true;
        }

        /// <summary>
        /// This is the only page, so there is no next one.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage { get; } = true;

        /// <summary>
        /// Acts only while a sign-in is pending. It cancels the token passed to the credential
        /// request, disposes the source and closes the wizard with a Cancel result.
        /// </summary>
        protected override void OnCancel()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();

                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        private async Task LoadCalendarListAsync()
        {
            GoogleCalendarTimeline editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;

            if (editedTimeline == null)
            {
                // A new timeline has no stored key yet, so the list is fetched under the key used
                // for this wizard's sign-in.
                CalendarList = await googleCalendarService.GetCalendarList(timelineKey);
            }
            else
            {
                CalendarList = await googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);

                if (editedTimeline.CalendarsToShow != null)
                {
                    // Stored ids that are missing from the fetched list are ignored. Listed
                    // calendars that aren't stored stay unchecked.
                    CalendarList.Each(c => { if (editedTimeline.CalendarsToShow.Contains(c.Id)) c.IsChecked = true; });
                }
            }

            CalendarListVisible = true;
        }

        private bool SaveTimelineOnUiThread()
        {
            // Invoke blocks until SaveTimeline has run on the dispatcher thread, where it can set
            // bound properties and show errors.
            return Application.Current.Dispatcher.Invoke<bool>(SaveTimeline);
        }
    }
}
