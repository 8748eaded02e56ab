/*
 * Result of a server tag combination read: an ETag paired with the combination strings.
 */
namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
    public class ServerTagCombinationList
    {
        /// <summary>
        /// Shared instance with both values null; being static readonly, every read returns this
        /// same object.
        /// </summary>
        public static readonly ServerTagCombinationList NoChanges = new ServerTagCombinationList(
            eTag: null,
            tagCombinations: null);

        public ServerTagCombinationList(
            string eTag,
            string[] tagCombinations)
        {
            ETag = eTag;
            TagCombinations = tagCombinations;
        }

        public string ETag { get; }

        public string[] TagCombinations { get; }
    }
}
