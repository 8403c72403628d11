using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Common.Languages;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Common.Web;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Tags;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.OfflineData;
using Oblatix.ManicTime.Shared.Services;
using Oblatix.ManicTime.Shared.Time;
using ManicTime.Office365Calendar.Framework.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Lists calendar activities for a timeline between two dates by comparing the lists taken at both
/// bounds.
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
        DayStartShift dayShift = new DayStartShift(_globalAppSettings.DayStartShiftHours, _globalAppSettings.DayStartShiftMinutes);
        Func<Group> groups = () => _timelineEntityFactory.Create<Group>(timeline);
        Func<Activity> activities = () => _timelineEntityFactory.Create<Activity>(timeline);
        var activitiesOnStart = _ipe.StartListedActivities(groups, "", activities, startDate);
        // The end bound is pushed forward by the day start shift, so a day that starts late still
        // includes its last shifted hours.
        var activitiesOnEnd = _ipe.EndListedActivities(groups, "", activities, endDate + dayShift.DurationSeconds);

        // Activities listed at the start date are removed from those listed at the end, so only
        // the difference within the range is returned, ordered by end time. Except relies on the
        // equality the Activity type defines.
        foreach (var activity in activitiesOnEnd.Except(activitiesOnStart).OrderBy(a => a.EndTime))
        {
            yield return activity;
        }
    }
}
