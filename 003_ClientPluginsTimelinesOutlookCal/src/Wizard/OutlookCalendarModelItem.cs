using System.ComponentModel;
using ManicTime.Api;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // Returning early on an unchanged value avoids raising PropertyChanged needlessly.
                if (isChecked == value)
                    return;

                isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        private OutlookCalendarFolder outlookCalendarFolder;

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get { return outlookCalendarFolder; }
            set
            {
                // Reference comparison, so a different but equal folder object still raises the
                // event.
                if (outlookCalendarFolder == value)
                    return;

                outlookCalendarFolder = value;
                OnPropertyChanged("OutlookCalendarFolder");
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The empty delegate keeps PropertyChanged non-null, so OnPropertyChanged never needs a
        /// null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate {};
    }
}
