/*
 * Wraps one calendar folder with a check state for the wizard's list, raising PropertyChanged so
 * bound controls update.
 */
using System.ComponentModel;
using System.Security.Cryptography;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _IsChecked;
        private OutlookCalendarFolder _OutlookCalendarFolder;

        public bool IsChecked
        {
            get => _IsChecked;
            set
            {
                // Returning early on an unchanged value keeps bound controls from receiving
                // redundant change notifications.
                if (_IsChecked == value)
                {
                    return;
                }

                _IsChecked = value;

                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get => _OutlookCalendarFolder;
            set
            {
                // Same early return as IsChecked, using the == comparison of
                // OutlookCalendarFolder.
                if (_OutlookCalendarFolder == value)
                {
                    return;
                }

                _OutlookCalendarFolder = value;

                OnPropertyChanged(nameof(OutlookCalendarFolder));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starting with an empty delegate lets OnPropertyChanged invoke the event without a null
        /// check even when nobody has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
