/*
 * String equality comparer that delegates to StringUtil.IsFuzzyMatch, with or without case, for
 * use in collections and LINQ operators.
 */
namespace Tallavel.Agent.Common
{
    using System.Collections.Generic;

    public class FuzzyPhraseEqualityComparer : IEqualityComparer<string>
    {
        private readonly bool _ignoreCase;

        public static FuzzyPhraseEqualityComparer IgnoreCase
        {
            get { return new FuzzyPhraseEqualityComparer(true); }
        }

        public static FuzzyPhraseEqualityComparer ConsiderCase
        {
            get { return new FuzzyPhraseEqualityComparer(false); }
        }

        public FuzzyPhraseEqualityComparer()
        {
            _ignoreCase = false;
        }

        public FuzzyPhraseEqualityComparer(bool ignoreCase)
        {
            _ignoreCase = ignoreCase;
        }

        public bool Equals(string x, string y)
        {
            return StringUtil.IsFuzzyMatch(x, y, _ignoreCase);
        }

        public int GetHashCode(string obj)
        {
            // A constant hash puts every string in one bucket, so hash-based collections decide
            // equality by Equals alone; strings that match fuzzily need not have equal ordinary
            // hashes.
            return 1;
        }
    }
}
