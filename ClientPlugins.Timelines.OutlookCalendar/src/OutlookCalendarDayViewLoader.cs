/*
 * Loads Outlook calendar events for a day view on a background work item and reports each timeline
 * on its own through the callback. Each timeline gets one callback with a single-entry dictionary,
 * holding either its events or a null result together with the exception. If an error escapes the
 * per-timeline handling, every timeline is reported with a null result in one last callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;

    private readonly GlobalAppSettings _globalAppSettings;

    public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(
        Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // BeginLoad returns at once, and onLoadComplete runs on the worker thread rather than on
        // the caller's.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // A failure here is caught per timeline, so the remaining timelines still
                    // load.
                    try
                    {
                        var outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;
                        // The whole fromLocalTime to toLocalTime span is imported in one call. The
                        // day-start shift snapshot is read again for each timeline.
                        var events = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                            outlookCalendarTimeline.UseCategories, () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                            () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), fromLocalTime, toLocalTime,
                            _globalAppSettings.GetSnapshot().GetDayStartShift());

                        // The result carries the events, an empty folder array and null as its
                        // third argument.
                        onLoadComplete(new[] {timeline}.ToDictionary(
                            a => a,
                            t => new DayViewLoadResult(events, new Folder[0], null)), null);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                        // The failing timeline is still reported, with a null result, so the
                        // caller sees the error.
                        onLoadComplete(new[] {timeline}.ToDictionary(
                            a => a,
                            t => (DayViewLoadResult) null), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                // Every key is reported as null, including timelines that an earlier callback may
                // already have reported.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a,
                    t => (DayViewLoadResult) null), ex);
            }
        });
    }
}
