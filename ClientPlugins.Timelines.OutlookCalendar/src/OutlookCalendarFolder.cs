/*
 * Plain holder pairing a calendar's Name with its Id string.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarFolder
{
    public string Name { get; set; }

    public string Id { get; set; }
}
