/*
 * Registers the Outlook calendar timeline type with the host and wires up how it is shown and set
 * up. It builds an OutlookCalendarTimeline, attaches its data source, clustering, blurb and two
 * filters, then adds a category with a data visual. Last it adds the source page that hosts the
 * calendar selection view. The plugin translator is created midway because every step after it
 * needs translated labels.
 */
using System.Reflection;
using Finkit.ManicTime.Client.TimelineVisuals;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Common;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Timelines.Sources;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    using Finkit.ManicTime.Plugins;

    public partial class OutlookCalendarPlugin
    {
        [Plugin]
        public void SetupTimeline(ITimelineTypeBuilder builder)
        {
            var timelineType = builder.AddTimelineType(TimelineTypeName, TimelineTypeName);
            // The timeline's default display name comes from its type, not from any per-timeline
            // value.
            var timeline = new OutlookCalendarTimeline(timelineType, SourceTypeName, TimelineTypeName, t =>
            {
                return t.TimelineType.GetDefaultDisplayName();
            });             
            builder.AddTimelineDataSource(timeline, () => new SingleGroupActivity());
            builder.SetClusterMethodToIntervalGap(timeline);
            builder.AddBlurbSection(timeline);
            builder.AddFilterForActivityName(timeline, "Activity", arg => arg.TranslateName);
            
            // FullName can be null, so the plugin's name is used as the translator key instead.
            var translator = builder.CreatePluginTranslator(typeof(OutlookCalendarPlugin).Assembly.FullName ?? "OutlookCalendarPlugin");
            
            // The group filter uses the two filter spec ids from the model item and labels each
            // group by its DisplayName.
            builder.AddFilterForGroupName(timeline, translator.GetTranslation(Name), OutlookCalendarModelItem.ShowInTimelineItemsFilterSpecId, OutlookCalendarModelItem.ShowInTimelineItemsListFilterSpecId, (a) => a.DisplayName);
           
            var category = builder.AddTimelineCategoryForTagGroupName(timeline, translator.GetTranslation(Name));

            builder.AddDataVisual(category);

            
            builder.AddTimelineSourcePage(new TimelineSource(
                SourceTypeName,
                translator.GetTranslation(Name),
                (a) =>
                {
                    // A new selection view is built each time the host asks for the page, so no
                    // view is shared between pages.
                    return new PluginTimelineSettingsPage(a, new AddOutlookCalendarSourceTimelineView(), translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Functionality.Setup"));
                }));
        }
    }
}
