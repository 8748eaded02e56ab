/*
 * Change event passed to the observer. A null before snapshot marks a creation, a null after
 * snapshot marks a deletion, and both set means an update.
 */
namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListSaved
    {
        public TagCombinationListSaved(TagCombinationList tagCombinationListBeforeSave, TagCombinationList tagCombinationListAfterSave)
        {
            TagCombinationListBeforeSave = tagCombinationListBeforeSave;
            TagCombinationListAfterSave = tagCombinationListAfterSave;
        }

        /// <summary>
        /// Takes the id from the before snapshot, falling back to after; if both are null this
        /// throws NullReferenceException.
        /// </summary>
        public int TagCombinationListId => TagCombinationListBeforeSave?.TagCombinationListId ?? TagCombinationListAfterSave.TagCombinationListId;

        public TagCombinationList TagCombinationListBeforeSave { get; }

        public TagCombinationList TagCombinationListAfterSave { get; }
    }
}
