/*
 * A checkable row for a WPF list: id, summary, description and brush are plain properties, and
 * only IsChecked raises PropertyChanged, so only check changes reach bound views after binding.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// One calendar of the account in the add page's list; checked ones are shown on the timeline.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // Setting the current value again raises no event.
                if (isChecked == value)
                    return;

                isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public string Summary { get; set; }

        public string Id { get; set; }

        public string Description { get; set; }

        public Brush BackgroundColor { get; set; }

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starting with an empty delegate lets OnPropertyChanged invoke the event without a null
        /// check when nobody has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate {};
    }
}
