/*
 * Carries only a Links array, which the Url extension searches by rel.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class HomeResource
    {
        public HomeResource()
        {
        }

        public Link[] Links { get; set; }
    }
}
