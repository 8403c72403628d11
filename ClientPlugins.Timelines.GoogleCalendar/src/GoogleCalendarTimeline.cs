using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// All settings are kept in the Properties dictionary, so they persist with the timeline. A
/// missing key returns the type's default.
/// </summary>
public class GoogleCalendarTimeline : Timeline
{
    public static class SupportedActivityTypeNames
    {
        public const string SingleGroup = "ManicTime/SingleGroup";
    }

    // Key of the stored Google sign-in in the plug-in's data store
    public string TimelineKey
    {
        get => GetPropertyValueOrDefault<string>("TimelineKey");
        set => Properties["TimelineKey"] = value;
    }

    // Ids of the calendars shown on the timeline
    public string[] CalendarsToShow
    {
        get => GetPropertyValueOrDefault<string[]>("CalendarsToShow");
        set => Properties["CalendarsToShow"] = value;
    }

    public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
