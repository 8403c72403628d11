/*
 * Registers the Google Calendar timeline type with the host when the plugin is constructed. It
 * builds a timeline type holding one single-group activity kind, registers the timeline, and links
 * the add-timeline page factory to the same type name.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";

    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string NameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ISourceTypeRegistry sourceTypeRegistry,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel)
    {
        // Labels are translated once here, when the plugin is constructed.
        var singleGroupLabelName = translator.GetTranslation("ManicTime.Plugin.Common.Group");
        var groupName = translator.GetTranslation("ManicTime.Plugin.SingleGroup.Name");
        var name = translator.GetTranslation(NameTranslationKey);
        var timelineType = new TimelineType(
            new ActivityType(GoogleCalendarTimeline.SupportedActivityTypeNames.SingleGroup,
                () => new SingleGroupActivity(),
                new ActivityTypeUi(),
                new GroupType(1, singleGroupLabelName, new GroupTypeUi(groupName))));
        // The display-name callback gives each timeline its timeline type's default name.
        RegisterWithDi.RegisterTimeline(new GoogleCalendarTimeline(timelineType, TimelineTypeName, name,
            t => t.TimelineType.GetDefaultDisplayName()));
        // Keying the factory by TimelineTypeName ties the add page to the timeline registered
        // above.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
    }
}
