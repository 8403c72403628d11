using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

public static class CalendarItemService
{
    /// <summary>
    /// The item's start and end, read in the mailbox's zone and turned to local time, clipped to
    /// from..to. Null when a time is missing, or when nothing of the item lies in from..to.
    /// </summary>
    public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
    {
        if (item.Start?.DateTime == null || item.End?.DateTime == null)
            return null;
        var start = ToLocalTime(item.Start.DateTime.Value, timeZone);
        var end = ToLocalTime(item.End.DateTime.Value, timeZone);
        if (end <= from || start >= to)
            return null;
        return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
    }

    private static DateTime ToLocalTime(DateTime time, TimeZoneInfo timeZone) =>
        TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
}

public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);
