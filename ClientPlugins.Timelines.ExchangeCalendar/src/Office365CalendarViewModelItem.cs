/*
 * Holds one calendar entry's checked state, id, name and color, and raises PropertyChanged
 * whenever a setter stores a new value so bound views can refresh. Each setter compares the
 * incoming value first and returns early when it is equal, so assigning the same value again
 * raises no notification.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarViewModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        private string _id;
        private string _name;
        private System.Windows.Media.Color _calendarColor;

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

        public string Id
        {
            set
            {
                // String == compares contents, so an equal but distinct string instance is treated
                // as unchanged and fires no event.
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

        public string Name
        {
            set
            {
                if (_name == value)
                {
                    return;
                }
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
            get
            {
                return _name;
            }
        }

        public System.Windows.Media.Color CalendarColor
        {
            set
            {
                // Color is a struct, so this compares by value rather than by reference.
                if (_calendarColor == value)
                {
                    return;
                }
                _calendarColor = value;
                OnPropertyChanged(nameof(CalendarColor));
            }
            get
            {
                return _calendarColor;
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starting with an empty handler keeps the event non-null, letting OnPropertyChanged
        /// invoke it without a null check when nobody has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
