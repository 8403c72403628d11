/*
 * Code-behind whose constructor loads the view's XAML-defined content through InitializeComponent.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public partial class AddGoogleCalendarTimelineView
{
    public AddGoogleCalendarTimelineView()
    {
        this.InitializeComponent();
    }
}
