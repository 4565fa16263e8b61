namespace Tallavel.Agent.Common
{
    using System;
    using System.Text.RegularExpressions;

    public static class StringUtil
    {
        /// <summary>
        /// Phrases are compared after folding case when asked and turning every run of characters
        /// that are neither letters nor digits into one space. Equal phrases match, and so does a
        /// phrase that is the other's leading words, so this is symmetric but not transitive. Null
        /// matches only null.
        /// </summary>
        public static bool IsFuzzyMatch(string x, string y, bool ignoreCase)
        {
            if (x == null || y == null)
            {
                return x == y;
            }

            var first = Words(x, ignoreCase);
            var second = Words(y, ignoreCase);
            var shorter = first.Length <= second.Length ? first : second;
            var longer = first.Length <= second.Length ? second : first;
            return longer == shorter || longer.StartsWith(shorter + " ", StringComparison.Ordinal);
        }

        private static string Words(string phrase, bool ignoreCase)
        {
            var words = Regex.Replace(phrase, @"[^\p{L}\p{Nd}]+", " ").Trim();
            return ignoreCase ? words.ToLowerInvariant() : words;
        }
    }
}
