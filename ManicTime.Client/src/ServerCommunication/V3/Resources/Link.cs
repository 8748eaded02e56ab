/*
 * Pairs a relation name with an address and lets callers pick one address from an array by exact
 * relation name.
 */
using System.Linq;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class Link
    {
        public Link()
        {
        }

        public string Rel { get; set; }

        public string Href { get; set; }
    }

    public static class LinkExtensions
    {
        public static string Url(this Link[] links, string rel)
        {
            // A null array or no match yields null. The string comparison is ordinal and
            // case-sensitive. SingleOrDefault throws InvalidOperationException if two links share
            // the rel.
            return links?.SingleOrDefault(l => l.Rel == rel)?.Href;
        }
    }
}
