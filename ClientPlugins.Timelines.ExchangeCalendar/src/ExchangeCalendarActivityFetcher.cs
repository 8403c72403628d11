using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Lists a timeline's calendar events as activities for a range of day numbers, one day at a time,
/// newest day first.
/// </summary>
public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalendarService;
    private readonly IPE _ipe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365CalendarService office365CalenderService,
        IPE iIpe,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
        _credentials = credentials;
        _office365CalendarService = office365CalenderService;
        _ipe = iIpe;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
        // Read once per enumeration, so every day in the range uses the same day start shift.
        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
        // A timeline with a stored token seeds the shared credentials, as the day-view loader does.
        if (exchangeCalendarTimeline.AccessToken != null)
            _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);

        // Walks days from endDate down to startDate so the newest day is produced first.
        for (var date = endDate; date >= startDate; date--)
        {
            var events = ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline,
                () => _timelineEntityFactory.Create<Group>(timeline),
                () => _timelineEntityFactory.Create<Activity>(timeline),
                date.AsStartDateTime(dayStartShift), date.AsEndDateTime(dayStartShift),
                _office365CalendarService, _ipe.Decrypt, dayStartShift);
            // Ordering by end time descending sorts within the day, keeping the newest-first order.
            foreach (var activity in events.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
