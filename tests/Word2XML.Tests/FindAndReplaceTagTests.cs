/*
 * Checks FindAndReplaceTag on literal strings: StructureNLM moves the tags of a structured copy
 * onto the original reference text, FinalizeNLMStructure renames and groups tags into the NLM
 * form, and InitialsFormat reshapes initials. Each test builds a new instance or calls the static
 * method, so no state carries between tests.
 */
using Xunit;

namespace Word2XML.Tests
{
    public class FindAndReplaceTagTests
    {
        [Fact]
        public void StructureNLM_PlacesTheStructuredTagsIntoTheOriginalReference()
        {
            // The tagged copy has no comma between surname and given-names, but the original does.
            // The expected result keeps ", ", so separators come from the original text and only
            // the tags come from the copy.
            string result = new FindAndReplaceTag().StructureNLM("Smith, J. (2010). A title. Journal of Things, 5, 10-20.",
                "<ref><citation><name><surname>Smith</surname><given-names>J.</given-names></name> (<year>2010</year>). <articleTitle>A title</articleTitle>. <journalTitle>Journal of Things</journalTitle>, <vol>5</vol>, <pageFirst>10</pageFirst>-<pageLast>20</pageLast>.</citation></ref>",
                "r1", "", true, "");

            Assert.Contains("<mixed-citation publication-type=\"other\">", result);
            // Newlines and double spaces are stripped before comparing, so the check ignores how
            // the output is indented.
            Assert.Contains("<name><surname>Smith</surname>, <given-names>J.</given-names></name> (<year>2010</year>). <articleTitle>A title</articleTitle>. <journalTitle>Journal of Things</journalTitle>, <vol>5</vol>, <pageFirst>10</pageFirst>-<pageLast>20</pageLast>.",
                result.Replace("\n", "").Replace("  ", ""));
            // The original "5, 5." holds only two fives, while the copy tags three. The expected
            // output keeps vol and issue in order and drops the pageFirst tag, which has no text
            // left to cover.
            Assert.Contains("<vol>5</vol>, <issue>5</issue>.</mixed-citation>", new FindAndReplaceTag().StructureNLM("5, 5.",
                "<ref><citation><vol>5</vol>, <issue>5</issue>, <pageFirst>5</pageFirst>.</citation></ref>", "r1", "", true, "").Replace("\n", ""));
        }

        [Fact]
        public void StructureNLM_FallsBackToThePlainReferenceWhenTheStructuredCopyIsBroken()
        {
            // The copy is unclosed XML, so the plain reference is returned inside citation, not
            // mixed-citation. The id sits on ref, and "&" is escaped as "&amp;".
            Assert.Equal("<ref id=\"r1\"><citation publication-type=\"other\">Smith &amp; Jones</citation></ref>",
                new FindAndReplaceTag().StructureNLM("Smith & Jones", "<ref><citation>", "r1", "", true, ""));
        }

        [Fact]
        public void FinalizeNLMStructure_EnclosesAuthorsRenamesToNlmAndSetsTypeAndId()
        {
            // The id "ref5" is expected to become "B5". The two adjacent author elements are
            // wrapped in one author person-group. journal-title, first-page and last-page become
            // source, fpage and lpage under a journal type.
            string result = new FindAndReplaceTag().FinalizeNLMStructure(
                "<ref><citation><author><surname>Smith</surname></author>, <author><surname>Jones</surname></author> (2010). <article-title>T</article-title>. <journal-title>J</journal-title>, <first-page>1</first-page>-<last-page>2</last-page>.</citation></ref>",
                true, "", "", "ref5").Replace("\n", "").Replace("  ", "");

            Assert.StartsWith("<ref id=\"B5\"><mixed-citation publication-type=\"journal\"><person-group person-group-type=\"author\"><author><surname>Smith</surname></author>, <author><surname>Jones</surname></author></person-group> (2010).", result);
            Assert.Contains("<source>J</source>, <fpage>1</fpage>-<lpage>2</lpage>", result);
        }

        [Fact]
        public void FinalizeNLMStructure_RenamesBookParts()
        {
            // With article-title, journal-title and publisher-name together, the expected output
            // types the entry as a book and renames the titles to chapter-title and book-title.
            string result = new FindAndReplaceTag().FinalizeNLMStructure("<ref><citation><article-title>Ch</article-title> <journal-title>B</journal-title> <publisher-name>P</publisher-name></citation></ref>", true, "", "").Replace("\n", "").Replace("  ", "");

            Assert.Contains("<mixed-citation publication-type=\"book\"><chapter-title>Ch</chapter-title> <book-title>B</book-title> <publisher-name>P</publisher-name></mixed-citation>", result);
        }

        [Fact]
        public void FinalizeNLMStructure_FailsOnUnreadableInput()
        {
            // Unreadable input yields the literal string "fail" rather than an exception.
            Assert.Equal("fail", new FindAndReplaceTag().FinalizeNLMStructure("<ref><citation>", true, "", ""));
        }

        [Theory]
        [InlineData("J A", true, true, "J. A.")]
        [InlineData("J A", true, false, "J.A.")]
        [InlineData("J.A.", false, true, "J A")]
        [InlineData("J. A.", false, false, "JA")]
        [InlineData("John A", true, true, "John A.")]
        public void InitialsFormat_FormatsDotsAndSpaces(string name, bool dot, bool space, string expected)
        {
            // dot adds or strips the period after single-letter initials and space adds or strips
            // the gap between them. A full given name such as "John" is left alone, so "John A"
            // gives "John A.".
            Assert.Equal(expected, FindAndReplaceTag.InitialsFormat(name, dot, space, false));
        }

        [Fact]
        public void InitialsFormat_DropsMarkupFromXml()
        {
            // With the last flag true, tags are removed before the initials are formatted.
            Assert.Equal("J. A.", FindAndReplaceTag.InitialsFormat("<b>J A</b>", true, true, true));
        }
    }
}
