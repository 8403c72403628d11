using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;
using System.Windows;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
	/// <summary>
	/// Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
	/// </summary>
	public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
		public AddOutlookCalendarSourceTimelineView()
		{
			// Loads the XAML markup, which must run before any named element is used.
			this.InitializeComponent();
			this.DataContextChanged += OnDataContextChanged;
		}

		/// <summary>
		/// Lists Outlook's calendar folders for the timeline the host hands in, checked where the
		/// timeline already shows them. A failure to reach Outlook is logged and shown on the page.
		/// </summary>
		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (!(e.NewValue is OutlookCalendarTimeline timeline))
				return;
			try
			{
				var items = OutlookCalendarImporter.GetAllCalendarFolders().Select(folder => new OutlookCalendarModelItem
				{
					OutlookCalendarFolder = folder,
					IsChecked = timeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
				}).ToList();
				foreach (var item in items)
					item.PropertyChanged += (s, a) => SaveCheckedCalendars(timeline, items);
				CalendarList.ItemsSource = items;
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				ErrorText.Text = ex.Message;
			}
		}

		/// <summary>
		/// Writes the checked calendars back to the timeline. A calendar keeps the colour it had on
		/// the timeline; a newly checked one gets the colour its name gives.
		/// </summary>
		private static void SaveCheckedCalendars(OutlookCalendarTimeline timeline, List<OutlookCalendarModelItem> items)
		{
			var previous = timeline.OutlookCalendars;
			timeline.OutlookCalendars = items.Where(i => i.IsChecked).Select(i => new OutlookCalendar
			{
				Name = i.OutlookCalendarFolder.Name,
				OutlookCalendarId = i.OutlookCalendarFolder.Id,
				Color = previous.FirstOrDefault(c => c.OutlookCalendarId == i.OutlookCalendarFolder.Id)?.Color
					?? RandomColorGenerator.GetRandomColor(i.OutlookCalendarFolder.Name)
			}).ToList();
		}
    }
}
