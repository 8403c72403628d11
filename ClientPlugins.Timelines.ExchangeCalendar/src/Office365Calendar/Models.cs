namespace ManicTime.Office365Calendar.Models;

/// <summary>An event of a mailbox's calendar, as Microsoft Graph gives it.</summary>
public class CalendarItem
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeTimeZone Start { get; set; }
    public DateTimeTimeZone End { get; set; }
    public Location Location { get; set; }
    public List<string> Categories { get; set; }
}

/// <summary>A time on the clock of the zone it is given in.</summary>
public class DateTimeTimeZone
{
    public DateTime? DateTime { get; set; }
    public string TimeZone { get; set; }
}

public class Location
{
    public string DisplayName { get; set; }
}

/// <summary>The mailbox's time zone setting.</summary>
public class Office365TimeZone
{
    public string TimeZone { get; set; }
}
