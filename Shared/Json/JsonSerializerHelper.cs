/*
 * Serializes objects with Newtonsoft.Json into compact, camel-cased JSON through one shared
 * settings object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Shared.Json
{
    public static class JsonSerializerHelper
    {
        /// <summary>
        /// Property names are camel-cased, so a property named DeviceName is written as
        /// "deviceName".
        /// </summary>
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
        };

        /// <summary>
        /// Camel-cased JSON on one line.
        /// </summary>
        public static string UninttendedSerialize(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.None, Settings);
        }
    }
}
