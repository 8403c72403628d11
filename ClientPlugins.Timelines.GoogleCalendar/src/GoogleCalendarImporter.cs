/*
 * Converts Google Calendar events in a time range into timeline activities. For each calendar the
 * service returns, one group is made through the caller's factory. That calendar's timed events
 * that overlap the range become activities, clipped to the range, and all of them point to that
 * group.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService googleCalendarService;
    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarImporter(
        GoogleCalendarService googleCalendarService,
        GlobalAppSettings globalAppSettings)
    {
        this.googleCalendarService = googleCalendarService;
        this.globalAppSettings = globalAppSettings;
    }

    public Activity[] GetEvents(
        string timelineKey,
        Func<Group> createGroup,
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to)
    {
        // .Result blocks until every requested calendar is fetched, and a failed fetch throws
        // here.
        return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds)
            .Result.SelectMany(calendarEventGroup =>
            {
                var group = createGroup();
                group.DisplayName = calendarEventGroup.Title;
                group.Color = calendarEventGroup.Color;
                group.SourceId = calendarEventGroup.Id;
                group.DisplayKey = group.DisplayName;

                // The day-start shift is re-read from a settings snapshot for each calendar and is
                // used only by the overlap filter.
                var dayStartShift = globalAppSettings.GetSnapshot(null, true).GetDayStartShift();
                return calendarEventGroup.CalendarEvents.Where(a =>
                    {
                        // All-day events are dropped. Any other event is kept only if it ends
                        // after the shifted start of from and starts before the shifted start of
                        // to, so an event ending exactly at from is excluded.
                        if (a.IsAllDay) return false;
                        var end = a.EndTime;
                        if (DateTimeHelper.FromUnshiftedDateTime(end.DateTime) <= from.AsStartDate(dayStartShift)) return false;
                        var start = a.StartTime;
                        return DateTimeHelper.FromUnshiftedDateTime(start.DateTime) < to.AsStartDate(dayStartShift);
                    })
                    .Select(a =>
                    {
                        var activity = createActivity();
                        // Prefixing the group id keeps source ids distinct when two calendars
                        // share an event id.
                        activity.SourceId = $"{group.GroupId}_{a.Id}";
                        // Summary "Standup" with Location "Room 2" gives "Standup [Room 2]", and
                        // an empty location leaves just "Standup".
                        activity.DisplayName = $"{a.Summary}{(!string.IsNullOrEmpty(a.Location) ? $" [{a.Location}]" : "")}";
                        var description = a.Description;
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                        if (a.IsAllDay)
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = true;
                        }
                        else
                        {
                            // With from at 9:00 and an event from 8:30 to 10:00, the activity runs
                            // from 9:00 to 10:00.
                            activity.StartTime = from > a.StartTime.DateTime ? from : a.StartTime.DateTime;
                            activity.EndTime = to < a.EndTime.DateTime ? to : a.EndTime.DateTime;
                        }

                        activity.Group = group;
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                        return activity;
                    });
            })
            .ToArray();
    }
}
