/*
 * Holds the state of one calendar row in a WPF pick list, one field per bound property. Setters go
 * through OnPropertyChanged, which invokes the event directly. The event starts with an empty
 * handler, so it is never null and needs no check.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// View-model row for one Google calendar choice; every property raises PropertyChanged only
    /// when its value actually changes.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields, changed only by the setters below, so every change passes through their
        /// equality check.
        /// </summary>
        private bool _isChecked;
        private string _summary;
        private string _id;
        private string _description;
        private System.Windows.Media.Brush _backgroundColor;

        public bool IsChecked
        {
            set
            {
                if (_isChecked == value)
                {
                    return;
                }
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
            get
            {
                return _isChecked;
            }
        }

        public string Summary
        {
            set
            {
                // Strings compare by value here, so assigning an equal but separate string raises
                // nothing.
                if (_summary == value)
                {
                    return;
                }
                _summary = value;
                OnPropertyChanged(nameof(Summary));
            }
            get
            {
                return _summary;
            }
        }

        public string Id
        {
            set
            {
                if (_id == value)
                {
                    return;
                }
                _id = value;
                OnPropertyChanged(nameof(Id));
            }
            get
            {
                return _id;
            }
        }

        public string Description
        {
            set
            {
                if (_description == value)
                {
                    return;
                }
                _description = value;
                OnPropertyChanged(nameof(Description));
            }
            get
            {
                return _description;
            }
        }

        public System.Windows.Media.Brush BackgroundColor
        {
            set
            {
                // Brushes compare by reference, so a new brush of the same colour counts as a
                // change and raises the event.
                if (_backgroundColor == value)
                {
                    return;
                }
                _backgroundColor = value;
                OnPropertyChanged(nameof(BackgroundColor));
            }
            get
            {
                return _backgroundColor;
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The empty handler keeps the event non-null even after every subscriber has detached.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
