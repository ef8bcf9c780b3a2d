// The start: does the host's part and no more. It builds the host's services, lets every
// plug-in configure its own, creates every [Plugin] class, then asks the registered document
// retrievers about a window, or loads saved timelines through the registered fetchers and
// day-view loaders.
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Example;

/// <summary>
/// Parses the command line, starts a PluginHost on a data directory and runs one of two commands,
/// returning a process exit code.
/// </summary>
public static class Program
{
    /// <summary>
    /// Assemblies are loaded by name in this order, and the same order is used both for configuring
    /// services and for creating plug-in classes.
    /// </summary>
    private static readonly string[] PluginAssemblies =
    [
        "Plugins.BluebeamRevu", "Plugins.CustomTitle", "Plugins.AffinitySuite",
        "ClientPlugins.Timelines.GoogleCalendar", "ClientPlugins.Timelines.ExchangeCalendar", "ClientPlugins.Timelines.OutlookCalendar",
    ];

    public static int Main(string[] args) => Run(args, Console.Out, Console.Error);

    /// <summary>
    /// Returns 2 on a bad command word, otherwise whatever Document or Timelines returns; all text
    /// goes to the given writers.
    /// </summary>
    public static int Run(string[] args, TextWriter output, TextWriter error)
    {
        if (args.Length == 0 || args[0] is not ("document" or "timeline"))
        {
            error.WriteLine("usage: document --process NAME --title TITLE [--pid N] [--handle N] [--product TEXT] [--major N] [--data DIR]");
            error.WriteLine("       timeline FILE... --from YYYY-MM-DD --to YYYY-MM-DD [--day-view] [--data DIR]");
            return 2;
        }

        // File names are the arguments between the command word and the first --option, so
        // timeline a.json b.json --day-view --data d gives a.json and b.json.
        var files = args.Skip(1).TakeWhile(a => !a.StartsWith("--")).ToArray();
        var options = new Dictionary<string, string>();
        // An option takes the next argument as its value unless that one also starts with --, in
        // which case the value is "true"; in the example above day-view is "true" and data is "d".
        // A repeated option keeps its last value.
        for (int i = 1 + files.Length; i < args.Length; i++)
            options[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";

        // Without --data, a folder named data under the current directory is used.
        var dataDir = Path.GetFullPath(options.GetValueOrDefault("data", "data"));
        // Disposing the host at the end of Run disposes the plug-ins and the service provider.
        using var host = new PluginHost(dataDir, error);
        return args[0] == "document" ? Document(host, options, output) : Timelines(host, files, options, output, error);
    }

    private static int Document(PluginHost host, Dictionary<string, string> options, TextWriter output)
    {
        // Missing --pid and --handle give 0, and a missing --major gives null; a value that is not
        // a number makes Parse throw.
        var application = new ApplicationInfo
        {
            ProcessName = options.GetValueOrDefault("process"),
            WindowTitle = options.GetValueOrDefault("title", ""),
            ProcessId = options.TryGetValue("pid", out var pid) ? int.Parse(pid) : 0,
            WindowHandle = options.TryGetValue("handle", out var handle) ? nint.Parse(handle) : 0,
            Product = options.GetValueOrDefault("product"),
            ProductMajorPart = options.TryGetValue("major", out var major) ? int.Parse(major) : null,
        };

        var document = host.GetDocument(application);
        output.WriteLine(document == null ? "no document" :
            $"group: {document.DocumentGroupName}{Environment.NewLine}name: {document.DocumentName}{Environment.NewLine}type: {document.DocumentType}");
        // Finding no document still counts as success.
        return 0;
    }

    private static int Timelines(PluginHost host, string[] files, Dictionary<string, string> options, TextWriter output, TextWriter error)
    {
        // --from and --to are required; without them the indexer throws KeyNotFoundException.
        int fromDay = DayNumber(options["from"]), toDay = DayNumber(options["to"]);
        var timelines = new List<Timeline>();
        foreach (var file in files)
        {
            // A file that cannot be read or parsed is reported and skipped, so the other timelines
            // still load.
            try
            {
                timelines.Add(host.LoadTimeline(file));
            }
            catch (Exception ex)
            {
                error.WriteLine($"{file}: {ex.Message}");
            }
        }

        // Both branches give one entry per loaded timeline: either an activity array, or null
        // together with the exception that stopped it.
        var results = options.ContainsKey("day-view")
            ? host.LoadDayView(timelines, fromDay, toDay)
            : timelines.ToDictionary(t => t, t => host.Fetch(t, fromDay, toDay));
        foreach (var timeline in timelines)
        {
            var (activities, exception) = results[timeline];
            output.WriteLine(exception == null ? timeline.GetDisplayName() : $"{timeline.GetDisplayName()}: error: {exception.Message}");
            // A failed timeline has null activities, so it prints only its error line.
            foreach (var activity in activities ?? [])
                output.WriteLine($"  {activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} | {activity.Group?.DisplayName} | {activity.DisplayName}{(activity.IsActive ? "" : " (inactive)")}");
        }

        // Exit code 1 means at least one timeline failed to load or fetch; otherwise the code is
        // 0.
        return results.Values.Any(r => r.Exception != null) || timelines.Count < files.Length ? 1 : 0;
    }

    /// <summary>
    /// Counts whole days from DateTime.MinValue after dropping the time of day, so the day after
    /// MinValue is 1. The date is parsed with the current culture.
    /// </summary>
    private static int DayNumber(string date) => (int)DateTime.Parse(date).Date.Subtract(DateTime.MinValue).TotalDays;

    /// <summary>The host's part: its services, the plug-ins' services and the started plug-ins.</summary>
    public sealed class PluginHost : IDisposable
    {
        private readonly TextWriter _error;
        private readonly ServiceProvider _services;
        /// <summary>
        /// One registry is registered below as the timeline-type, source-type, timeline and entity
        /// factory services, so plug-ins and host share its contents.
        /// </summary>
        private readonly PluginRegistry _registry = new();

        public PluginRegistry Registry => _registry;
        private readonly GlobalAppSettings _settings;
        /// <summary>
        /// Holds every created [Plugin] instance; Dispose disposes those that implement
        /// IDisposable.
        /// </summary>
        private readonly List<object> _plugins = new();
        /// <summary>
        /// Holds the assemblies whose start code threw; their document retrievers are skipped.
        /// </summary>
        private readonly HashSet<Assembly> _failed = new();

        /// <summary>
        /// Runs in two passes. First every assembly's service configurators add to the collection;
        /// then, once the provider is built, every [Plugin] class is created from it. Services
        /// added by a configurator reach plug-ins only because the provider is built between the
        /// passes.
        /// </summary>
        public PluginHost(string dataDir, TextWriter error)
        {
            _error = error;
            _settings = new GlobalAppSettings(dataDir, TimeSpan.Zero);
            var services = new ServiceCollection().AddLogging()
                .AddSingleton(_settings)
                .AddSingleton<ITimelineTypeRegistry>(_registry).AddSingleton<ISourceTypeRegistry>(_registry)
                .AddSingleton<ITimelineFactory>(_registry).AddSingleton<ITimelineEntityFactory>(_registry)
                .AddSingleton<ITranslator, Translator>()
                .AddSingleton<IPE, PE>()
                .AddSingleton<TimelinesMessageClient>();

            var plugins = new List<(Assembly Assembly, PluginContext Context, Type[] Types)>();
            foreach (var name in PluginAssemblies)
            {
                // Loading happens outside Start, so an assembly that cannot be loaded ends
                // construction with an exception rather than being marked failed.
                var assembly = Assembly.Load(name);
                // Each plug-in's context names the folder its assembly sits in and its own
                // subfolder of the data directory, named after the assembly.
                var context = new PluginContext(Path.GetDirectoryName(assembly.Location)!, Path.Combine(dataDir, name), new PluginSpec(name));
                plugins.Add((assembly, context, LoadableTypes(assembly)));
                Start(assembly, () =>
                {
                    // plugins[^1] is the entry just added, since Start runs the action at once. No
                    // provider exists yet, so a configurator's constructor can take its
                    // PluginContext, but one that asks directly for a service throws, which marks
                    // the assembly failed.
                    foreach (var type in plugins[^1].Types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                        ((IServiceConfigurator)Create(type, context, null!)).ConfigureServices(services);
                });
            }

            _services = services.BuildServiceProvider();
            foreach (var (assembly, context, types) in plugins)
                Start(assembly, () =>
                {
                    // All [Plugin] types of one assembly share one Start, so a constructor that
                    // throws stops the creation of that assembly's later types.
                    foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                        _plugins.Add(Create(type, context, _services));
                });
        }

        public DocumentInfo? GetDocument(ApplicationInfo application)
        {
            // Retrievers of failed assemblies are left out. The rest run by ascending CallOrder,
            // with 0 for a retriever without the attribute, and OrderBy keeps registration order
            // among ties.
            var retrievers = _services.GetServices<IDocumentRetreiver>()
                .Where(r => !_failed.Contains(r.GetType().Assembly))
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
            foreach (var retriever in retrievers)
            {
                try
                {
                    var document = retriever.GetDocument(application);
                    // The first document with a non-empty group name wins. A null document or an
                    // empty group name moves on to the next retriever, as does an exception, which
                    // is only reported.
                    if (!string.IsNullOrEmpty(document?.DocumentGroupName))
                        return document;
                }
                catch (Exception ex)
                {
                    _error.WriteLine($"{retriever.GetType().Name}: {ex.Message}");
                }
            }
            return null;
        }

        /// <summary>A saved timeline: {"type", "key", "displayName", "properties"}.</summary>
        public Timeline LoadTimeline(string file)
        {
            using var json = JsonDocument.Parse(File.ReadAllText(file));
            var root = json.RootElement;
            // The type property is required; GetProperty throws KeyNotFoundException without it.
            var timeline = _registry.Create(root.GetProperty("type").GetString()!, "");
            // Without a key, the file name without its extension is used, so work.json gives work.
            timeline.TimelineKey = root.TryGetProperty("key", out var key) ? key.GetString() : Path.GetFileNameWithoutExtension(file);
            timeline.DisplayName = root.TryGetProperty("displayName", out var displayName) ? displayName.GetString() : null;
            // Set only when the created timeline has no source type name of its own.
            timeline.SourceTypeName ??= timeline.TimelineType.TypeName;
            if (root.TryGetProperty("properties", out var properties))
                foreach (var property in properties.EnumerateObject())
                    timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : property.Value.Clone();
            return timeline;
        }

        public (Activity[]? Activities, Exception? Exception) Fetch(Timeline timeline, int fromDay, int toDay)
        {
            try
            {
                // ToArray runs the fetcher's enumeration inside the try, so errors raised while
                // enumerating are caught too. A source type with no fetcher throws
                // KeyNotFoundException, which is also caught.
                return (_registry.ActivityFetchers[timeline.SourceTypeName!].Enumerate(timeline, fromDay, toDay, "", DefaultNodeBehavior.Include).ToArray(), null);
            }
            catch (Exception ex)
            {
                // GetBaseException gives the innermost exception of a wrapped chain.
                return (null, ex.GetBaseException());
            }
        }

        /// <summary>Each loader gets its timelines for the days from-to and reports each one, once.</summary>
        public Dictionary<Timeline, (Activity[]? Activities, Exception? Exception)> LoadDayView(List<Timeline> timelines, int fromDay, int toDay)
        {
            var results = new Dictionary<Timeline, (Activity[]?, Exception?)>();
            var shift = _settings.GetDayStartShift();
            // Makes one BeginLoad per source type, each loader getting all its timelines with
            // their timestamps.
            foreach (var group in timelines.GroupBy(t => t.SourceTypeName!))
            {
                var all = new TaskCompletionSource();
                // The day range becomes a start and end time moved by the settings' day-start
                // shift.
                _registry.DayViewLoaders[group.Key].BeginLoad(group.ToDictionary(t => t, t => (object)t.Timestamp),
                    WindowsDayStartShiftHelper.AsStartDateTime(fromDay, shift), WindowsDayStartShiftHelper.AsEndDateTime(toDay, shift),
                    (loaded, exception) =>
                    {
                        // The callback may come on other threads and more than once, so the
                        // results are locked. TryAdd keeps the first report of a timeline and
                        // ignores later ones.
                        lock (results)
                        {
                            foreach (var (timeline, result) in loaded)
                                results.TryAdd(timeline, (result?.Activities, exception?.GetBaseException()));
                            // The wait ends once every timeline of this group has a result.
                            if (group.All(results.ContainsKey))
                                all.TrySetResult();
                        }
                    });
                // After a minute, each timeline of the group still without a result gets a
                // TimeoutException; results already reported stay.
                if (!all.Task.Wait(TimeSpan.FromMinutes(1)))
                    foreach (var timeline in group)
                        results.TryAdd(timeline, (null, new TimeoutException("The day-view loader did not answer.")));
            }
            return results;
        }

        /// <summary>
        /// Any exception marks the assembly failed and is printed, and the host goes on with the
        /// other plug-ins.
        /// </summary>
        private void Start(Assembly assembly, Action start)
        {
            try
            {
                start();
            }
            catch (Exception ex)
            {
                _failed.Add(assembly);
                _error.WriteLine($"Plug-in {assembly.GetName().Name} could not start: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>Creates a type with its constructor's services, its plug-in's context and factories.</summary>
        private static object Create(Type type, PluginContext context, IServiceProvider services)
        {
            // Uses the constructor with the most parameters.
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            // A PluginContext parameter gets the plug-in's context, and a Func<T> parameter gets a
            // Factory<T> made for that T by reflection. Any other parameter is resolved now and
            // throws if it is not registered.
            var arguments = constructor.GetParameters().Select(p =>
                p.ParameterType == typeof(PluginContext) ? context :
                p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                    ? typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!
                        .MakeGenericMethod(p.ParameterType.GetGenericArguments()).Invoke(null, [services])
                    : services.GetRequiredService(p.ParameterType)).ToArray();
            return constructor.Invoke(arguments);
        }

        /// <summary>
        /// The returned delegate looks T up on each call, not when the plug-in is created.
        /// </summary>
        private static Func<T> Factory<T>(IServiceProvider services) where T : notnull => services.GetRequiredService<T>;

        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types that failed to load appear as null in ex.Types; OfType drops them and
                // keeps the rest.
                return ex.Types.OfType<Type>().ToArray();
            }
        }

        public void Dispose()
        {
            // Plug-ins are disposed before the provider.
            foreach (var plugin in _plugins.OfType<IDisposable>())
                plugin.Dispose();
            _services.Dispose();
        }
    }
}
