/*
 * Immutable pair of a tag array and notes; the array reference is stored as given.
 */
using ManicTime.Storage;

namespace ManicTime.Client.TagCombinations
{
    public class TagCombination
    {
        public TagCombination(string[] tags, string notes)
        {
            Tags = tags;
            Notes = notes;
        }

        public string[] Tags { get; }

        public string Notes { get; }
    }
}
