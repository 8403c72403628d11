using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Xunit;
using static ClientPlugins.Tests.TestHost;

namespace ClientPlugins.Tests;

public class ExchangeCalendarTests : IDisposable
{
    private const string Type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
    private readonly TestHost test = new("ClientPlugins.Timelines.ExchangeCalendar");

    public ExchangeCalendarTests() => _ = CalendarServices;

    public void Dispose() => test.Dispose();

    private Timeline TokenTimeline(string token, DateTime validUntilUtc) => test.Timeline(Type, token, new()
    {
        ["AccessToken"] = token,
        ["ValidUntilUtc"] = validUntilUtc.ToString("o"),
        ["SerializedTokenCache"] = Array.Empty<int>(),
    });

    private Timeline TokenTimeline(string token) => TokenTimeline(token, DateTime.UtcNow.AddHours(1));

    private static string[] Names(DayViewResult result) => result.Activities.Select(a => a.DisplayName).ToArray();

    private DayViewResult DayView(Timeline timeline, DateTime from, DateTime to) =>
        new(test.Host.LoadDayView([timeline], from, to).Single());

    private record DayViewResult(PluginHost.DayViewTimelineResult Result)
    {
        public Finkit.ManicTime.Plugins.Activities.Activity[] Activities => Result.Result.Activities;
    }

    [Fact]
    public void PartRegistersEverythingUnderItsTypeName()
    {
        var registry = test.Host.Registry;
        Assert.True(Assert.Single(registry.TimelineTypes).AllowMultipleInstances);
        Assert.IsType<ExchangeCalendarTimeline>(registry.Create(Type, "mine"));
        Assert.IsType<SingleGroupActivity>(registry.Create<Finkit.ManicTime.Plugins.Activities.Activity>(registry.Create(Type, "mine")));
        Assert.IsType<ExchangeCalendarActivityFetcher>(registry.ActivityFetchers[Type]);
        Assert.IsType<ExchangeCalendarDayViewLoader>(registry.DayViewLoaders[Type]);
        var sourceType = registry.SourceTypes[Type];
        Assert.Equal("help/add-exchange-timeline", sourceType.HelpTopic);
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, sourceType.Icon32Path)));
        Assert.Equal("Shows the events of an Office 365 or Exchange calendar.", sourceType.Description);
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[Type]());
    }

    [Fact]
    public void DayViewGivesEachTimelineItsOwnEventsInOneGroup()
    {
        var anna = TokenTimeline("anna-token");
        var ben = TokenTimeline("ben-token");

        var results = test.Host.LoadDayView([anna, ben], Local(14, 0), Local(15, 0));

        Assert.All(results, r => Assert.Null(r.Error));
        var annas = results.Single(r => r.Timeline == anna).Result.Activities;
        Assert.Equal(["Planning at Room 1 [Work]", "Review"], annas.Select(a => a.DisplayName));
        Assert.Equal((Local(14, 8), Local(14, 9, 30)), (annas[0].StartTime, annas[0].EndTime));
        var bens = results.Single(r => r.Timeline == ben).Result.Activities;
        Assert.Equal("Support rota [Support, Rota]", Assert.Single(bens).DisplayName);
        Assert.All(annas.Concat(bens), a => Assert.Equal("Exchange calendar", a.Group.DisplayName));
    }

    [Fact]
    public void FetchGivesTheNewestDayFirst()
    {
        var activities = test.Host.Fetch(TokenTimeline("anna-token"), new DateOnly(2026, 12, 14), new DateOnly(2026, 12, 15));

        Assert.Equal(["Holiday", "Retrospective at Room 2", "Review", "Planning at Room 1 [Work]"], activities.Select(a => a.DisplayName));
    }

    [Fact]
    public void OldUserNameTimelineReadsThroughExchangeWebServices()
    {
        var timeline = test.Timeline(Type, "old", new() { ["Username"] = "anna@example.com", ["Password"] = "YW5uYS1wYXNzd29yZA==" });

        var result = DayView(timeline, Local(14, 0), Local(15, 0));

        Assert.Equal(["Planning at Room 1 [Work]", "Review"], Names(result));
        Assert.Equal((Local(14, 13), Local(14, 14)), (result.Activities[1].StartTime, result.Activities[1].EndTime));

        timeline.Properties["Password"] = "d3Jvbmc=";
        Assert.Null(DayView(timeline, Local(14, 0), Local(15, 0)).Result.Result);
    }

    [Fact]
    public void AllDayItemIsKeptOnlyOnItsOwnDayAndSpansTheRange()
    {
        var timeline = TokenTimeline("anna-token");
        var annaMidnight = new DateTime(2026, 12, 15);

        Assert.DoesNotContain("Holiday", Names(DayView(timeline, annaMidnight.AddDays(-1), annaMidnight)));
        var holiday = DayView(timeline, annaMidnight, annaMidnight.AddDays(1)).Activities.Single(a => a.DisplayName == "Holiday");
        Assert.Equal((annaMidnight, annaMidnight.AddDays(1), false), (holiday.StartTime, holiday.EndTime, holiday.IsActive));
    }

    [Fact]
    public void ItemsAreClippedToTheRangeAndThoseWithoutTimesSkipped()
    {
        var result = DayView(TokenTimeline("anna-token"), Local(14, 9), Local(14, 13, 30));

        Assert.Equal([(Local(14, 9), Local(14, 9, 30)), (Local(14, 13), Local(14, 13, 30))], result.Activities.Select(a => (a.StartTime, a.EndTime)));
        var noEnd = new CalendarItem { Start = new DateTimeTimeZone { DateTime = Local(14, 9) }, End = new DateTimeTimeZone() };
        Assert.Null(CalendarItemService.GetTimes(noEnd, TimeZoneInfo.Local, Local(14, 0), Local(15, 0)));
    }

    [Fact]
    public void TimelineWithNeitherTokenNorPasswordFailsBeforeAnyCall()
    {
        var result = DayView(test.Timeline(Type, "empty"), Local(14, 0), Local(15, 0)).Result;

        Assert.Null(result.Result);
        Assert.Equal("Exchange calendar client is not initialized.", result.Error.Message);
    }

    [Fact]
    public void TokenIsRenewedOnlyWhenItExpiresWithinThreeMinutes()
    {
        var valid = TokenTimeline("anna-token", DateTime.UtcNow.AddMinutes(4));
        Assert.Null(DayView(valid, Local(14, 0), Local(15, 0)).Result.Error);
        Assert.Equal("anna-token", ((ExchangeCalendarTimeline) valid).AccessToken);
        Assert.Empty(test.Host.TimelinesMessageClient.Saved);

        var expiring = TokenTimeline("anna-token", DateTime.UtcNow.AddMinutes(2));
        var result = DayView(expiring, Local(14, 0), Local(15, 0)).Result;
        Assert.Null(result.Result);
        Assert.IsAssignableFrom<Microsoft.Identity.Client.MsalException>(result.Error.GetBaseException());
        Assert.Empty(test.Host.TimelinesMessageClient.Saved);
    }

    [Fact]
    public async Task EditPageLoadsTheTimelineAndShowsAFailedConnectionTest()
    {
        var page = (AddExchangeCalendarSourceTimelineViewModel) test.Host.Registry.AddTimelineViewModelFactories[Type]();
        var timeline = TokenTimeline("anna-token", DateTime.UtcNow.AddMinutes(-5));
        timeline.DisplayName = "Anna at work";
        timeline.UpdateInterval = TimeSpan.FromMinutes(15);
        page.State.EditedTimeline = timeline;

        page.OnViewLoaded(false);
        for (var i = 0; i < 100 && !page.ConnectionStatusVisible; i++)
            await Task.Delay(100);

        Assert.Equal(("Anna at work", "900"), (page.Title, page.UpdateInterval));
        Assert.True(page.ConnectionStatusVisible);
        Assert.False(page.IsAuthSuccess);
        Assert.NotNull(page.Error);
    }
}
