/*
 * Checks the static RegularExpression builders: escaping of a single key, joining several keys,
 * and loosening a built pattern.
 */
using System.Collections.Generic;
using Xunit;

namespace Word2XML.Tests
{
    public class RegularExpressionTests
    {
        /// <summary>
        /// A \b is added only next to a word character, so "(2010)" gets none. With the generic
        /// flag, letters become \p{L}+ and digits \d+.
        /// </summary>
        [Theory]
        [InlineData("J. Smith", true, false, @"\bJ\. Smith\b")]
        [InlineData("(2010)", true, false, @"\(2010\)")]
        [InlineData("J. Smith", false, false, @"J\. Smith")]
        [InlineData("Vol 12", true, true, @"\b\p{L}+ \d+\b")]
        public void BuildRegularExpression_EscapesAndBoundsWords(string key, bool bound, bool generic, string expected)
        {
            Assert.Equal(expected, RegularExpression.BuildRegularExpression(key, bound, generic));
        }

        [Fact]
        public void BuildRegularExpression_JoinsKeysLongestFirst()
        {
            // Keys are joined longest first so "abc d" is tried before its prefix "ab". An empty
            // list gives an empty pattern.
            Assert.Equal(@"abc d|ab", RegularExpression.BuildRegularExpression(new List<string> { "ab", "abc d" }));
            Assert.Equal(string.Empty, RegularExpression.BuildRegularExpression(new List<string>()));
        }

        [Fact]
        public void FlexyRegularExpression_LoosensDotsCommasAndSpaces()
        {
            // An escaped dot becomes one or more dots plus optional spaces, "[,]? " becomes a
            // comma-or-space choice, and \# becomes a capture of any one character.
            Assert.Equal(@"J[\.]+[\s]*Smith(?:[,][\s]*|[,]?[\s]+)A(.)", RegularExpression.FlexyRegularExpression(@"J\. Smith[,]? A\#"));
        }
    }
}
