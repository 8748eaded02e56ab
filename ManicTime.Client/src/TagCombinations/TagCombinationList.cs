/*
 * Immutable in-memory form of a stored tag combination list. It is built either from stored
 * TagCombinationDto items or from raw tag strings that all share one notes value. The Timestamp
 * marks the stored version.
 */
using System.Linq;
using Oblatix.ManicTime.Shared.Tags;

namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationList
    {
        public TagCombinationList(
            int tagCombinationListId,
            string cacheTimestamp,
            TagCombinationDto[] tagCombinations,
            ManicTime.Storage.RandomSequence timestamp)
        {
            TagCombinationListId = tagCombinationListId;
            CacheTimestamp = cacheTimestamp;
            // Each stored item is rebuilt through its own CreateTagCombination, keeping order.
            TagCombinations = tagCombinations.Select(x => x.CreateTagCombination()).ToArray();
            Timestamp = timestamp;
        }

        public TagCombinationList(
            int tagCombinationListId,
            string cacheTimestamp,
            string[] tagCombinations,
            string notes,
            ManicTime.Storage.RandomSequence timestamp)
        {
            TagCombinationListId = tagCombinationListId;
            CacheTimestamp = cacheTimestamp;
            // Each string is split into single tags by TagUtil, and every resulting combination
            // gets the same notes value.
            TagCombinations = tagCombinations.Select(tc => new TagCombination(
                TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tc),
                notes
            )).ToArray();
            Timestamp = timestamp;
        }

        public int TagCombinationListId { get; }

        public string CacheTimestamp { get; }

        public TagCombination[] TagCombinations { get; }

        /// <summary>
        /// Null means the list has not been stored yet; TagCombinationListDatabase uses this to
        /// choose between creating and updating.
        /// </summary>
        public ManicTime.Storage.RandomSequence Timestamp { get; }
    }
}
