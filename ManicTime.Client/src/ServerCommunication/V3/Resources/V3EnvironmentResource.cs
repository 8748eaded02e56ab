/*
 * Copies seven fields of a SystemEnvironment into same-named properties, giving the flat shape
 * that V3EnvironmentGetResource nests under Environment.
 */
using Oblatix.ManicTime.Shared.SystemInformation;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3EnvironmentResource
    {
        public V3EnvironmentResource()
        {
        }

        public string Application { get; set; }
        public string DeviceAddress { get; set; }
        public string DeviceName { get; set; }
        public string DeviceSystemName { get; set; }
        public string DotNet { get; set; }
        public string EnvironmentId { get; set; }
        public string OperatingSystem { get; set; }

        /// <summary>
        /// There is no null check, so a null e throws NullReferenceException. Because of this,
        /// V3EnvironmentGetResource.Create also throws when the timeline environment has no inner
        /// environment.
        /// </summary>
        public static V3EnvironmentResource Create(SystemEnvironment e)
        {
            return new V3EnvironmentResource()
            {
                Application = e.Application,
                DeviceAddress = e.DeviceAddress,
                DeviceName = e.DeviceName,
                DeviceSystemName = e.DeviceSystemName,
                DotNet = e.DotNet,
                EnvironmentId = e.EnvironmentId,
                OperatingSystem = e.OperatingSystem
            };
        }
    }
}
