/*
 * Holds a user's username and display name, the shape used for a timeline's Owner.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3UserResource
    {
        public V3UserResource()
        {
        }

        public string Username { get; set; }
        public string DisplayName { get; set; }
    }
}
