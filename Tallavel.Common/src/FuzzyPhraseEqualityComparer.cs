/*
 * Hands equality of phrases to StringUtil.IsFuzzyMatch, with the case flag fixed when the instance
 * is built. The static properties create a new instance on every read.
 */
using System.Collections;
using System.Collections.Generic;
using Tallavel.Agent.Common;

namespace Tallavel.Common {
  public class FuzzyPhraseEqualityComparer : IEqualityComparer<string> {
    private readonly bool _ignoreCase;

    public static FuzzyPhraseEqualityComparer IgnoreCase {
      get { return new FuzzyPhraseEqualityComparer(ignoreCase: true); }
    }

    public static FuzzyPhraseEqualityComparer ConsiderCase {
      get { return new FuzzyPhraseEqualityComparer(ignoreCase: false); }
    }

    public FuzzyPhraseEqualityComparer() {
      _ignoreCase = false;
    }

    public FuzzyPhraseEqualityComparer(bool ignoreCase) {
      _ignoreCase = ignoreCase;
    }

    public bool Equals(string x, string y) {
      return StringUtil.IsFuzzyMatch(x, y, _ignoreCase);
    }

    /// <summary>
    /// A constant hash puts strings that match fuzzily but differ in text into the same bucket, as
    /// the hashing contract demands for equal items.
    /// </summary>
    public int GetHashCode(string obj) {
      // uber hack, hashCodes are never unique, so use equality check for all
      return 1;
    }
  }
}
