/*
 * Loads Google Calendar events for day-view timelines on a background work item and reports each
 * timeline to the callback as soon as it is done. Each timeline gets its own importer call over
 * the same local time range, and its events are wrapped in a result with no folders. A failure on
 * one timeline reports a null result and the exception for that timeline only, and the loop moves
 * on to the next one. BeginLoad returns before any loading happens, and the callback runs on the
 * worker thread once or more per timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        #region Constructors

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        #endregion

        #region Implementation

        #region IDayViewLoader

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // Work is queued, so callers must not expect results when BeginLoad returns.
            ThreadHelper.QueueUserWorkItem(delegate {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // A single-entry dictionary is built so each timeline is delivered
                            // separately rather than after all have loaded. The cast requires
                            // every key to be a GoogleCalendarTimeline.
                            var result = new[] { timeline }.ToDictionary(a => a, a => {
                                var calendarEvents = _googleCalendarImporter.GetEvents(
                                    ((GoogleCalendarTimeline)a).TimelineKey,
                                    () => _timelineEntityFactory.Create<Group>(a),
                                    () => _timelineEntityFactory.Create<Activity>(a),
                                    ((GoogleCalendarTimeline)a).CalendarsToShow, fromLocalTime, toLocalTime);

                                // Only events are supplied; the folder list is empty and the last
                                // argument is null.
                                return new DayViewLoadResult(calendarEvents, new Folder[0], null);
                            });

                            onLoadComplete(result, null);
                        }
                        catch (Exception ex)
                        {
                            // This also catches an exception thrown by the success callback above,
                            // so that timeline then gets a second call, with a null result.
                            onLoadComplete(
                                new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached only by exceptions outside the per-timeline try, such as one thrown
                    // by the callback inside the inner catch. It reports a null result for every
                    // timeline, including ones already delivered.
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });
        }

        #endregion

        #endregion

        #region Fields

        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        #endregion
    }
}
