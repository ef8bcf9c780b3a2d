// Stand-in for the host's timeline model and registries: timelines and their types, activities,
// groups, fetchers, day-view loaders and the registries a plug-in hands them to.
using System.Collections.Concurrent;
using System.Text.Json;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.TimelineBrowserViews;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>Has no translations of its own: a key is its own text.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string GroupId { get; set; } = Guid.NewGuid().ToString("N");
        public string? SourceId { get; set; }
        public string? DisplayName { get; set; }
        public string? DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string? SourceId { get; set; }
        public string? DisplayName { get; set; }
        public string? TooltipDescription { get; set; }
        public string? DetailsDescription { get; set; }
        public Group? Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity;
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
        public string? DisplayName { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.TimelineBrowserViews
{
    /// <summary>A view of a timeline type, bound to its loader or fetcher by name.</summary>
    public interface IPluginView
    {
        string SourceName { get; }
        string TimelineTypeName { get; }
    }
}

namespace Finkit.ManicTime.Plugins.TimelineBrowserViews.AggregateView
{
    public class AggregatedView(string activityFetcherName, string timelineTypeName, Func<Activity> activityCreator) : IPluginView
    {
        public string SourceName { get; } = activityFetcherName;
        public string TimelineTypeName { get; } = timelineTypeName;
        public Func<Activity> ActivityCreator { get; } = activityCreator;
    }
}

namespace Finkit.ManicTime.Plugins.ActivityFetchers.DayLoader
{
    public class ActivityDayView(string dayViewLoaderName, string timelineTypeName) : IPluginView
    {
        public string SourceName { get; } = dayViewLoaderName;
        public string TimelineTypeName { get; } = timelineTypeName;
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        /// <summary>Dates are day numbers: days since 0001-01-01.</summary>
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(Activity[] activities, Finkit.ManicTime.Plugins.Folders.Folder[] folders, object? timestamp)
    {
        public Activity[] Activities { get; } = activities;
        public Finkit.ManicTime.Plugins.Folders.Folder[] Folders { get; } = folders;
        public object? Timestamp { get; } = timestamp;
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string>? _getName;

        public string TypeName { get; }
        public string? DisplayName { get; }
        public string? SourceTypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType(string TypeName, string DisplayName, string SourceTypeName, string[] SourceDataItems,
            string[] SourceSettings, bool HasSettings, Func<Timeline, string> GetDisplayName, bool SupportsReadOnly, bool IsPublic)
        {
            this.TypeName = TypeName;
            this.DisplayName = DisplayName;
            this.SourceTypeName = SourceTypeName;
        }

        public TimelineType(PluginSpec spec, string typeName, Func<string> getName)
        {
            TypeName = typeName;
            _getName = getName;
        }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => _getName?.Invoke() ?? DisplayName ?? TypeName;
    }

    public class SourceType
    {
        private readonly Func<string> _getName;

        public string Name { get; }
        public string? HelpTopic { get; private set; }
        public string? Icon32Path { get; private set; }
        public Func<string>? GetDescription { get; private set; }

        public SourceType(string name, string displayName, bool isLocal, string[] sourceSettings, bool hasMultipleEnabledTimelines,
            bool supportsMultipleTimelines, bool supportsMultipleTimelineDisplayNames) : this(name, () => displayName, false)
        {
        }

        public SourceType(string name, Func<string> getName, bool serializeOpen)
        {
            Name = name;
            _getName = getName;
        }

        public string DisplayName => _getName();

        public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }
        public SourceType WithIcon32Path(string icon32Path) { Icon32Path = icon32Path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }

    /// <summary>A timeline; its settings live in Properties and are saved with it.</summary>
    public abstract class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        public TimelineType TimelineType { get; } = timelineType;
        public string TypeName { get; } = typeName;
        public string GenericTypeName { get; } = genericTypeName;
        public string? TimelineKey { get; set; }
        public string? SourceTypeName { get; set; } = timelineType.SourceTypeName;
        public string? SourceAddress { get; set; }
        public string? DisplayName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        public string GetDisplayName() => string.IsNullOrEmpty(DisplayName) ? getDefaultDisplayName(this) : DisplayName;

        /// <summary>A value loaded from a saved timeline is still JSON and is read as T here.</summary>
        protected T GetPropertyValueOrDefault<T>(string name)
        {
            if (!Properties.TryGetValue(name, out var value) || value == null)
                return default!;
            if (value is JsonElement json)
                Properties[name] = value = json.Deserialize<T>()!;
            return (T)value;
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> factory) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> factory) where T : class;
        void RegisterView(IPluginView view);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader);
    }

    /// <summary>The host's registry: keeps what plug-ins register and creates timelines and entities from it.</summary>
    public class PluginRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, List<(Type Type, Func<object> Create)>> EntityFactories { get; } = new();
        public List<IPluginView> Views { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;
        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> factory) where T : Timeline => TimelineFactories[timelineTypeName] = factory;
        public void RegisterView(IPluginView view) => Views.Add(view);
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory) => AddTimelineViewModelFactories[sourceTypeName] = factory;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher) => ActivityFetchers[sourceTypeName] = activityFetcher;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader) => DayViewLoaders[sourceTypeName] = dayViewLoader;

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> factory) where T : class
        {
            if (!EntityFactories.TryGetValue(timelineTypeName, out var factories))
                EntityFactories[timelineTypeName] = factories = new();
            factories.Add((typeof(T), factory));
        }

        public Timeline Create(string timelineTypeName, string sourceAddress)
        {
            if (!TimelineFactories.TryGetValue(timelineTypeName, out var factory))
                throw new ArgumentException($"No timeline type '{timelineTypeName}' is registered.");
            var timeline = factory();
            timeline.SourceAddress = sourceAddress;
            return timeline;
        }

        /// <summary>An entity of T from the factory registered for the timeline's type, else a plain T.</summary>
        public T Create<T>(Timeline timeline) where T : class
        {
            if (EntityFactories.TryGetValue(timeline.TimelineType.TypeName, out var factories))
                foreach (var factory in factories)
                    if (typeof(T).IsAssignableFrom(factory.Type))
                        return (T)factory.Create();
            return Activator.CreateInstance<T>();
        }
    }
}
