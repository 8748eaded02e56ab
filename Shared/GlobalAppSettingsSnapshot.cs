/*
 * A read-only view over a key-to-JSON dictionary of settings that turns stored JSON values into
 * typed results on request; the database and path lookups are Get calls with fixed key layouts.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Oblatix.ManicTime.Shared
{
    public class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
    {
        /// <summary>
        /// Property names match in any casing, and enums are read from their names as strings.
        /// </summary>
        static readonly JsonSerializerOptions ValueOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };

        internal GlobalAppSettingsSnapshot(IReadOnlyDictionary<string, JsonElement> values)
        {
            Values = values;
        }

        internal IReadOnlyDictionary<string, JsonElement> Values { get; }

        public T Get<T>(string key)
        {
            // A missing key gives default(T), which is null for strings and reference types and
            // zero for numbers. A present value is deserialized anew on every call.
            return Values.TryGetValue(key, out var value) ? value.Deserialize<T>(ValueOptions) : default(T);
        }

        /// <summary>
        /// Database settings are keys such as "database.Core.SQLite.name"; null when not set.
        /// </summary>
        public string GetDatabaseSetting(string databaseName, string databaseType, string key)
        {
            return Get<string>(string.Format("database.{0}.{1}.{2}", databaseName, databaseType, key));
        }

        public string GetConnectionString(string databaseName, string databaseType)
        {
            // For example, ("Core", "SQLite") reads the key
            // "database.Core.SQLite.connectionString".
            return GetDatabaseSetting(databaseName, databaseType, "connectionString");
        }

        public string DataDir()
        {
            return Get<string>("paths.dataDir");
        }
    }
}
