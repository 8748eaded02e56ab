/*
 * Flattens a TimelineEnvironment into plain fields, with its inner environment converted by
 * V3EnvironmentResource.Create.
 */
using Shared.Storage.Timelines.Diagnostics;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3EnvironmentGetResource
    {
        public V3EnvironmentGetResource()
        {
        }

        public string DeviceDisplayName { get; set; }
        public System.DateTimeOffset UpdatedUtcTime { get; set; }
        public string TimeStamp { get; set; }
        public V3EnvironmentResource Environment { get; set; }

        /// <summary>
        /// A null t throws NullReferenceException on the first member access; there is no null
        /// guard as in V3ChangeResource.Create.
        /// </summary>
        public static V3EnvironmentGetResource Create(TimelineEnvironment t)
        {
            return new V3EnvironmentGetResource()
            {
                DeviceDisplayName = t.DeviceDisplayName,
                UpdatedUtcTime = t.UpdatedUtcTime,
                TimeStamp = t.Timestamp.ToString(),
                Environment = V3EnvironmentResource.Create(t.Environment)
            };
        }
    }
}
