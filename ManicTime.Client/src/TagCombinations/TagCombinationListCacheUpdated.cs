/*
 * Carries one tag combination list, set at construction and exposed read-only.
 */
namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListCacheUpdated
    {
        public TagCombinationListCacheUpdated(TagCombinationList tagCombinationList)
        {
            TagCombinationList = tagCombinationList;
        }

        public TagCombinationList TagCombinationList { get; }
    }
}
