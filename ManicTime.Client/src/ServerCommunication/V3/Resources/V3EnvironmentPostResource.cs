/*
 * Holds a single environment id string and nothing else.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3EnvironmentPostResource
    {
        public V3EnvironmentPostResource()
        {
        }

        public string ReplaceEnvironmentId { get; set; }
    }
}
