// The example host's start: one job per command, printing what comes back.
using System.Globalization;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using PluginHost;

var options = new Dictionary<string, string>();
var arguments = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--") && i + 1 < args.Length)
        options[args[i][2..]] = args[++i];
    else
        arguments.Add(args[i]);
}
if (arguments.Count == 0)
{
    Console.Error.WriteLine("""
        usage: PluginHost [--content DIR] [--data DIR] [--day-start HH:MM] [--jump-lists on|off] COMMAND
          list                               what each part registered
          dayview TIMELINES.json FROM TO     each timeline's activities from FROM to TO (local times)
          fetch TIMELINES.json FIRST LAST    each timeline's activities of the days FIRST..LAST, as the fetchers give them
          title                              reads "process<TAB>window title" lines and prints each window's document
        """);
    return 2;
}

var settings = new GlobalAppSettings(Path.GetFullPath(options.GetValueOrDefault("data", "data")),
    TimeSpan.Parse(options.GetValueOrDefault("day-start", "00:00"), CultureInfo.InvariantCulture));
settings.Set("#LocalSettings/JumpListIntegration/IsEnabled", (bool?) (options.GetValueOrDefault("jump-lists", "off") == "on"));
using var host = new Host(settings, Path.GetFullPath(options.GetValueOrDefault("content", "content")));
foreach (var part in Host.PartNames)
{
    try
    {
        host.LoadPart(part);
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"{part} did not load: {(ex.InnerException ?? ex).Message}");
    }
}

switch (arguments[0])
{
    case "list":
        var registry = host.Registry;
        foreach (var type in registry.TimelineTypes)
            Console.WriteLine($"timeline type: {type.Name} ({type.GetDefaultDisplayName()})");
        foreach (var name in registry.TimelineFactories.Keys.Union(registry.TimelineTemplates.Keys))
            Console.WriteLine($"timeline: {name}");
        foreach (var (name, factories) in registry.EntityFactories)
            Console.WriteLine($"entity factories: {name} ({string.Join(", ", factories.Select(f => f.Create().GetType().Name))})");
        foreach (var (name, loader) in registry.DayViewLoaders)
            Console.WriteLine($"day-view loader: {name} ({loader.GetType().Name})");
        foreach (var (name, fetcher) in registry.ActivityFetchers)
            Console.WriteLine($"activity fetcher: {name} ({fetcher.GetType().Name})");
        foreach (var source in registry.SourceTypes.Values)
            Console.WriteLine($"source type: {source.Name} ({source.GetDisplayName()}; help {source.HelpTopic}; icon {source.Icon32Path}; {source.Description})");
        foreach (var name in registry.AddTimelineViewModelFactories.Keys)
            Console.WriteLine($"add-timeline page: {name}");
        foreach (var page in registry.SourcePages.Values)
            Console.WriteLine($"settings page: {page.Id} ({page.Name})");
        foreach (var (name, notes) in registry.Notes)
            Console.WriteLine($"{name}: {string.Join("; ", notes)}");
        foreach (var retriever in host.DocumentRetreivers)
            Console.WriteLine($"document retriever: {retriever.GetType().Name}");
        break;
    case "dayview":
        foreach (var result in host.LoadDayView(host.ReadTimelines(arguments[1]), DateTime.Parse(arguments[2], CultureInfo.InvariantCulture), DateTime.Parse(arguments[3], CultureInfo.InvariantCulture)))
        {
            Console.WriteLine($"{result.Timeline.DisplayName}:");
            if (result.Error != null)
                Console.WriteLine($"  error: {result.Error.GetType().Name}: {result.Error.Message}");
            Print(result.Result?.Activities ?? []);
        }
        break;
    case "fetch":
        foreach (var timeline in host.ReadTimelines(arguments[1]))
        {
            Console.WriteLine($"{timeline.DisplayName}:");
            try
            {
                Print(host.Fetch(timeline, DateOnly.Parse(arguments[2], CultureInfo.InvariantCulture), DateOnly.Parse(arguments[3], CultureInfo.InvariantCulture)));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  error: {ex.GetType().Name}: {ex.Message}");
            }
        }
        break;
    case "title":
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var parts = line.Split('\t', 2);
            Console.WriteLine(host.GetDocument(parts[0], parts.Length > 1 ? parts[1] : "") ?? "(no document)");
        }
        break;
    default:
        Console.Error.WriteLine($"unknown command {arguments[0]}");
        return 2;
}
return 0;

static void Print(IEnumerable<Activity> activities)
{
    foreach (var activity in activities)
        Console.WriteLine($"  {activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm}  {activity.DisplayName}  [{activity.Group?.DisplayName}]{(activity.IsActive ? "" : " (inactive)")}");
}
