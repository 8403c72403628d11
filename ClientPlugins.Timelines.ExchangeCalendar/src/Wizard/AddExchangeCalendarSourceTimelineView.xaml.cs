/*
 * Code-behind for the wizard page's WPF view; its constructor only loads the XAML-defined layout.
 */
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineView
{
  public AddExchangeCalendarSourceTimelineView()
  {
    this.InitializeComponent();
  }
}
