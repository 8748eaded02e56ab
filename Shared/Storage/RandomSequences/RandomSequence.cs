/*
 * Identifies a step in a sequence by a number plus a random hex part. Create and Next make new
 * values, and Format and Parse convert to and from text. Ordering looks at the number alone, while
 * equality and hashing use both parts. So 3-aa and 3-bb sort as equal but are not Equal.
 */
using System;

namespace ManicTime.Storage
{
    /// <summary>
    /// A sequence number with a random part, written "12-9f3a0c21"; order follows the number, equality takes both.
    /// </summary>
    public class RandomSequence : IEquatable<RandomSequence>, IComparable<RandomSequence>
    {
        public RandomSequence(int sequence, string random)
        {
            Sequence = sequence;
            // A null random part becomes empty. Format then writes the bare number, and equality
            // treats null and empty as the same.
            Random = random ?? string.Empty;
        }

        public int Sequence { get; }

        public string Random { get; }

        public static RandomSequence Create(int sequence)
        {
            // Next() is never negative, so the random part is always eight lowercase hex digits;
            // for example, 255 gives "000000ff".
            return new RandomSequence(sequence, System.Random.Shared.Next().ToString("x8"));
        }

        public RandomSequence Next()
        {
            // Each call draws a fresh random part. Calling Next twice on the same value gives two
            // unequal results with the same number.
            return Create(Sequence + 1);
        }

        public string Format()
        {
            return Random.Length == 0 ? Sequence.ToString() : Sequence + "-" + Random;
        }

        /// <summary>
        /// Null for null; "12" alone is a sequence without random part.
        /// </summary>
        public static RandomSequence Parse(string value)
        {
            if (value == null)
                return null;
            var separator = value.IndexOf('-');
            // Splits at the first dash, so "12-9f3a" gives 12 and "9f3a". If the text before the
            // dash, or the whole text when there is no dash, is not an int, int.Parse throws.
            return separator < 0
                ? new RandomSequence(int.Parse(value), null)
                : new RandomSequence(int.Parse(value.Substring(0, separator)), value.Substring(separator + 1));
        }

        public override string ToString()
        {
            return Format();
        }

        public int CompareTo(RandomSequence other)
        {
            // Only Sequence is compared, so 3-aa and 3-bb give 0 even though Equals returns false.
            // Any value sorts after null.
            return other == null ? 1 : Sequence.CompareTo(other.Sequence);
        }

        public bool Equals(RandomSequence other)
        {
            return other is not null && Sequence == other.Sequence && Random == other.Random;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RandomSequence);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Sequence, Random);
        }

        public static bool operator ==(RandomSequence a, RandomSequence b)
        {
            return a is null ? b is null : a.Equals(b);
        }

        public static bool operator !=(RandomSequence a, RandomSequence b)
        {
            return !(a == b);
        }
    }
}
