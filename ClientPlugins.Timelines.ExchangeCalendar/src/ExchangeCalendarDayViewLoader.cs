/*
 * Loads calendar events as day-view activities for a set of timelines over a local time range, on
 * a worker thread. For each timeline it may first seed the shared credentials, then asks
 * ExchangeCalendarImporter.GetEvents for that timeline's activities, passing factories that create
 * groups and activities bound to the timeline, the calendar service, the decrypt function and the
 * current day start shift. Results are reported through the callback one timeline at a time.
 * Communication or I/O failures report every timeline with a null result, other exceptions report
 * only the exception, and each of these stops the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;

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
        // Loading runs on a worker thread, so onLoadComplete is called off the calling thread:
        // once for each loaded timeline, and once more on the failure that ends the loop.
        ThreadHelper.QueueUserWorkItem(delegate
        {
            foreach (var timeline in timelinesWithTimestamps.Keys)
            {
                // Starts empty so the variable is assigned before the try; it is only reported
                // after GetEvents succeeds.
                Activity[] activities = [];

                try
                {
                    // A timeline of any other type throws InvalidCastException here, which falls
                    // to the general catch and is reported as an error.
                    var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
                    // A timeline with a stored token seeds the shared credentials, as the add/edit
                    // page does; a user-name timeline goes to the legacy API without them.
                    if (exchangeCalendarTimeline.AccessToken != null)
                        _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);

                    activities = ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline,
                        () => _timelineEntityFactory.Create<Group>(timeline),
                        () => _timelineEntityFactory.Create<Activity>(timeline),
                        fromLocalTime, toLocalTime, _office365CalendarService, _ipe.Decrypt,
                        _globalAppSettings.GetSnapshot().GetDayStartShift());
                }
                catch (CommunicationException)
                {
                    // A communication failure is not passed on as an error: every requested
                    // timeline, including ones already reported, maps to a null result. With three
                    // timelines and a failure on the second, the first callback carries timeline
                    // one's activities and the second maps all three to null.
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary<Timeline, Timeline, DayViewLoadResult>(a => a,
                            _ => null), null);
                    return;
                }
                catch (IOException)
                {
                    // An I/O failure is handled the same way as a communication failure.
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary<Timeline, Timeline, DayViewLoadResult>(a => a,
                            _ => null), null);
                    return;
                }
                catch (Exception exception)
                {
                    // Any other exception is reported with no results, and the remaining timelines
                    // are not loaded.
                    onLoadComplete(null, exception);
                    return;
                }

                // Each timeline is reported with its own activities, one callback per timeline.
                onLoadComplete(
                    new[] { timeline }.ToDictionary((Timeline a) => a,
                        _ => new DayViewLoadResult(activities, new Folder[0], null)), null);
            }
        });
    }
}
