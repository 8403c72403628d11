using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// One selected calendar as stored in the timeline properties.
    /// </summary>
    public class OutlookCalendar 
    {
        public string Name { get; set; }

        public int Color { get; set; }

        public string OutlookCalendarId { get; set; }
        }
}
