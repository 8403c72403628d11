using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Xunit;
using static ClientPlugins.Tests.TestHost;

namespace ClientPlugins.Tests;

public class GoogleCalendarTests : IDisposable
{
    private const string Part = "ClientPlugins.Timelines.GoogleCalendar";
    private const string Type = GoogleCalendarPlugin.TimelineTypeName;
    private readonly TestHost test;

    public GoogleCalendarTests()
    {
        _ = CalendarServices;
        test = new TestHost(Part);
        StoreSignIn("signed-in", "google-token");
    }

    public void Dispose() => test.Dispose();

    /// <summary>The user's stored sign-in, as the Google library keeps it in the part's content folder.</summary>
    private void StoreSignIn(string timelineKey, string accessToken) =>
        File.WriteAllText(Path.Combine(test.Root, "content", Part, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + timelineKey),
            $$"""{"access_token": "{{accessToken}}", "token_type": "Bearer", "expires_in": 3600, "IssuedUtc": "{{DateTime.UtcNow:o}}"}""");

    private Timeline Timeline(params string[] calendars) =>
        test.Timeline(Type, "calendars", new() { ["TimelineKey"] = "signed-in", ["CalendarsToShow"] = calendars });

    [Fact]
    public void PartRegistersItsTimelineLoaderFetcherAndAddPage()
    {
        var registry = test.Host.Registry;
        Assert.IsType<GoogleCalendarTimeline>(registry.Create(Type, "mine"));
        Assert.IsType<SingleGroupActivity>(registry.Create<Finkit.ManicTime.Plugins.Activities.Activity>(registry.Create(Type, "mine")));
        Assert.IsType<GoogleCalendarDayViewLoader>(registry.DayViewLoaders[Type]);
        Assert.IsType<GoogleCalendarActivityFetcher>(registry.ActivityFetchers[Type]);
        Assert.IsType<AddGoogleCalendarTimelineViewModel>(registry.AddTimelineViewModelFactories[Type]());
    }

    [Fact]
    public void DayViewGivesAGroupPerCalendarWithoutAllDayEventsClippedToTheRange()
    {
        var result = test.Host.LoadDayView([Timeline("work@example.com", "home@example.com")], Local(14, 0), Local(15, 0)).Single();

        Assert.Null(result.Error);
        var activities = result.Result.Activities;
        Assert.Equal(["Stand-up [Room 1]", "Night shift", "Dentist"], activities.Select(a => a.DisplayName));
        Assert.Equal((Local(14, 22), Local(15, 0)), (activities[1].StartTime, activities[1].EndTime));
        Assert.Equal([("Work", ColorHelper.ToArgb("#ac725e")), ("Home", ColorHelper.ToArgb("#16a765"))],
            activities.Select(a => a.Group).Distinct().Select(g => (g.DisplayName, g.Color)));
    }

    [Fact]
    public void FetchGivesTheNewestDayFirst()
    {
        var activities = test.Host.Fetch(Timeline("work@example.com", "home@example.com"), new DateOnly(2026, 12, 14), new DateOnly(2026, 12, 15));

        Assert.Equal(["Football", "Night shift", "Night shift", "Dentist", "Stand-up [Room 1]"], activities.Select(a => a.DisplayName));
    }

    [Fact]
    public void RefusedCalendarIsReportedAloneWhileTheNextTimelineLoads()
    {
        var refused = Timeline("unknown@example.com");
        var next = Timeline("home@example.com");

        var results = test.Host.LoadDayView([refused, next], Local(14, 0), Local(15, 0));

        Assert.Null(results.Single(r => r.Timeline == refused).Result);
        Assert.IsType<Google.GoogleApiException>(results.Single(r => r.Timeline == refused).Error.GetBaseException());
        Assert.Equal("Dentist", Assert.Single(results.Single(r => r.Timeline == next).Result.Activities).DisplayName);
    }

    [Fact]
    public void BrokenClientSecretsFileStopsThePartWithItsMessage()
    {
        var secrets = Environment.GetEnvironmentVariable("GOOGLE_CLIENT_SECRETS");
        var broken = Path.Combine(test.Root, "broken.json");
        File.WriteAllText(broken, """{"installed": {"client_id": """);
        Environment.SetEnvironmentVariable("GOOGLE_CLIENT_SECRETS", broken);
        try
        {
            var error = Assert.Throws<Exception>(() => test.Host.LoadPart(Part));
            Assert.StartsWith("The Google client secrets file is missing or invalid.", error.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GOOGLE_CLIENT_SECRETS", secrets);
        }
    }

    [Fact]
    public async Task EditPageShowsARefusedSignInAsItsError()
    {
        StoreSignIn("refused", "revoked-token");
        var page = (AddGoogleCalendarTimelineViewModel) test.Host.Registry.AddTimelineViewModelFactories[Type]();
        page.State.EditedTimeline = test.Timeline(Type, "calendars", new() { ["TimelineKey"] = "refused" });

        page.OnViewLoaded(false);
        for (var i = 0; i < 100 && page.Error == null; i++)
            await Task.Delay(100);

        Assert.IsType<Google.GoogleApiException>(page.Error);
        Assert.False(page.ConnectionSuccessful);
    }
}
