using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace ClientPlugins.Tests;

public class OutlookCalendarTests
{
    private const string Part = "ClientPlugins.Timelines.OutlookCalendar";

    [Fact]
    public void SetupTimelineRegistersTheTimelineTypeDataSourceAndSettingsPage()
    {
        using var test = new TestHost(Part);
        var registry = test.Host.Registry;

        Assert.Equal(OutlookCalendarPlugin.TimelineTypeName, Assert.Single(registry.TimelineTypes).Name);
        Assert.IsType<OutlookCalendarTimeline>(registry.TimelineTemplates[OutlookCalendarPlugin.SourceTypeName]);
        Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[OutlookCalendarPlugin.SourceTypeName]);
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[OutlookCalendarPlugin.SourceTypeName]);
        Assert.Equal("Outlook calendar", registry.SourcePages[OutlookCalendarPlugin.SourceTypeName].Name);
    }

    [Fact]
    public void DayViewReportsEachTimelineAloneWithItsError()
    {
        using var test = new TestHost(Part);
        var first = test.Timeline(OutlookCalendarPlugin.TimelineTypeName, "first");
        var second = test.Timeline(OutlookCalendarPlugin.TimelineTypeName, "second");

        var results = test.Host.LoadDayView([first, second], new DateTime(2026, 12, 14), new DateTime(2026, 12, 15));

        Assert.Equal([first, second], results.Select(r => r.Timeline));
        // No Outlook runs here: the running-object look-up fails, and so does starting one by its ProgID.
        Assert.All(results, r => Assert.Null(r.Result));
        Assert.All(results, r => Assert.IsType<ArgumentNullException>(r.Error));
    }

    [Fact]
    public void CategoryGroupsTakeTheFirstKnownCategoryElseTheDefault()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Work" }, new Group { DisplayName = "Home" } };
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var defaultGroup = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(defaultGroup);
        Assert.Equal("Home", groups.GetGroup("Home, Work").DisplayName);
        Assert.Same(defaultGroup, groups.GetGroup("Unknown, Work"));
        Assert.Same(defaultGroup, groups.GetGroup(""));
        Assert.Same(defaultGroup, groups.GetGroup(null));

        var nextDefault = new Group { DisplayName = "Other calendar" };
        groups.SetDefaultGroup(nextDefault);
        Assert.DoesNotContain(defaultGroup, groups);
        Assert.Same(nextDefault, groups.GetGroup("Calendar"));
    }

    [Fact]
    public void CategoryColourIndexesOutsideZeroToTwentyFiveThrow()
    {
        Assert.Equal(unchecked((int) 0xFF858585), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(unchecked((int) 0xFFD17037), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}
