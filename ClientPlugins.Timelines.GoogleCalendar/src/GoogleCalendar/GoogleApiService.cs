/*
 * Reads Google calendars through the client library. GetCalendarEventsAsync takes the range, the
 * calendar ids and a colour palette that the caller gets beforehand from GetColorsAsync. For each
 * calendar in turn, it fetches the list entry for the title and colour id, then every page of that
 * calendar's events. GetCalendarListAsync separately gathers all pages of the account's calendar
 * list into one object. All paging follows NextPageToken until the service returns none.
 */
using System.Globalization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

public static class GoogleApiService
{
    /// <summary>
    /// A group for each requested calendar, with its title, its colour from the account's palette,
    /// and its events that overlap from..to, recurring ones as single instances, from every page.
    /// </summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
        string[] calendarIds, IDictionary<string, ColorDefinition> colors)
    {
        var groups = new List<CalendarEventGroup>();
        foreach (var calendarId in calendarIds)
        {
            var calendar = await service.CalendarList.Get(calendarId).ExecuteAsync().ConfigureAwait(false);
            var calendarEvents = new List<CalendarEvent>();
            string pageToken = null;
            do
            {
                // A fresh request is built for each page, and only PageToken changes. Its first
                // value, null, asks for the first page.
                var request = service.Events.List(calendarId);
                request.TimeMin = Rfc3339(from);
                request.TimeMax = Rfc3339(to);
                request.SingleEvents = true;
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                calendarEvents.AddRange(page.Items.Select(ToCalendarEvent));
                pageToken = page.NextPageToken;
            } while (pageToken != null);

            groups.Add(new CalendarEventGroup
            {
                Id = calendarId,
                Title = calendar.Summary,
                Color = ColorHelper.ToArgb(colors[calendar.ColorId].Background),
                CalendarEvents = calendarEvents.ToArray()
            });
        }
        return groups.ToArray();
    }

    /// <summary>The account's calendars, from every page.</summary>
    public static async Task<CalendarList> GetCalendarListAsync(CalendarService service)
    {
        // Items is a List so that the cast below can append to it. NextPageToken starts null for
        // the first request and ends null after the last page, so the returned object carries no
        // token.
        var calendars = new CalendarList { Items = new List<CalendarListEntry>() };
        do
        {
            var request = service.CalendarList.List();
            request.PageToken = calendars.NextPageToken;
            var page = await request.ExecuteAsync().ConfigureAwait(false);
            ((List<CalendarListEntry>)calendars.Items).AddRange(page.Items);
            calendars.NextPageToken = page.NextPageToken;
        } while (calendars.NextPageToken != null);
        return calendars;
    }

    /// <summary>The account's calendar colour palette by colour id.</summary>
    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service) =>
        (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;

    /// <summary>
    /// The format keeps seconds and the offset, so 09:00 local at UTC+2 becomes "…T09:00:00+02:00".
    /// Fractions of a second are dropped, and the invariant culture keeps ':' as the time
    /// separator.
    /// </summary>
    private static string Rfc3339(DateTime time) => new DateTimeOffset(time).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

    private static CalendarEvent ToCalendarEvent(Event item) => new()
    {
        Id = item.Id,
        Summary = item.Summary,
        Location = item.Location,
        Description = item.Description,
        IsAllDay = item.Start.Date != null,
        StartTime = ToLocalTime(item.Start),
        EndTime = ToLocalTime(item.End)
    };

    // An all-day event's date is taken as local midnight.
    private static DateTimeOffset ToLocalTime(EventDateTime time) =>
        time.DateTime?.ToLocalTime() ?? new DateTimeOffset(DateTime.Parse(time.Date, CultureInfo.InvariantCulture));
}

/// <summary>One calendar's events.</summary>
public class CalendarEventGroup
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public CalendarEvent[] CalendarEvents { get; set; }
}

/// <summary>An event with its times in local time.</summary>
public class CalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}
