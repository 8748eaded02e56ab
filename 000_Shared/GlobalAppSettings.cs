using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// Settings kept as flat keys in one JSON file; a missing file means all defaults.
    /// </summary>
    public class GlobalAppSettings
    {
        static readonly JsonSerializerOptions FileOptions = new JsonSerializerOptions { WriteIndented = true };
        readonly string _settingsFilePath;
        readonly object _sync = new object();
        GlobalAppSettingsSnapshot _snapshot;

        public GlobalAppSettings(string settingsFilePath)
        {
            _settingsFilePath = settingsFilePath;
            var values = File.Exists(settingsFilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(settingsFilePath))
                : new Dictionary<string, JsonElement>();
            _snapshot = new GlobalAppSettingsSnapshot(values);
        }

        public GlobalAppSettingsSnapshot GetSnapshot()
        {
            lock (_sync)
                return _snapshot;
        }

        public GlobalAppSettingsUpdater GetUpdater()
        {
            return new GlobalAppSettingsUpdater(this, GetSnapshot().Values);
        }

        internal void Commit(Dictionary<string, JsonElement> values)
        {
            lock (_sync)
            {
                File.WriteAllText(_settingsFilePath, JsonSerializer.Serialize(values, FileOptions));
                _snapshot = new GlobalAppSettingsSnapshot(values);
            }
        }
    }
}
