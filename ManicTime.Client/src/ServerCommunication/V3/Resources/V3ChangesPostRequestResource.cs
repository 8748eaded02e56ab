/*
 * Groups a schema, an environment id, a last change id and an array of changes into one request
 * object.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3ChangesPostRequestResource
    {
        public V3ChangesPostRequestResource()
        {
        }

        public V3TimelineSchemaResource Schema { get; set; }
        public string ExpectedEnvironmentId { get; set; }

        public string ExpectedLastChangeId { get; set; }
        public V3ChangeResource[] Changes { get; set; }
    }
}
