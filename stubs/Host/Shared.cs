// Stand-in of the host's shared helpers that the parts call.
namespace Finkit.ManicTime.Shared
{
    /// <summary>Least recently used cache whose entries also expire after a timeout.</summary>
    public class LruCache<TKey, TValue> where TKey : notnull
    {
        private readonly int? _capacity;
        private readonly TimeSpan? _timeout;
        private readonly Dictionary<TKey, (TValue Value, DateTime Touched)> _items;
        private readonly object _lock = new();

        public LruCache(int? capacityItems = null, TimeSpan? timeout = null)
            : this(capacityItems, timeout, null, null)
        {
        }

        public LruCache(int? capacityItems, TimeSpan? cacheTimeout, IEqualityComparer<TKey>? comparer, Func<DateTime>? now)
        {
            _capacity = capacityItems;
            _timeout = cacheTimeout;
            _items = new Dictionary<TKey, (TValue, DateTime)>(comparer);
            Now = now ?? (() => DateTime.UtcNow);
        }

        private Func<DateTime> Now { get; }

        public TValue this[TKey key]
        {
            set
            {
                lock (_lock)
                {
                    _items[key] = (value, Now());
                    if (_capacity != null && _items.Count > _capacity)
                        _items.Remove(_items.MinBy(i => i.Value.Touched).Key);
                }
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (_lock)
            {
                if (_items.TryGetValue(key, out var item))
                {
                    if (_timeout == null || Now() - item.Touched < _timeout)
                    {
                        _items[key] = (item.Value, Now());
                        value = item.Value;
                        return true;
                    }
                    _items.Remove(key);
                }
                value = default!;
                return false;
            }
        }

        public TValue? GetValueOrDefault(TKey key) => TryGetValue(key, out var value) ? value : default;

        public bool Remove(TKey key)
        {
            lock (_lock)
                return _items.Remove(key);
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string message, params object[] args) => Write("info", args.Length == 0 ? message : string.Format(message, args));

        public static void WriteError(string message, params object[] args) => Write("error", args.Length == 0 ? message : string.Format(message, args));

        public static void WriteError(Exception exception) => Write("error", exception.ToString());

        public static void WriteDebug(Exception exception)
        {
        }

        private static void Write(string level, string message) => Console.Error.WriteLine($"[{level}] {message}");
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates) =>
            candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
    }

    public static class UriParserHelper
    {
        public static Uri? TryParse(string? text) =>
            Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }
}

namespace Finkit.ManicTime.Shared.Constants
{
    public static class BrowserConstants
    {
        public const string Browser = "Browser";
        public const string Firefox = "Firefox";
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class WindowsConstants
    {
        /// <summary>Below the user's application data folder.</summary>
        public const string JumplistBackupsPath = @"Microsoft\Windows\Recent\AutomaticDestinations";
        public const string JumpListFileExtension = "*.automaticDestinations-ms";
        public const string ExplorerAppId = "f01b4d95cf55d32a";
        public const string ExplorerAppIdAtDesktop = "5f7b5f1e01b83767";
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs the action, trying again a few times while it fails with an I/O error (a file being written, say).</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public class Clock
    {
        public static Clock System { get; } = new();

        public DateTime DateTimeToday() => DateTime.Today;
    }
}
