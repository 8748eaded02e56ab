/*
 * Transfer form of TagCombination, converted in both directions by passing the same tag array and
 * notes through.
 */
namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationDto
    {
        public TagCombinationDto(string[] tags, string notes)
        {
            Tags = tags;
            Notes = notes;
        }

        public string[] Tags { get; }

        public string Notes { get; }

        public TagCombination CreateTagCombination()
        {
            return new TagCombination(
                tags: Tags,
                notes: Notes);
        }

        /// <summary>
        /// A null combination gives a null DTO instead of throwing, so optional values convert
        /// without a check.
        /// </summary>
        public static TagCombinationDto CreateDto(TagCombination tagCombination)
        {
            return tagCombination == null 
                ? null 
                : new TagCombinationDto(
                    tags: tagCombination.Tags,
                    notes: tagCombination.Notes);
        }
    }
}
