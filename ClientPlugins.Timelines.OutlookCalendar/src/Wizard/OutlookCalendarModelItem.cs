/*
 * A row in the calendar selection view that pairs one Outlook calendar folder with whether it is
 * checked. It raises PropertyChanged only when a value really changes. The view listens to that
 * event to save the checked calendars.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        /// <summary>The timeline property that holds the selected calendars.</summary>
        public const string OutlookCalendarListPropertyName = "OutlookCalendars";

        /// <summary>The timeline property that says whether categories decide the groups.</summary>
        public const string UseCategoriesPropertyName = "UseCategories";

        /// <summary>
        /// Filter spec id that SetupTimeline passes to the group name filter.
        /// </summary>
        public const string ShowInTimelineItemsFilterSpecId = "ManicTime/OutlookCalendar/ShowInTimelineItems";

        public const string ShowInTimelineItemsListFilterSpecId = "ManicTime/OutlookCalendar/ShowInTimelineItemsList";

        private bool isChecked;

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // An unchanged value returns early, so setting the same value raises no event and
                // causes no save.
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
                // Compared with ==, so the event fires only when the new folder is not equal to
                // the old one.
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
        /// Starting with an empty delegate means OnPropertyChanged can call the event without a
        /// null check, even with no listeners.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate {};
    }
}
