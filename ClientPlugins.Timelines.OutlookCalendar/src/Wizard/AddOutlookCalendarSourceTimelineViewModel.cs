/*
 * Runs the single wizard page that creates or edits an Outlook calendar timeline. When the view
 * loads, it lists the Outlook calendar folders as checkable items. It pre-checks the only folder,
 * or those already on the edited timeline, and copies that timeline's title, interval and category
 * flag into the bound properties. Before the wizard moves on, it resets a non-numeric interval and
 * builds or updates the timeline from the checked calendars. It then imports today's events as a
 * trial run, and only if that succeeds is the timeline added to or updated in the shared wizard
 * state. Failures go to Error and show the connection status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard ;

public class AddOutlookCalendarSourceTimelineViewModel :
    WizardModel<TimelineEditorWizardState>
{
    public string UpdateInterval
    {
        get => _updateInterval;
        set
        {
            // Every setter returns early on an equal value, so bound views get a change
            // notification only on a real change.
            if (_updateInterval == value)
            {
                return;
            }
            
            _updateInterval = value;
            OnPropertyChanged("UpdateInterval");
        }
    }

    public string Title
    {
        get => _title;

        set
        {
            if (_title == value)
            {
                return;
            }
            
            _title = value;
            OnPropertyChanged("Title");
        }
    }

    public List<OutlookCalendarModelItem> OutlookCalendars
    {
        get => _outlookCalendars;
        set
        {
            if (_outlookCalendars == value)
            {
                return;
            }

            _outlookCalendars = value;
            OnPropertyChanged("OutlookCalendars");
        }
    }

    public bool ConnectionStatusVisible
    {
        get => _connectionStatusVisible;
        set
        {
            if (_connectionStatusVisible == value)
            {
                return;
            }

            _connectionStatusVisible = value;
            OnPropertyChanged("ConnectionStatusVisible");
        }
    }

    public Exception Error
    {
        get => _error;
        set
        {
            if (_error == value)
            {
                return;
            }

            _error = value;
            OnPropertyChanged("Error");
        }
    }

    /// <summary>
    /// False while the list is still null, or when it holds a single calendar.
    /// </summary>
    public bool MultipleCalendars =>
        OutlookCalendars != null ?
            OutlookCalendars.Count > 1 :
            false ;

    public bool UseCategories
    {
        get => _useCategories;
        set
        {
            if (_useCategories == value)
            {
                return;
            }

            _useCategories = value;
            OnPropertyChanged("UseCategories");
        }
    }

    /// <summary>
    /// Defaults are the translated title, a 60-second interval and categories on; OnViewLoaded
    /// overwrites them when a timeline is being edited.
    /// </summary>
    public AddOutlookCalendarSourceTimelineViewModel(
        ITimelineFactory timelineFactory,
        ITimelineEntityFactory timelineEntityFactory,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineFactory = timelineFactory;
        EntityFactory = timelineEntityFactory;
        GlobalAppSettings = globalAppSettings;
        Name = Translation.Current["Text.OutlookCalendar"];
        Title = Translation.Current["Text.OutlookCalendar"];
        UpdateInterval = "60";
        HelpTopic = WebTopics.HelpAddOutlookTimeline;
        UseCategories = true;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);
        
        try
        {
            // If reading the folders throws, the error is shown and the wizard closes with Cancel,
            // and the return skips the steps below that use the list.
            var outlookCalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
            OutlookCalendars =
                outlookCalendarFolders
                    .Select(a => new OutlookCalendarModelItem { OutlookCalendarFolder = a })
                    .ToList();
        }
        catch (Exception ex)
        {
            ViewHelper.ShowError(WindowHost, ex);
            OnCloseRequested(MessageButtons.Cancel);
            return;
        }

        // A lone calendar is checked automatically, since there is nothing to choose between.
        if (OutlookCalendars.Count == 1)
        {
            OutlookCalendars[0].IsChecked = true;
        }
        
        // Each folder whose Id matches a calendar stored on the edited timeline is checked; the
        // cast requires the edited timeline to be an OutlookCalendarTimeline.
        if (State.EditedTimeline != null)
        {
            OutlookCalendars
                .Where(a => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(cal => cal.OutlookCalendarId == a.OutlookCalendarFolder.Id))
                .Each(a => a.IsChecked = true);

            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ?
                Translation.Current["Text.OutlookCalendar"]:
                State.EditedTimeline.DisplayName;
            
            // TotalSeconds is a double, so a 90-second interval becomes the text "90".
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
            UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
        }
        
        // MultipleCalendars has no setter, so its notification is raised here, after the list is
        // filled.
        OnPropertyChanged(nameof(MultipleCalendars));
    }

    /// <summary>
    /// The body is marshalled back onto the application dispatcher, so the property reads and
    /// writes and the Outlook import run on the UI thread; for example, "" or "abc" becomes "60"
    /// before the test.
    /// </summary>
    public override Task<bool> CanMoveToNextPage() => Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
    {
        if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
        {
            UpdateInterval = "60";
        }
        
        // A failed test shows the connection status and keeps the wizard on this page.
        if (TestConnection() == false)
        {
            ConnectionStatusVisible = true;
            return false;
        }

        return true;
    }));

    /// <summary>
    /// Keeps the color a calendar already has on the edited timeline, while newly added calendars
    /// get grey (133, 133, 133); two stored entries with the same id make SingleOrDefault throw,
    /// which TestConnection reports through Error.
    /// </summary>
    private int GetOutlookCalendarColor(string outlookCalendarId)
    {
        if (State.EditedTimeline != null)
        {
            var outlookCalendar =
                ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars
                .SingleOrDefault(a => a.OutlookCalendarId == outlookCalendarId);
            
            if (outlookCalendar != null)
            {
                return outlookCalendar.Color;
            }
        }
            
        return ColorHelper.RgbValuesToColor(133, 133, 133);
    }
    
    private bool TestConnection()
    {
        try
        {
            var selectedCalendars =
                OutlookCalendars
                    .Where(a => a.IsChecked)
                    .Select(a =>
                        new OutlookCalendar
                        {
                            Name = a.OutlookCalendarFolder.Name,
                            OutlookCalendarId = a.OutlookCalendarFolder.Id,
                            Color = GetOutlookCalendarColor(a.OutlookCalendarFolder.Id)
                        })
                    .ToList();

            // Having no checked calendar counts as a failure, but it leaves Error unchanged.
            if (selectedCalendars.Count() == 0)
            {
                return false;
            }

            OutlookCalendarTimeline outlookCalendarTimeline;
            // A new timeline comes from the factory by type and source name, while an edited one
            // is changed in place, so its fields are already overwritten even if the import below
            // throws.
            if (State.EditedTimeline == null)
            {
                outlookCalendarTimeline =
                    (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);
                outlookCalendarTimeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
            }
            else
            {
                outlookCalendarTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
            }
            
            outlookCalendarTimeline.DisplayName =
                !string.IsNullOrEmpty(Title)?
                    Title : 
                    Translation.Current["Text.OutlookCalendar"];
            
            // By this point CanMoveToNextPage has replaced any text that int.TryParse rejects with
            // "60", so int.Parse receives numeric text.
            outlookCalendarTimeline.UpdateInterval =
                TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));

            outlookCalendarTimeline.OutlookCalendars = selectedCalendars;
            outlookCalendarTimeline.UseCategories = UseCategories;
            outlookCalendarTimeline.SourceAddress = "";

            // Reads events for today only, since the start and end dates are both today's date,
            // using the day-start shift from a settings snapshot. The result is discarded, so the
            // call only checks that Outlook can be read, and groups and activities are created
            // against this timeline.
            OutlookCalendarImporter.GetEvents(
                selectedCalendars,
                UseCategories,
                () => EntityFactory.Create<Group>(outlookCalendarTimeline),
                () => EntityFactory.Create<Activity>(outlookCalendarTimeline),
                Clock.Now().Date,
                Clock.Now().Date,
                GlobalAppSettings.GetSnapshot().GetDayStartShift());

            // The timeline reaches the wizard state only after the import succeeds: new timelines
            // are added and edited ones updated.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(outlookCalendarTimeline);
            }
            else
            {
                State.UpdateTimeline(outlookCalendarTimeline);
            }
        }
        catch (Exception ex)
        {
            // The exception is kept for the view to display, and the page stays open.
            Error = ex;
            return false;
        }
        
        return true;
    }

    /// <summary>
    /// This is the wizard's last page, so there is no next page.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;
    public override bool IsLastPage => true;

    #region Private fields

    private readonly ITimelineFactory timelineFactory;
    private readonly ITimelineEntityFactory EntityFactory;
    private readonly GlobalAppSettings GlobalAppSettings;
    private string _updateInterval;
    private string _title;
    private List<OutlookCalendarModelItem> _outlookCalendars;
    private bool _connectionStatusVisible;
    private Exception _error;
    private bool _useCategories;

    #endregion
}
