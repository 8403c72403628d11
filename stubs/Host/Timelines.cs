// Stand-in for the host program's timeline model: timelines, their types, activities, groups and folders.
using System.Text.Json;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string sourceTypeName, string typeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            SourceTypeName = sourceTypeName;
            TypeName = typeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }

        /// <summary>The name the host finds the timeline's loader, fetcher and factories under.</summary>
        public string SourceTypeName { get; set; }

        public string TypeName { get; }

        public string SourceAddress { get; set; }

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName?.Invoke(this);
            set => displayName = value;
        }

        public TimeSpan UpdateInterval { get; set; }

        public long Timestamp { get; set; }

        /// <summary>Settings kept with the timeline; values read from a file arrive as JSON elements.</summary>
        public Dictionary<string, object> Properties { get; private set; } = new();

        public T GetPropertyValueOrDefault<T>(string name)
        {
            if (!Properties.TryGetValue(name, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            if (value is JsonElement element)
                return element.Deserialize<T>();
            return (T) Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        /// <summary>A new timeline of the same kind as this registered one, with no settings.</summary>
        public Timeline CreateNew()
        {
            var timeline = (Timeline) MemberwiseClone();
            timeline.Properties = new Dictionary<string, object>();
            timeline.displayName = null;
            return timeline;
        }
    }

    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType(PluginSpec spec, string name, Func<string> getDisplayName)
        {
            Name = name;
            this.getDisplayName = getDisplayName;
        }

        public TimelineType(ActivityType activityType)
        {
            ActivityType = activityType;
            Name = activityType.Name;
            getDisplayName = () => activityType.GroupType.Ui.Name;
        }

        public string Name { get; }

        public ActivityType ActivityType { get; }

        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName?.Invoke() ?? Name;
    }

    public class ActivityType
    {
        public ActivityType(string name, Func<Activity> createActivity, ActivityTypeUi ui, GroupType groupType)
        {
            Name = name;
            CreateActivity = createActivity;
            GroupType = groupType;
        }

        public string Name { get; }

        public Func<Activity> CreateActivity { get; }

        public GroupType GroupType { get; }
    }

    public class ActivityTypeUi
    {
    }

    public class GroupType
    {
        public GroupType(int id, string labelName, GroupTypeUi ui)
        {
            Id = id;
            Ui = ui;
        }

        public int Id { get; }

        public GroupTypeUi Ui { get; }
    }

    public class GroupTypeUi
    {
        public GroupTypeUi(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline;

        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : class;
    }

    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string displayName);
    }

    /// <summary>Timelines a part hands to the host's container by itself; the host takes them after the part has loaded.</summary>
    public static class RegisterWithDi
    {
        private static readonly List<Timeline> Timelines = new();

        public static void RegisterTimeline(Timeline timeline)
        {
            lock (Timelines)
                Timelines.Add(timeline);
        }

        public static Timeline[] TakeRegistered()
        {
            lock (Timelines)
            {
                var taken = Timelines.ToArray();
                Timelines.Clear();
                return taken;
            }
        }
    }
}

namespace Finkit.ManicTime.Plugins
{
    using Finkit.ManicTime.Plugins.Timelines;

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    using Finkit.ManicTime.Plugins.Groups;

    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public Group Group { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins
{
    public class SingleGroupActivity : Finkit.ManicTime.Plugins.Activities.Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }

        /// <summary>The host's id of the group: its source id.</summary>
        public string GroupId => SourceId;
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}
