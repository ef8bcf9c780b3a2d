// Stand-in for the host's shared library: caches, helpers, logging, settings and day-start shifting
// as the plug-ins call them.
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared
{
    public class Pair<T1, T2>(T1 first, T2 second)
    {
        public T1 First { get; } = first;
        public T2 Second { get; } = second;
    }

    public class Quad<T1, T2, T3, T4>(T1 first, T2 second, T3 third, T4 fourth)
    {
        public T1 First { get; } = first;
        public T2 Second { get; } = second;
        public T3 Third { get; } = third;
        public T4 Fourth { get; } = fourth;
    }

    public static class TupleExtensions
    {
        public static bool IsNull<T1, T2, T3>(this (T1, T2, T3) tuple) =>
            tuple.Item1 == null && tuple.Item2 == null && tuple.Item3 == null;
    }

    /// <summary>Application ids the host gives to applications it tracks.</summary>
    public class ApplicationUnderManicTime(string value)
    {
        public static readonly ApplicationUnderManicTime Unknown = new("Unknown");
        public string Value { get; } = value;
    }

    public static class Constants
    {
        public const string Outlook = "Outlook";
    }

    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }

    /// <summary>
    /// Keeps at most maxItems values, dropping the least recently used; a value older than
    /// expiration is gone.
    /// </summary>
    public class LruCache<TKey, TValue>(int? maxItems, TimeSpan? expiration, int? initialCapacity,
        Func<TKey, TKey, bool>? keyComparingFunc, TimeSpan? cleanupInterval, bool retrieveLocked) where TKey : notnull
    {
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Added)> _items = new();

        public TValue? GetValueOrDefault(TKey key)
        {
            lock (_items)
            {
                var node = Find(key);
                if (node == null)
                    return default;
                _items.Remove(node);
                if (expiration != null && DateTime.UtcNow - node.Value.Added > expiration)
                    return default;
                _items.AddFirst(node);
                return node.Value.Value;
            }
        }

        public void Add(TKey key, TValue value)
        {
            lock (_items)
            {
                var node = Find(key);
                if (node != null)
                    _items.Remove(node);
                _items.AddFirst((key, value, DateTime.UtcNow));
                while (maxItems != null && _items.Count > maxItems)
                    _items.RemoveLast();
            }
        }

        private LinkedListNode<(TKey Key, TValue Value, DateTime Added)>? Find(TKey key)
        {
            for (var node = _items.First; node != null; node = node.Next)
                if (keyComparingFunc?.Invoke(node.Value.Key, key) ?? EqualityComparer<TKey>.Default.Equals(node.Value.Key, key))
                    return node;
            return null;
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringHelper
    {
        public static bool EqualsIgnoringCase(this string? value, string? other) =>
            string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        public static bool IsAnyOfIgnoringCase(this string value, params string[] values) =>
            values.Any(value.EqualsIgnoringCase);
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T>? items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class IOHelper
    {
        /// <summary>Retries an action that failed with an IOException, up to five times.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (System.IO.IOException) when (attempt < 5)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    /// <summary>Colours are packed ints: 0xRRGGBB, with alpha in the top byte for ARGB.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte r, byte g, byte b) => (r << 16) | (g << 8) | b;

        /// <summary>Parses "#rrggbb" or "#aarrggbb".</summary>
        public static int ToArgb(this string color)
        {
            var hex = color.TrimStart('#');
            var value = Convert.ToInt32(hex, 16);
            return hex.Length == 6 ? unchecked((int)0xFF000000) | value : value;
        }

        public static int ToRgb(string color) => ToArgb(color) & 0xFFFFFF;
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o");
    }

    public static class RandomColorGenerator
    {
        /// <summary>The same text always gets the same colour.</summary>
        public static int GetRandomColor(string text)
        {
            int seed = text.Aggregate(17, (hash, c) => unchecked(hash * 31 + c));
            return new Random(seed).Next(0x1000000);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes the host's log to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteInfo(string message, params object[] args) => Console.Error.WriteLine("INFO " + string.Format(message, args));

        public static void WriteError(string message) => Console.Error.WriteLine("ERROR " + message);

        public static void WriteError(Exception exception) => WriteError(exception.ToString());

        public static void WriteError(string message, Exception exception) => WriteError(message + " " + exception);
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string name);
        string DataDir();
        DayStartShift GetDayStartShift();
    }

    public class LocalAppSettings
    {
        public string? SelectedTargetExcludeFilter { get; set; }
    }

    /// <summary>The host's settings: a data folder, the day-start shift and named values.</summary>
    public class GlobalAppSettings(string dataDir, TimeSpan dayStartShift) : IGlobalAppSettingsSnapshot
    {
        private readonly ConcurrentDictionary<string, object?> _values = new();
        private event Action<IGlobalAppSettingsSnapshot>? Changed;

        public LocalAppSettings LocalAppSettings { get; } = new();

        public IGlobalAppSettingsSnapshot GetSnapshot() => this;

        public T Get<T>(string name) => _values.TryGetValue(name, out var value) && value is T t ? t : default!;

        public string DataDir() => dataDir;

        public DayStartShift GetDayStartShift() => new(dayStartShift);

        public void Set(string name, object? value)
        {
            _values[name] = value;
            Changed?.Invoke(this);
        }

        /// <summary>Calls the handler on each change; a handler that throws is logged.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            Action<IGlobalAppSettingsSnapshot> safe = snapshot =>
            {
                try { handler(snapshot); }
                catch (Exception ex) { Logging.ApplicationLog.WriteError(ex); }
            };
            Changed += safe;
            return new Subscription(() => Changed -= safe);
        }

        private class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>How far the start of a day is moved from midnight.</summary>
    public readonly struct DayStartShift(TimeSpan shift)
    {
        private readonly TimeSpan _shift = shift;

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift._shift;

        /// <summary>The day number (days since 0001-01-01) that a local time falls on.</summary>
        public static int Create(Finkit.ManicTime.Plugins.Timelines.Timeline timeline, DateTime localTime) =>
            (int)localTime.Date.Subtract(DateTime.MinValue).TotalDays;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int date, TimeSpan dayStartShift) => DateTime.MinValue.AddDays(date).Add(dayStartShift);

        public static DateTime AsEndDateTime(int date, TimeSpan dayStartShift) => AsStartDateTime(date + 1, dayStartShift);
    }

    public static class DayStartShiftExtensions
    {
        /// <summary>The date of the shifted day that a local time falls on.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => time.Subtract(dayStartShift).Date;

        /// <summary>A time as the host stores it, unshifted: its calendar date.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;

        /// <summary>The start of the shifted day that a local time falls on.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time.AsStartDate(dayStartShift).Add(dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior { Include, Exclude }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string? description) =>
            string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string? description) =>
            string.IsNullOrEmpty(description) ? displayName : description;
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class the host creates, with its constructor's services, when it starts.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute;
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public record PluginSpec(string Name);

    /// <summary>Where a plug-in's assembly lies and where it keeps its own content.</summary>
    public class PluginContext(string assemblyDir, string contentDir, PluginSpec spec)
    {
        public string AssemblyDir { get; } = assemblyDir;
        public string ContentDir { get; } = contentDir;
        public PluginSpec Spec { get; } = spec;
    }
}
