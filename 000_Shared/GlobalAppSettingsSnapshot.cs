using System.Collections.Generic;
using System.Text.Json;

namespace Oblatix.ManicTime.Shared
{
    public class GlobalAppSettingsSnapshot
    {
        static readonly JsonSerializerOptions ValueOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        internal GlobalAppSettingsSnapshot(IReadOnlyDictionary<string, JsonElement> values)
        {
            Values = values;
        }

        internal IReadOnlyDictionary<string, JsonElement> Values { get; }

        public T Get<T>(string key)
        {
            return Values.TryGetValue(key, out var value) ? value.Deserialize<T>(ValueOptions) : default(T);
        }

        public string DataDir()
        {
            return Get<string>("paths.dataDir");
        }
    }
}
