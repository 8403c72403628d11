using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClientPlugins.Tests;

/// <summary>A host with the named parts loaded, in folders of its own that go with it.</summary>
public sealed class TestHost : IDisposable
{
    public TestHost(params string[] parts)
    {
        Directory.CreateDirectory(Root);
        Settings = new GlobalAppSettings(Path.Combine(Root, "data"), TimeSpan.Zero);
        Host = new PluginHost.Host(Settings, Path.Combine(Root, "content"));
        foreach (var part in parts)
            Host.LoadPart(part);
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"));
    public GlobalAppSettings Settings { get; }
    public PluginHost.Host Host { get; }

    public Timeline Timeline(string type, string name, Dictionary<string, object> properties = null)
    {
        var timeline = Host.Registry.Create(type, name);
        foreach (var (key, value) in properties ?? new())
            timeline.Properties[key] = value;
        return timeline;
    }

    /// <summary>The calendar services' stand-in on the README's example data, with the address settings pointing at it.</summary>
    public static readonly CalendarServer.CalendarServer CalendarServices = StartCalendarServer();

    private static CalendarServer.CalendarServer StartCalendarServer()
    {
        var server = new CalendarServer.CalendarServer(Path.Combine(AppContext.BaseDirectory, "calendar-data.json"));
        server.SetAddressSettings();
        Environment.SetEnvironmentVariable("GOOGLE_CLIENT_SECRETS", Path.Combine(AppContext.BaseDirectory, "client_secrets.json"));
        return server;
    }

    public static DateTime Local(int day, int hour, int minute = 0) =>
        new DateTimeOffset(2026, 12, day, hour, minute, 0, TimeSpan.Zero).LocalDateTime;

    public void Dispose()
    {
        Host.Dispose();
        Directory.Delete(Root, true);
    }
}
