/*
 * String helpers that truncate to a length and compare without regard to case.
 */
using System;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static string Left(this string s, int length)
        {
            // For example, Left("abcdef", 3) gives "abc", and shorter strings come back unchanged.
            return s.Length <= length ? s : s.Substring(0, length);
        }

        public static bool EqualsIgnoringCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
