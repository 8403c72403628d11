// Stand-in for the host program's registries: what the parts register, kept so the host can list and use it.
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Sources;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ISourceTypeRegistry
    {
        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);

        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);

        void RegisterSourceType(SourceType sourceType);

        void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
    }

    public class SourceType
    {
        private Func<string> getDescription;

        public SourceType(string name, Func<string> getDisplayName, int order)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Order = order;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int Order { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public string Description => getDescription?.Invoke();

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> description)
        {
            getDescription = description;
            return this;
        }
    }
}

namespace Finkit.ManicTime.Client.TimelineVisuals
{
    /// <summary>The host's way for a part to describe a timeline type in one [Plugin] method.</summary>
    public interface ITimelineTypeBuilder
    {
        TimelineType AddTimelineType(string name, string displayName);
        void AddTimelineDataSource(Timeline timeline, Func<Activity> createActivity);
        void SetClusterMethodToIntervalGap(Timeline timeline);
        void AddBlurbSection(Timeline timeline);
        void AddFilterForActivityName(Timeline timeline, string name, Func<FilterNameContext, string> getName);
        ITranslator CreatePluginTranslator(string name);
        void AddFilterForGroupName(Timeline timeline, string name, string filterSpecId, string listFilterSpecId, Func<Group, string> getName);
        TimelineCategory AddTimelineCategoryForTagGroupName(Timeline timeline, string name);
        void AddDataVisual(TimelineCategory category);
        void AddTimelineSourcePage(TimelineSource source);
    }

    public class FilterNameContext
    {
        public string TranslateName { get; set; }
    }

    public class TimelineCategory
    {
        public TimelineCategory(Timeline timeline, string name)
        {
            Timeline = timeline;
            Name = name;
        }

        public Timeline Timeline { get; }
        public string Name { get; }
    }

    /// <summary>Keeps each registration in the host's registry, under the timeline's source type name.</summary>
    public class TimelineTypeBuilder : ITimelineTypeBuilder
    {
        private readonly HostRegistry registry;

        public TimelineTypeBuilder(HostRegistry registry)
        {
            this.registry = registry;
        }

        public TimelineType AddTimelineType(string name, string displayName)
        {
            var timelineType = new TimelineType(null, name, () => displayName);
            registry.RegisterTimeline(timelineType);
            return timelineType;
        }

        public void AddTimelineDataSource(Timeline timeline, Func<Activity> createActivity)
        {
            registry.RegisterTimelineTemplate(timeline);
            registry.RegisterTimelineEntityFactory(timeline.SourceTypeName, createActivity);
        }

        public void SetClusterMethodToIntervalGap(Timeline timeline) => registry.Note(timeline, "cluster method: interval gap");

        public void AddBlurbSection(Timeline timeline) => registry.Note(timeline, "blurb section");

        public void AddFilterForActivityName(Timeline timeline, string name, Func<FilterNameContext, string> getName) =>
            registry.Note(timeline, $"activity name filter: {name}");

        public ITranslator CreatePluginTranslator(string name) => new Translator();

        public void AddFilterForGroupName(Timeline timeline, string name, string filterSpecId, string listFilterSpecId, Func<Group, string> getName) =>
            registry.Note(timeline, $"group name filter: {name} ({filterSpecId}, {listFilterSpecId})");

        public TimelineCategory AddTimelineCategoryForTagGroupName(Timeline timeline, string name)
        {
            registry.Note(timeline, $"tag group category: {name}");
            return new TimelineCategory(timeline, name);
        }

        public void AddDataVisual(TimelineCategory category) => registry.Note(category.Timeline, $"data visual: {category.Name}");

        public void AddTimelineSourcePage(TimelineSource source) => registry.SourcePages[source.Id] = source;
    }
}

namespace Finkit.ManicTime.Client.Timelines.Sources
{
    public class TimelineSource
    {
        public TimelineSource(string id, string name, Func<Timeline, PluginTimelineSettingsPage> createSettingsPage)
        {
            Id = id;
            Name = name;
            CreateSettingsPage = createSettingsPage;
        }

        public string Id { get; }
        public string Name { get; }
        public Func<Timeline, PluginTimelineSettingsPage> CreateSettingsPage { get; }
    }

    public class PluginTimelineSettingsPage
    {
        public PluginTimelineSettingsPage(Timeline timeline, ViewControl view, string title)
        {
            Timeline = timeline;
            View = view;
            Title = title;
            // The page's view edits the timeline it is given.
            view.DataContext = timeline;
        }

        public Timeline Timeline { get; }
        public ViewControl View { get; }
        public string Title { get; }
    }
}

namespace Finkit.ManicTime.Client.TimelineVisuals
{
    /// <summary>
    /// The host's registries, timeline factory and entity factory in one: everything is kept under
    /// the timeline type name that the part registered it with.
    /// </summary>
    public class HostRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public List<TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Timeline> TimelineTemplates { get; } = new();
        public Dictionary<string, List<(Type Type, Func<object> Create)>> EntityFactories { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();
        public Dictionary<string, TimelineSource> SourcePages { get; } = new();
        public Dictionary<string, List<string>> Notes { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);

        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline =>
            TimelineFactories[timelineTypeName] = createTimeline;

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : class
        {
            if (!EntityFactories.TryGetValue(timelineTypeName, out var factories))
                EntityFactories[timelineTypeName] = factories = new List<(Type, Func<object>)>();
            factories.Add((typeof(T), createEntity));
        }

        public void RegisterTimelineTemplate(Timeline timeline)
        {
            TimelineTemplates[timeline.SourceTypeName] = timeline;
            if (timeline.TimelineType.ActivityType != null)
                RegisterTimelineEntityFactory(timeline.SourceTypeName, timeline.TimelineType.ActivityType.CreateActivity);
        }

        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;

        public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) =>
            AddTimelineViewModelFactories[timelineTypeName] = createViewModel;

        public void Note(Timeline timeline, string registration)
        {
            if (!Notes.TryGetValue(timeline.SourceTypeName, out var notes))
                Notes[timeline.SourceTypeName] = notes = new List<string>();
            notes.Add(registration);
        }

        /// <summary>A registered factory makes the timeline; otherwise it is a new one like the registered timeline.</summary>
        public Timeline Create(string timelineTypeName, string displayName)
        {
            Timeline timeline;
            if (TimelineFactories.TryGetValue(timelineTypeName, out var factory))
                timeline = factory();
            else if (TimelineTemplates.TryGetValue(timelineTypeName, out var template))
                timeline = template.CreateNew();
            else
                throw new ArgumentException($"No timeline type {timelineTypeName} is registered.");
            timeline.DisplayName = displayName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : class
        {
            if (EntityFactories.TryGetValue(timeline.SourceTypeName, out var factories))
                foreach (var factory in factories)
                    if (typeof(T).IsAssignableFrom(factory.Type))
                        return (T) factory.Create();
            if (typeof(T) == typeof(Group))
                return new Group() as T;
            if (typeof(T) == typeof(Activity))
                return new Activity() as T;
            throw new ArgumentException($"No {typeof(T).Name} factory for {timeline.SourceTypeName}.");
        }
    }
}
