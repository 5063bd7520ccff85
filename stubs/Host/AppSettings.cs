// Stand-in of the host's settings: settings.json in the host's data folder.
using System.Text.Json;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public static class SettingNames
    {
        public const string Interop_JumpListIndexEnabled = "Interop_JumpListIndexEnabled";
    }

    public interface IGlobalAppSettingsSnapshot : IDisposable
    {
        T? Get<T>(string name);

        string DataDir();
    }

    public class GlobalAppSettings
    {
        private readonly string _dataDir;

        public GlobalAppSettings(string dataDir)
        {
            _dataDir = dataDir;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            var file = Path.Combine(_dataDir, "settings.json");
            var values = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)) ?? new()
                : new Dictionary<string, JsonElement>();
            return new Snapshot(_dataDir, values);
        }

        /// <summary>The settings are read from the file when asked; nothing here changes them while the host runs.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged) => new NoSubscription();

        private sealed class NoSubscription : IDisposable
        {
            public void Dispose()
            {
            }
        }

        private sealed class Snapshot(string dataDir, Dictionary<string, JsonElement> values) : IGlobalAppSettingsSnapshot
        {
            public T? Get<T>(string name) => values.TryGetValue(name, out var value) ? value.Deserialize<T>() : default;

            public string DataDir() => dataDir;

            public void Dispose()
            {
            }
        }
    }
}
