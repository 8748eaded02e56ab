/*
 * Holds a short environment identity, its id and device name, used by TimelineResource and
 * V3TimelineUpdateResource.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3SystemEnvironment
    {
        public V3SystemEnvironment()
        {
        }

        public string EnvironmentId { get; set; }
        public string DeviceName { get; set; }
    }
}
