/*
 * Turns Exchange calendar entries into timeline activities for a requested from–to range. The
 * public GetEvents chooses a source. When the timeline's properties hold both a Username and a
 * Password, it uses the legacy ExchangeCalendarService with the decrypted password. Otherwise it
 * needs an AccessToken and queries Office365CalendarService for the items and then for the mailbox
 * time-zone setting. Both paths fetch one extra day on each side of the range. Each private
 * overload then filters and maps the items into activities that all share one newly created group.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity,
        DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
    {
        // Both properties must exist for the legacy path; a timeline with only a Password falls
        // through to the access-token check below.
        if (timeline.Properties.TryGetValue("Password", out var passwordEncrypted))
        {
            if (timeline.Properties.TryGetValue("Username", out var username))
            {
                // Found username & password. This must be using the legacy (basic auth) api.
                var calenderItems = ExchangeCalendarService.GetCalendarItems(
                    (string)username, decryptPassword((string)passwordEncrypted), from.AddDays(-1), to.AddDays(+1));

                return GetEvents(getNewActivity, getNewGroup, calenderItems.ToArray(), from, to, dayStartShift);
            }
        }

        if (timeline.AccessToken == null)
        {
            // Reached when there are neither legacy credentials nor an access token; nothing is
            // fetched in that case.
            throw new Exception("Exchange calendar client is not initialized.");
        }
        
        // Both service calls are waited on with Result, so this method blocks until the calendar
        // items and then the time-zone setting have arrived.
        var office365CalendarItems = office365CalenderService.GetCalendarItems(from.AddDays(-1), to.AddDays(+1), timeline).Result;
        var calendarSetting = office365CalenderService.GetTimezoneSetting(timeline).Result;

        return GetEvents(getNewActivity, getNewGroup, office365CalendarItems, from, to, dayStartShift, calendarSetting);
    }

    private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItem[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timeZone)
    {
        var activityList = new List<Activity>();
        // Every activity from this call is attached to this one group, whose SourceId and
        // DisplayName are fixed text.
        var group = getNewGroup();
        group.SourceId = "Exchange calendar";
        group.DisplayName = "Exchange calendar";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(0, 114, 198);
        // The id comes from the mailbox setting and must name a time zone the system knows, or
        // FindSystemTimeZoneById throws before any item is mapped.
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);
        for (var i = 0; i < calendarItems.Length; i++)
        {
            var calendarItem = calendarItems[i];

            // An all-day item is kept only when its start equals the shifted from time exactly, so
            // all-day items of the neighbouring days brought in by the widened fetch drop out
            // here.
            if (calendarItem.IsAllDay &&
                from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
            {
                continue;
            }

            // GetTimes receives the item, the mailbox time zone and the shifted bounds. For
            // all-day items its result is never used, so a null is only acted on for timed items.
            var startEndTime = CalendarItemService.GetTimes(calendarItem, timeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

            // Sometimes incomplete items (with missing time) are returned without an error code. Skip those.
            if (!calendarItem.IsAllDay && startEndTime == null)
            {
                continue;
            }

            var timeLineActivity = getNewActivity();

            timeLineActivity.SourceId = calendarItem.Id;

            // Builds "Subject at Location" and adds " [a, b]" when there are categories, for
            // example "Sync at Room 1 [Work]".
            timeLineActivity.DisplayName = calendarItem.Subject + (string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? "" : " at " +
                    calendarItem.Location.DisplayName) +
                    (calendarItem.Categories != null && calendarItem.Categories.Count > 0
                        ? " [" + string.Join(", ", calendarItem.Categories) + "]"
                        : "");

            // All-day items span the whole requested range and are marked inactive instead of
            // using their own times.
            if (calendarItem.IsAllDay)
            {
                timeLineActivity.StartTime = from;
                timeLineActivity.EndTime = to;
                timeLineActivity.IsActive = false;
            }
            else
            {
                timeLineActivity.StartTime = startEndTime.StartTime;
                timeLineActivity.EndTime = startEndTime.EndTime;
            }

            var subject = calendarItem.Subject;

            // The details and tooltip texts are built from the composed display name together with
            // the bare subject.
            timeLineActivity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(timeLineActivity.DisplayName, subject);
            timeLineActivity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(timeLineActivity.DisplayName, subject);


            timeLineActivity.Group = group;

            activityList.Add(timeLineActivity);
        }

        return activityList.ToArray();
    }
    
    
    /// <summary>
    /// Legacy overload that does the same filtering and mapping, but its times come from
    /// CalendarItemType values converted with ToLocalTime instead of through a mailbox time zone.
    /// </summary>
    private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        var activityList = new List<Activity>();
        var group = getNewGroup();
        group.SourceId = "Exchange calendar";
        group.DisplayName = "Exchange calendar";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(0, 114, 198);

        for (var i = 0; i < calendarItems.Length; i++)
        {
            var calendarItem = calendarItems[i];

            // As in the other overload, the only all-day item kept is the one whose local start
            // equals the shifted from time.
            if (calendarItem.IsAllDayEvent &&
                from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime())
            {
                continue;
            }

            // An item of the widened fetch that lies wholly before from or after to belongs to
            // another day and is skipped, so clipping never gives an end before the start.
            if (!calendarItem.IsAllDayEvent &&
                (calendarItem.End.ToLocalTime() <= from || calendarItem.Start.ToLocalTime() >= to))
            {
                continue;
            }

            var timeLineActivity = getNewActivity();

            timeLineActivity.SourceId = calendarItem.ItemId.Id;

            timeLineActivity.DisplayName = calendarItem.Subject +
                (!string.IsNullOrEmpty(calendarItem.Location) ? " at " + calendarItem.Location : "") +
                (calendarItem.Categories != null && calendarItem.Categories.Length > 0
                    ? " [" + string.Join(", ", calendarItem.Categories) + "]"
                    : "");

            if (calendarItem.IsAllDayEvent)
            {
                timeLineActivity.StartTime = from;
                timeLineActivity.EndTime = to;
                timeLineActivity.IsActive = false;
            }
            else
            {
                // Timed items are clipped to the range. For example, with from 09:00, to 17:00 and
                // an item from 08:00 to 10:00 local, the activity runs from 09:00 to 10:00.
                timeLineActivity.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
                timeLineActivity.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
            }

            var subject = calendarItem.Subject;

            timeLineActivity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(timeLineActivity.DisplayName, subject);
            timeLineActivity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(timeLineActivity.DisplayName, subject);

            timeLineActivity.Group = @group;

            activityList.Add(timeLineActivity);
        }

        return activityList.ToArray();
    }
}
