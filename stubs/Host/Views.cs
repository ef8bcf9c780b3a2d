// Stand-in for the host's client: wizard pages, views, dialogs, commands, localisation, help
// topics, the timelines store client, password decryption and COM activation.
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Common
{
    public enum MessageButtons { Ok, Cancel }

    public static class WebTopics
    {
        public const string HelpAddGoogleTimeline = "help/add-google-calendar-timeline";
        public const string HelpAddExchangeTimeline = "help/add-microsoft-365-calendar-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-calendar-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>Has no translations of its own: a key is its own text.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();
        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute) : ICommand
    {
        private bool _canExecute = true;

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object? parameter) => CanExecute;

        public void Execute(object? parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Decrypts the passwords that the host stores with timelines.</summary>
    public interface IPE
    {
        string Decrypt(string encrypted);
    }

    /// <summary>Stand-in: the host's stored passwords are base64 of their UTF-8 bytes here.</summary>
    public class PE : IPE
    {
        public string Decrypt(string encrypted) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encrypted));
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>The running COM object registered for progId.</summary>
        public static object GetActiveObject(string progId)
        {
            if (!OperatingSystem.IsWindows())
                throw new COMException($"No COM on this system: '{progId}' is not running.");
            Marshal.ThrowExceptionForHR(CLSIDFromProgID(progId, out var clsid));
            Marshal.ThrowExceptionForHR(GetActiveObject(ref clsid, IntPtr.Zero, out var instance));
            return instance;
        }

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CLSIDFromProgID(string progId, out Guid clsid);

        [DllImport("oleaut32.dll")]
        private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : System.Windows.Controls.UserControl;

    /// <summary>One page of a wizard; the host shows it and moves on when CanMoveToNextPage is true.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged where TState : class
    {
        private bool _isRefreshing;
        private bool _showCancelButton;

        public event PropertyChangedEventHandler? PropertyChanged;
        public event Action<MessageButtons>? CloseRequested;

        public string? Name { get; set; }
        public string? HelpTopic { get; set; }
        public TState State { get; set; } = default!;
        public object? WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set { _isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); }
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set { _showCancelButton = value; OnPropertyChanged(nameof(ShowCancelButton)); }
        }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceAddress);
    }

    /// <summary>What the add/edit timeline wizard works on: the edited timeline and what it saves.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline? EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new();
        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public static class ViewHelper
    {
        public static void ShowError(object? owner, Exception? error)
        {
            if (error != null)
                System.Windows.MessageBox.Show(error.Message);
        }

        public static void ShowMessage(object? owner, string text, string caption, MessageButtons buttons) =>
            System.Windows.MessageBox.Show(text, caption);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging.Messages.Record
{
    public record SaveTimelineResult(long Timestamp);
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    using Finkit.ManicTime.Client.Timelines.Messaging.Messages.Record;

    /// <summary>The host's timeline store: saving gives a timeline a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        private long _lastTimestamp;

        public Dictionary<string, Timeline> SavedTimelines { get; } = new();

        public Task<SaveTimelineResult> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            lock (SavedTimelines)
            {
                SavedTimelines[timeline.TimelineKey ?? ""] = timeline;
                return Task.FromResult(new SaveTimelineResult(++_lastTimestamp));
            }
        }
    }
}
