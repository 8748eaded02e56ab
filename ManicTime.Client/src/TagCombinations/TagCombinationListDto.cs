/*
 * Storage form of a TagCombinationList, written to and read from the document database. Timestamp
 * is kept as a formatted string and converted back to a RandomSequence via Parse. CreateDto and
 * CreateTagCombinationList convert in the two directions and copy the id and cache timestamp
 * unchanged.
 */
using System.Linq;

namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListDto
    {
        public int TagCombinationListId { get; set; }

        /// <summary>
        /// Filled from document metadata rather than from the stored body.
        /// </summary>
        public string Timestamp { get; set; }

        public string CacheTimestamp { get; set; }

        public TagCombinationDto[] TagCombinations { get; set; }

        public TagCombinationList CreateTagCombinationList()
        {
            // Timestamp is parsed with RandomSequence.Parse, so the result is only as valid as the
            // stored string.
            return new TagCombinationList(
                TagCombinationListId,
                CacheTimestamp,
                TagCombinations,
                ManicTime.Storage.RandomSequence.Parse(Timestamp));
        }

        /// <summary>
        /// Null input gives null; an unsaved list has a null Timestamp, so the DTO carries a null
        /// string.
        /// </summary>
        public static TagCombinationListDto CreateDto(TagCombinationList tagCombinationList)
        {
            return tagCombinationList == null
                ? null
                : new TagCombinationListDto
                {
                    TagCombinationListId = tagCombinationList.TagCombinationListId,
                    TagCombinations = tagCombinationList.TagCombinations.Select(TagCombinationDto.CreateDto).ToArray(),
                    CacheTimestamp = tagCombinationList.CacheTimestamp,
                    Timestamp = tagCombinationList.Timestamp?.Format()
                };
        }
    }
}
