using System;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Tags
{
    public static class TagUtil
    {
        /// <summary>
        /// Splits a comma-separated tag combination into its tags, trimmed, each once whatever its casing (the first
        /// casing wins). Example: "Work, home,work" gives Work, home.
        /// </summary>
        public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(string tagCombination)
        {
            return (tagCombination ?? string.Empty).Split(',')
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
