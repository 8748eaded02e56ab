/*
 * Holds two strings, Token and Error, together in one response shape.
 */
namespace ManicTime.Client.Storage.ServerCommunication.V3.Resources
{
    public class V3RopcgResponseResource
    {
        public V3RopcgResponseResource()
        {
        }

        public string Token { get; set; }

        public string Error { get; set; }
    }
}
