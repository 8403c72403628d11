/*
 * Lazily yields a timeline's Google Calendar activities for a range of day numbers, newest first.
 * Each day becomes a separate importer call whose bounds come from that day number and the
 * day-start shift read from app settings. Within a day, events are sorted by end time, latest
 * first. The importer is only called as the consumer advances through the results.
 */
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Activity = Finkit.ManicTime.Plugins.Activities.Activity;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        #region Constructors

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
            _globalAppSettings = globalAppSettings;
        }

        #endregion

        #region Implementation

        #region IActivityFetcher

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // The shift is read once per enumeration, so a settings change during a long
            // enumeration does not alter later days.
            var dayStartShift = _globalAppSettings
                .GetSnapshot()
                .GetDayStartShift();

            // Walks backwards and includes both ends. For example, startDate 10 and endDate 12
            // give days 12, 11 and 10. If startDate is greater than endDate, nothing is yielded.
            for (var date = endDate; date >= startDate; date--)
            {
                // The timeline must be a GoogleCalendarTimeline, or the cast throws on the first
                // day. The factory lambdas let the importer create groups and activities bound to
                // this timeline.
                var events = _googleCalendarImporter.GetEvents(
                    ((GoogleCalendarTimeline)timeline).TimelineKey,
                    () => _timelineEntityFactory.Create<Group>(timeline),
                    () => _timelineEntityFactory.Create<Activity>(timeline),
                    ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                    date.AsStartDateTime(dayStartShift),
                    date.AsEndDateTime(dayStartShift));

                // Days are already in descending order and events are ordered within each day, so
                // the whole sequence runs from latest to earliest.
                foreach (var activity in events.OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }

        #endregion

        #endregion

        #region Fields

        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;
        private readonly GlobalAppSettings _globalAppSettings;

        #endregion
    }
}
