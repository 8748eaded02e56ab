/*
 * Builds a changed copy of the settings values and hands the whole copy back to the settings
 * object on Commit; the values it was built from are left untouched.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// Collects changes on a copy of the settings; nothing is stored until Commit.
    /// </summary>
    public class GlobalAppSettingsUpdater : IDisposable
    {
        readonly GlobalAppSettings _settings;
        readonly Dictionary<string, JsonElement> _values;

        internal GlobalAppSettingsUpdater(GlobalAppSettings settings, IReadOnlyDictionary<string, JsonElement> values)
        {
            _settings = settings;
            // The values are copied so that changes stay local until Commit.
            _values = new Dictionary<string, JsonElement>(values);
        }

        public void UpdateDefault(string key, object value)
        {
            // A key that is already present, including one set by an earlier call, keeps its
            // value.
            if (!_values.ContainsKey(key))
                _values[key] = JsonSerializer.SerializeToElement(value);
        }

        public void Commit()
        {
            _settings.Commit(_values);
        }

        public void Dispose()
        {
        }
    }
}
