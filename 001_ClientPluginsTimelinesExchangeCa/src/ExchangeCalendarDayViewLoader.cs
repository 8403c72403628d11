using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common.Caching;
using Oblatix.ManicTime.Common.Helpers;
using Oblatix.ManicTime.Common.Languages;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Tags;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.ActivityData;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.OfflineData;
using Oblatix.ManicTime.Shared.Services;
using Oblatix.ManicTime.Shared.Time;
using ManicTime.Office365Calendar.Framework.Constants;
using ManicTime.Office365Calendar.Framework.Helpers;
using ManicTime.Office365Calendar.Framework.Helpers.Event;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalendarService;
    private readonly IPE _ipe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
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


    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // Loading runs on a worker thread, so onLoadComplete is called off the calling thread,
        // exactly once on each path out of the loop.
        ThreadHelper.QueueUserWorkItem(delegate
        {
            // With no timelines the loop body never runs and onLoadComplete is never called.
            foreach (var timeline in timelinesWithTimestamps.Keys)
            {
                Activity[] activities;
                activities = [];

                try
                {
                    Func<Group> groups = () => _timelineEntityFactory.Create<Group>(timeline);
                    Func<Activity> activities2 = () => _timelineEntityFactory.Create<Activity>(timeline);
                    var wouldUpdateWithLastSync = _ipe.WouldUpdateWithLastSync(groups, activities2);

                    // When an update with the last sync is pending, the exact range is used;
                    // otherwise the end is widened to the end of its day.
                    activities =
                        wouldUpdateWithLastSync
                            ? _ipe.GetListedActivities(groups, activities2, fromLocalTime.ToUni(), toLocalTime.ToUni(),
                                "", false)
                            : _ipe.GetListedActivities(groups, activities2, fromLocalTime.ToUni(),
                                toLocalTime.ToUni().ToEndOfDayTime(), "", false);
                }
                catch (CommunicationException)
                {
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary<Timeline, Timeline, DayViewLoadResult>(a => a,
                            _ => null), null);
                    return;
                }
                catch (IOException)
                {
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary<Timeline, Timeline, DayViewLoadResult>(a => a,
                            _ => null), null);
                    return;
                }
                catch (Exception exception)
                {
                    // Any other failure is passed to the callback with a null result map.
                    onLoadComplete(null, exception);
                    return;
                }

                // Every timeline receives the same activity array, taken from the first key only,
                // because the loop breaks right after this call.
                onLoadComplete(
                    timelinesWithTimestamps.Keys.ToDictionary((Timeline a) => a,
                        _ => new DayViewLoadResult(activities, new Folder[0], null)), null);
                break;
            }
        });
    }
}
