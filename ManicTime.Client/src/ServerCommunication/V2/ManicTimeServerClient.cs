/*
 * Gives the V2 tag combination list endpoint path, relative to the server base address, and the
 * JSON shapes of that list and its combinations.
 */
namespace ManicTime.Client.ServerCommunication.V2.Client
{
    public static class ManicTimeServerClient
    {
        public static string GetTagCombinationListApiEndpoint()
        {
            return "manictime/v2/tagcombinationlist";
        }
    }
}

namespace ManicTime.Client.ServerCommunication.V2.Resources
{
    public class TagCombinationListResource
    {
        public int? TagCombinationListId { get; set; }
        public string CacheTimestamp { get; set; }
        public TagCombinationResource[] TagCombinations { get; set; }
    }

    /// <summary>
    /// One combination as the server keeps it: comma-separated tags.
    /// </summary>
    public class TagCombinationResource
    {
        public string Tags { get; set; }
    }
}
