/*
 * A single-page wizard step that creates or edits a Microsoft 365 calendar timeline. For an
 * existing timeline, OnViewLoaded copies stored credentials into the shared credentials object,
 * then refreshes the token and loads the calendar list, checking the calendars saved earlier; the
 * test connection command runs the same refresh. Finishing the wizard goes through
 * CanMoveToNextPage, which runs SaveTimeline on the UI dispatcher to copy the title, interval,
 * credentials and checked calendar ids into a new or existing timeline in the wizard state. The
 * cancellation token source field is shared by the refresh and OnCancel, which aborts a refresh in
 * flight and closes the wizard.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory _timelineFactory;
		private readonly Office365Authentication _authentication;
		private readonly Office365Credentials _credentials;
		private readonly Office365CalendarService _calendarService;
		/// <summary>
		/// Set only when editing; the refresh passes its negation, so the first argument to
		/// RefreshTokenSilentlyAsync is true only for a new timeline.
		/// </summary>
		private bool _isExistingTimeline;
		private DelegateCommand _testConnectionCommand;
		private string _updateInterval;
		private string _title;
		private bool _connectionStatusVisible;
		private bool _isAuthSuccess;
		private Exception _error;
		private bool _noCalendarsSelectedMessageVisible;
		private string _connectionErrorHelpTopic;
		private bool _calendarListVisible;
		private Office365CalendarViewModelItem[] _calendarList;
		/// <summary>
		/// Non-null only while a refresh is running, between its creation in the try block and the
		/// finally block.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;

		public AddExchangeCalendarSourceTimelineViewModel(
			ITimelineFactory timelineFactory,
			Office365Credentials credentials,
			Office365Authentication authentication,
			Office365CalendarService office365CalenderService)
		{
			_timelineFactory = timelineFactory;
			_credentials = credentials;
			_authentication = authentication;
			_calendarService = office365CalenderService;

			Name = Translation.Current["Microsoft 365 Calendar"];
			Title = Translation.Current["Microsoft 365 Calendar"];
			// Seconds as text: "900" becomes TimeSpan.FromSeconds(900), fifteen minutes, when
			// saved.
			UpdateInterval = "900";
			HelpTopic = WebTopics.HelpAddExchangeTimeline;

			IsAuthSuccess = false;
			// Starts enabled so a new timeline can connect; editing disables it once the automatic
			// refresh starts, and a failed refresh enables it again.
			TestConnectionCommand = new DelegateCommand(RefreshTokenAndGetCalendars)
			{
				CanExecute = true,
			};
			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			if (State.EditedTimeline != null)
			{
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
					? Translation.Current["Microsoft 365 Calendar"]
					: State.EditedTimeline.DisplayName;
				// Invariant culture keeps the text parseable: 900 seconds gives "900", but 90.5
				// would give "90.5", which CanMoveToNextPage rejects and resets to "900".
				UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

				// Throws InvalidCastException if the edited timeline is not an
				// ExchangeCalendarTimeline.
				var editedTimeline = (ExchangeCalendarTimeline) State.EditedTimeline;
				if (editedTimeline.AccessToken != null)
				{
					_credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
				}

				_isExistingTimeline = true;
				// The async void call returns at its first incomplete await, so the next line runs
				// while the refresh is still in progress.
				RefreshTokenAndGetCalendars();

				TestConnectionCommand.CanExecute = false;
			}
		}

		/// <summary>
		/// Exceptions are caught inside, since an async void method has no task to report them on.
		/// After ConfigureAwait(false) the rest may run on a pool thread, so the command change is
		/// sent through the dispatcher.
		/// </summary>
		private async void RefreshTokenAndGetCalendars()
		{
			Error = null;
			ConnectionStatusVisible = false;
			NoCalendarsSelectedMessageVisible = false;

			try
			{
				try
				{
					IsRefreshing = true;
					ShowCancelButton = true;
					_cancellationTokenSource = new CancellationTokenSource();
					await _authentication.RefreshTokenSilentlyAsync(!_isExistingTimeline, _cancellationTokenSource.Token).ConfigureAwait(false);
					await GetOffice365Calendars().ConfigureAwait(false);
					// Reached only if both the token refresh and the calendar load succeed.
					IsAuthSuccess = true;
				}
				catch (Exception ex)
				{
					Error = ex;
					IsAuthSuccess = false;
					ConnectionStatusVisible = true;
					CalendarListVisible = false;
					Application.Current.Dispatcher.Invoke(() => EnableTestConnection());
					ApplicationLog.WriteError(ex);
				}
			}
			finally
			{
				// Clears the shared field even on failure, so a later OnCancel sees no refresh to
				// cancel.
				ShowCancelButton = false;
				IsRefreshing = false;
				_cancellationTokenSource = null;
			}
		}

		private async Task GetOffice365Calendars()
		{
			var editedTimeline = (ExchangeCalendarTimeline) State.EditedTimeline;
			CalendarList = await _calendarService.GetCalendarViewModelItems();

			// Only checks matching items and never unchecks any; calendars saved under ids that no
			// longer come back are dropped from the list.
			if (editedTimeline != null
				&& editedTimeline.SelectedCalendars != null)
			{
				CalendarList.Each(x =>
				{
					if (editedTimeline.SelectedCalendars.Contains(x.Id))
					{
						x.IsChecked = true;
					}
				});
			}

			CalendarListVisible = true;
		}

		public override Task<bool> CanMoveToNextPage()
		{
			// Runs the check on the UI thread, because SaveTimeline shows a message box and sets
			// bound properties; Task.Run keeps the caller from blocking.
			return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
			{
				// Empty or non-numeric text such as "abc" is reset to "900" before saving, so
				// int.Parse in SaveTimeline gets a valid integer.
				if (string.IsNullOrEmpty(UpdateInterval) ||
					!int.TryParse(UpdateInterval, out _))
				{
					UpdateInterval = "900";
				}

				if (!SaveTimeline())
				{
					// With no calendar checked, only that message is shown; any other save failure
					// shows the connection status and Error.
					ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
					return false;
				}

				return true;
			}));
		}

		private int GetTimelineColor()
		{
			if (State.EditedTimeline != null)
			{
				return ((ExchangeCalendarTimeline) State.EditedTimeline).Color;
			}

			// New timelines get a fixed default color built from the RGB values (0x80, 0x00,
			// 0x80).
			return ColorHelper.RgbValuesToColor(0x80, 0x00, 0x80);
		}

		private bool SaveTimeline()
		{
			try
			{
				ExchangeCalendarTimeline timeline;
				if (State.EditedTimeline == null)
				{
					timeline = (ExchangeCalendarTimeline) _timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "ExchangeCalendar");
					timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
				}
				else
				{
					timeline = (ExchangeCalendarTimeline) State.EditedTimeline;
				}

				timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Microsoft 365 Calendar"] : Title;
				// An empty interval gives a zero TimeSpan; CanMoveToNextPage has already replaced
				// empty or invalid text.
				timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 0 : int.Parse(UpdateInterval));
				timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
				timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;
				((ConcurrentDictionary<string, dynamic>) timeline.Properties).TryRemove("SerializedMsalCache", out _);
				timeline.AccessToken = _credentials.AccessToken;
				timeline.Color = GetTimelineColor();
				((ConcurrentDictionary<string, dynamic>) timeline.Properties).TryRemove("SerializedHttpCookies", out _);
				if (_credentials.SerializedTokenCache != null)
				{
					// Each element of the credentials' token cache is widened to int before it is
					// stored on the timeline.
					timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(a => (int) a).ToArray();
				}

				timeline.SourceAddress = string.Empty;

				// If no refresh has succeeded, CalendarList is null, so this throws and the catch
				// block returns false with Error set.
				var selectedCalendars = CalendarList.Where(a => a.IsChecked).ToArray();

				if (!selectedCalendars.Any())
				{
					ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["AddExchangeCalendarSourceTimelineView.MessageSelectCalendars"], Translation.Current["AddItem.MessageBoxTitle"], MessageButtons.Ok);
					NoCalendarsSelectedMessageVisible = true;
					return false;
				}

				NoCalendarsSelectedMessageVisible = false;
				timeline.SelectedCalendars = selectedCalendars.Select(x => x.Id).ToArray();

				// A new timeline is added to the wizard state and an edited one is updated in
				// place.
				if (State.EditedTimeline == null)
				{
					State.AddTimeline(timeline);
				}
				else
				{
					State.UpdateTimeline(timeline);
				}

				return true;
			}
			catch (Exception ex)
			{
				// Any exception while building or storing the timeline marks authentication as
				// failed and exposes the exception through Error.
				IsAuthSuccess = false;
				Error = ex;
				return false;
			}
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			// The wizard has a single page, so there is no next page and IsLastPage is always
			// true.
			return null;
		}

		public override bool IsLastPage => true;

		protected override void OnCancel()
		{
			// Read once: the finally block in RefreshTokenAndGetCalendars may clear the field on a
			// pool thread meanwhile.
			var cancellationTokenSource = _cancellationTokenSource;
			if (cancellationTokenSource != null)
			{
				// The wizard closes only when a refresh was in flight; cancelling with no refresh
				// running does nothing here.
				cancellationTokenSource.Cancel();
				cancellationTokenSource.Dispose();

				OnCloseRequested(MessageButtons.Cancel);
			}
		}

		private bool EnableTestConnection()
		{
			// Returns the assigned value, always true, so the call can run as a value-returning
			// lambda in Dispatcher.Invoke.
			return TestConnectionCommand.CanExecute = true;
		}

		#region Properties
		/// <summary>
		/// Raises no change notification, so bindings do not see a replaced command.
		/// </summary>
		public DelegateCommand TestConnectionCommand
		{
			get
			{
				return _testConnectionCommand;
			}
			set
			{
				_testConnectionCommand = value;
			}
		}

		/// <summary>
		/// The setters below raise a change notification only when the new value differs from the
		/// stored one.
		/// </summary>
		public string UpdateInterval
		{
			get
			{
				return _updateInterval;
			}

			set
			{
				if (_updateInterval == value)
				{
					return;
				}

				_updateInterval = value;
				OnPropertyChanged(nameof(UpdateInterval));
			}
		}

		public string Title
		{
			get
			{
				return _title;
			}

			set
			{
				if (_title == value)
				{
					return;
				}

				_title = value;
				OnPropertyChanged(nameof(Title));
			}
		}

		public bool ConnectionStatusVisible
		{
			get { return _connectionStatusVisible; }
			set
			{
				if (_connectionStatusVisible == value)
				{
					return;
				}

				_connectionStatusVisible = value;
				OnPropertyChanged(nameof(ConnectionStatusVisible));
			}
		}

		public bool IsAuthSuccess
		{
			get { return _isAuthSuccess; }
			set
			{
				if (_isAuthSuccess == value)
				{
					return;
				}

				_isAuthSuccess = value;
				OnPropertyChanged(nameof(IsAuthSuccess));
			}
		}

		public Exception Error
		{
			get { return _error; }
			set
			{
				// Exceptions are compared by reference, so assigning a new exception always
				// notifies.
				if (_error == value)
				{
					return;
				}

				_error = value;
				OnPropertyChanged(nameof(Error));
			}
		}

		public bool NoCalendarsSelectedMessageVisible
		{
			get { return _noCalendarsSelectedMessageVisible; }
			set
			{
				if (_noCalendarsSelectedMessageVisible == value)
				{
					return;
				}

				_noCalendarsSelectedMessageVisible = value;
				OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
			}
		}

		public string ConnectionErrorHelpTopic
		{
			get { return _connectionErrorHelpTopic; }
			set
			{
				if (_connectionErrorHelpTopic == value)
				{
					return;
				}

				_connectionErrorHelpTopic = value;
				OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
			}
		}

		public bool CalendarListVisible
		{
			get { return _calendarListVisible; }
			set
			{
				if (_calendarListVisible == value)
				{
					return;
				}

				_calendarListVisible = value;
				OnPropertyChanged(nameof(CalendarListVisible));
			}
		}

		/// <summary>
		/// Compares array references, so checking or unchecking an item does not raise a change for
		/// CalendarList itself.
		/// </summary>
		public Office365CalendarViewModelItem[] CalendarList
		{
			get { return _calendarList; }
			set
			{
				if (_calendarList == value)
				{
					return;
				}

				_calendarList = value;
				OnPropertyChanged(nameof(CalendarList));
			}
		}
		#endregion
	}
}
