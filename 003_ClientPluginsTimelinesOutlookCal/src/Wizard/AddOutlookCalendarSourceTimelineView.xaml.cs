using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;
using System.Windows;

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
		}
    }
}
