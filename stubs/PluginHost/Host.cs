// The example host's part: loads plug-in parts as the host program does and runs their jobs.
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.TimelineVisuals;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace PluginHost;

public record DayViewTimelineResult(Timeline Timeline, DayViewLoadResult Result, Exception Error);

public class Host : IDisposable
{
    public static readonly string[] PartNames =
    [
        "ClientPlugins.Timelines.ExchangeCalendar",
        "ClientPlugins.Timelines.GoogleCalendar",
        "ClientPlugins.Timelines.OutlookCalendar",
        "Plugins.CustomTitle",
    ];

    private readonly string contentRoot;
    private readonly List<object> plugins = new();

    public Host(GlobalAppSettings settings, string contentRoot)
    {
        Settings = settings;
        this.contentRoot = contentRoot;
    }

    public GlobalAppSettings Settings { get; }
    public HostRegistry Registry { get; } = new();
    public TimelinesMessageClient TimelinesMessageClient { get; } = new();
    public List<IDocumentRetreiver> DocumentRetreivers { get; } = new();

    /// <summary>Runs the part's configurators, creates its [Plugin] classes and calls their [Plugin] methods.</summary>
    public void LoadPart(string partName)
    {
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, partName + ".dll"));
        var contentDir = Path.Combine(contentRoot, partName);
        Directory.CreateDirectory(contentDir);
        var context = new PluginContext(new PluginSpec(assembly), Path.GetDirectoryName(assembly.Location), contentDir);

        var services = new ServiceCollection();
        services.AddSingleton(Settings);
        services.AddSingleton(Registry);
        services.AddSingleton<ITimelineTypeRegistry>(Registry);
        services.AddSingleton<ISourceTypeRegistry>(Registry);
        services.AddSingleton<ITimelineFactory>(Registry);
        services.AddSingleton<ITimelineEntityFactory>(Registry);
        services.AddSingleton<ITranslator>(new Translator());
        services.AddSingleton<ITimelineTypeBuilder>(new TimelineTypeBuilder(Registry));
        services.AddSingleton(TimelinesMessageClient);
        services.AddSingleton<IPE>(new StoredPasswords());
        services.AddSingleton(context);
        // The WPF views do not load here; every other type does.
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            types = ex.Types.Where(t => t != null).ToArray();
        }
        foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var constructor = type.GetConstructors().Single();
            var configurator = (IServiceConfigurator) constructor.Invoke(constructor.GetParameters().Select(_ => (object) context).ToArray());
            configurator.ConfigureServices(services);
        }
        var provider = services.BuildServiceProvider();

        var typesBefore = Registry.TimelineTemplates.Keys.ToHashSet();
        foreach (var type in types.Where(t => t.IsDefined(typeof(PluginAttribute))))
        {
            var constructor = type.GetConstructors().Single();
            var plugin = constructor.Invoke(Resolve(constructor.GetParameters(), provider));
            plugins.Add(plugin);
            foreach (var method in type.GetMethods().Where(m => m.IsDefined(typeof(PluginAttribute))))
                method.Invoke(plugin, Resolve(method.GetParameters(), provider));
        }
        foreach (var timeline in RegisterWithDi.TakeRegistered())
            Registry.RegisterTimelineTemplate(timeline);

        // A part that registers a timeline without its loader and fetcher has them only in its own container.
        var loader = services.Where(d => typeof(IDayViewLoader).IsAssignableFrom(d.ServiceType))
            .Select(d => (IDayViewLoader) provider.GetService(d.ServiceType)).FirstOrDefault();
        var fetcher = services.Where(d => typeof(IActivityFetcher).IsAssignableFrom(d.ServiceType))
            .Select(d => (IActivityFetcher) provider.GetService(d.ServiceType)).FirstOrDefault();
        foreach (var typeName in Registry.TimelineTemplates.Keys.Except(typesBefore))
        {
            if (loader != null)
                Registry.DayViewLoaders.TryAdd(typeName, loader);
            if (fetcher != null)
                Registry.ActivityFetchers.TryAdd(typeName, fetcher);
        }
        DocumentRetreivers.AddRange(provider.GetServices<IDocumentRetreiver>());
    }

    private static object[] Resolve(ParameterInfo[] parameters, IServiceProvider provider) =>
        parameters.Select(p => p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
            ? typeof(Host).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(p.ParameterType.GetGenericArguments()[0]).Invoke(null, [provider])
            : provider.GetRequiredService(p.ParameterType)).ToArray();

    private static Func<T> Factory<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();

    /// <summary>Timelines described in a JSON file: [{"type": …, "name": …, "properties": {…}}].</summary>
    public List<Timeline> ReadTimelines(string path)
    {
        var timelines = new List<Timeline>();
        foreach (var description in JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateArray())
        {
            var timeline = Registry.Create(description.GetProperty("type").GetString(),
                description.TryGetProperty("name", out var name) ? name.GetString() : null);
            if (description.TryGetProperty("properties", out var properties))
                foreach (var property in properties.EnumerateObject())
                    timeline.Properties[property.Name] = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString(),
                        JsonValueKind.True or JsonValueKind.False => property.Value.GetBoolean(),
                        JsonValueKind.Number when property.Value.TryGetInt32(out var number) => number,
                        _ => property.Value.Clone()
                    };
            timelines.Add(timeline);
        }
        return timelines;
    }

    /// <summary>Asks each timeline type's day-view loader, and waits until every timeline is reported.</summary>
    public List<DayViewTimelineResult> LoadDayView(IEnumerable<Timeline> timelines, DateTime from, DateTime to)
    {
        var results = new List<DayViewTimelineResult>();
        foreach (var group in timelines.GroupBy(t => t.SourceTypeName))
        {
            if (!Registry.DayViewLoaders.TryGetValue(group.Key, out var loader))
            {
                results.AddRange(group.Select(t => new DayViewTimelineResult(t, null, new InvalidOperationException($"No day-view loader for {group.Key}."))));
                continue;
            }
            var pending = group.ToHashSet();
            using var done = new ManualResetEventSlim();
            loader.BeginLoad(group.ToDictionary(t => t, t => (object) t.Timestamp), from, to, (loaded, error) =>
            {
                lock (results)
                {
                    foreach (var timeline in ((IEnumerable<Timeline>) loaded?.Keys ?? pending).Where(pending.Contains).ToArray())
                    {
                        results.Add(new DayViewTimelineResult(timeline, loaded?[timeline], error));
                        pending.Remove(timeline);
                    }
                    if (pending.Count == 0)
                        done.Set();
                }
            });
            if (!done.Wait(TimeSpan.FromSeconds(100)))
                throw new TimeoutException($"The {group.Key} day-view loader did not report every timeline.");
        }
        return results;
    }

    public List<Activity> Fetch(Timeline timeline, DateOnly firstDay, DateOnly lastDay)
    {
        if (!Registry.ActivityFetchers.TryGetValue(timeline.SourceTypeName, out var fetcher))
            throw new InvalidOperationException($"No activity fetcher for {timeline.SourceTypeName}.");
        return fetcher.Enumerate(timeline, firstDay.DayNumber, lastDay.DayNumber, "", DefaultNodeBehavior.IncludeAll).ToList();
    }

    /// <summary>The first document retriever's answer for the active window.</summary>
    public string GetDocument(string processName, string windowTitle) =>
        DocumentRetreivers.Select(r => r.GetDocument(processName, windowTitle)).FirstOrDefault(d => d != null);

    public void Dispose()
    {
        foreach (var plugin in plugins.OfType<IDisposable>())
            plugin.Dispose();
    }
}
