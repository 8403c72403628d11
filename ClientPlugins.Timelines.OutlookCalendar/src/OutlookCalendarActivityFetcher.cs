/*
 * Streams the activities of an Outlook calendar timeline one day at a time, from the latest day
 * back to the earliest. For each day it imports that day's events, using the configured day-start
 * shift to set the day's bounds, and yields them with the latest end time first. The method is an
 * iterator, so the import runs only as the caller enumerates, and stopping early skips the older
 * days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;

    private readonly GlobalAppSettings _globalAppSettings;

    public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        // The cast is deferred with the rest of the iterator body, so a timeline of another type
        // throws at the first MoveNext rather than at the call.
        var outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;
        // Read once per enumeration, so every day in one pass uses the same shift.
        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
        // Inclusive and descending: startDate 10 and endDate 12 give days 12, 11 and 10. If
        // startDate is greater than endDate, nothing is yielded.
        for (var date = endDate; date >= startDate; date--)
        {
            // The factory lambdas make new Group and Activity entities bound to this timeline
            // whenever the importer asks for one.
            var events = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                outlookCalendarTimeline.UseCategories, () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift), dayStartShift);
            // Sorting only reorders events within one day. Earlier days come out after it because
            // of the outer loop.
            foreach (var activity in events.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
