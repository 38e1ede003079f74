/*
 * Runs Program.Main end to end on a generated .docx in a fresh temporary folder and checks the XML
 * it writes beside it. It also unit-tests StyleName, ProcessReferenceLinking and the XPath editing
 * helpers on a hand-built document. Parallel runs are disabled for the assembly because one test
 * swaps the process-wide Console.Out, and parallel tests would capture each other's output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Word2XML.Tests
{
    public class ProgramTests
    {
        private static string NewFolder()
        {
            // The GUID in "N" format (32 hex digits, no hyphens) makes each folder unique, so runs
            // never see each other's files. Folders are not deleted afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "Word2XML-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void Main_ConvertsEachDocxOfTheFolderToComponentXml()
        {
            string folder = NewFolder();
            string docx = Path.Combine(folder, "paper.docx");
            Docx.Write(docx);
            // This snapshot is compared at the end of the test, to require that conversion leaves
            // the source .docx byte-for-byte unchanged.
            byte[] before = File.ReadAllBytes(docx);

            // Main takes the folder and is expected to write paper.xml, named after paper.docx,
            // into the same folder.
            Program.Main(new[] { folder });

            string xml = File.ReadAllText(Path.Combine(folder, "paper.xml"));
            Assert.Contains("<header>\n<publicationMeta level=\"unit\"/>", xml);
            // Ids are built from the file name "paper" plus a four-digit counter. The tempered
            // group forbids a </section> before Methods, so the level 2 heading must nest inside
            // the Introduction section.
            Assert.Matches(@"<section xml:id=""paper-sec-0001"">\s*<title>Introduction</title>(?:(?!</section>)[\s\S])*<section xml:id=""paper-sec-0002"">\s*<title>Methods</title>", xml);
            Assert.Matches(@"<list style=""1"" xml:id=""[^""]+"">\s*<listItem xml:id=""[^""]+"">Item one</listItem>\s*<listItem xml:id=""[^""]+"">Item two</listItem></list>", xml);
            Assert.Matches(@"<list style=""a""[^>]*>\s*<listItem[^>]*>Letter one</listItem>", xml);
            Assert.Matches(@"<list style=""bulleted""[^>]*>\s*<listItem[^>]*>Bullet one</listItem>", xml);
            Assert.Matches(@"<blockFixed type=""quotation""[^>]*>\s*<p>A long quotation", xml);
            // One colspec is expected per column, two here, each aligned left.
            Assert.Matches(@"<table[^>]*>\s*<tgroup>\s*<colspec colnum=""1"" align=""left""/>\s*<colspec colnum=""2"" align=""left""/>\s*<row>\s*<entry[^>]*><p>Name</p></entry>", xml);
            // Small caps text is expected uppercased inside sc, while Caps text is uppercased with
            // no element. A Courier New run becomes a computerUserInput span.
            Assert.Contains("<b><i>both</i></b>x<sup>2</sup>H<sub>2</sub>O <sc>SMALL</sc> CAPS <span type=\"computerUserInput\">code()</span>", xml);
            Assert.Contains("Tagged <articleTitle>An article</articleTitle>, <bookTitle>A book</bookTitle> and <otherTitle>Another</otherTitle>.", xml);
            // A paragraph whose mark and runs are all Courier New becomes a code line with its
            // text in CDATA.
            Assert.Contains("<line><![CDATA[int x = 1;]]></line>", xml);
            // "Figure 1." is split into the label "1.", the name "Figure" and the caption text. At
            // 410 and 411, "Table" and "Exhibit" captions map to tabular and featureFixed.
            Assert.Matches(@"<figure xml:id=""paper-fig-0001"">\s*<label>1.</label>\s*<title type=""figureName"">Figure</title>[\s\S]*<caption>Overview of things</caption>", xml);
            Assert.Contains("<tabular xml:id=\"paper-tbl-0001\">", xml);
            Assert.Contains("<featureFixed xml:id=\"paper-feafxd-0001\">", xml);
            // "Table 10" links to tbl-0002, the second table, so the match for "Table 1" must not
            // fire inside "Table 10".
            Assert.Contains("(see <link href=\"paper-fig-0001\">Figure 1</link> and <link href=\"paper-tbl-0001\">Table 1</link>, <link href=\"paper-tbl-0002\">Table 10</link>)", xml);
            // The first reference is expected to be parsed into journal parts, with "(2)" as the
            // issue and the en dash written as &ndash;.
            Assert.Matches(@"<bib xml:id=""paper-bib-0001""><citation type=""journal""[^>]*><author><familyName>Smith</familyName>, <givenNames>J.</givenNames></author>[^\n]*<pubYear year=""2010"">2010</pubYear>\). <articleTitle>A title of the article</articleTitle>\. <journalTitle><i>Journal of Things</i></journalTitle>, <vol>5</vol><issue>\(2\)</issue>, <pageFirst>10</pageFirst>&ndash;<pageLast>20</pageLast>", xml);
            Assert.Contains("<pubYear year=\"2012\">2012</pubYear>", xml);
            Assert.Contains("<link href=\"paper-bib-0001\">Smith and Jones (2010)</link>", xml);
            Assert.Contains("<link href=\"paper-bib-0002\">Brown et al. (2012)</link>", xml);
            // Non-ASCII text is written as named entities where one exists, else as hex character
            // references. The check at 419 confirms no character above 127 remains.
            Assert.Contains("Caf&eacute; &ndash; &ldquo;quoted&rdquo; first; Smith&apos;s method. &#x1D400;&#x0101;", xml);
            // The space in the tag "Key words" is encoded as _x0020_ so the tag forms a legal XML
            // element name.
            Assert.Contains("<Key_x0020_words>\n<p>alpha; beta</p></Key_x0020_words>", xml);
            Assert.DoesNotContain(xml, c => c > 127);
            // Only the word broken by a hyphen followed by a space is reported to the hyphen-words
            // file.
            Assert.Equal(new[] { "well- known" }, File.ReadAllLines(Path.Combine(folder, "paper_hyphen-words.txt")));
            // No backup copy of the source may be left behind.
            Assert.False(File.Exists(Path.Combine(folder, "paper_bk.docx")));
            Assert.Equal(before, File.ReadAllBytes(docx));
        }

        [Fact]
        public void Main_AsksForInputWhenTheFolderHoldsNoDocx()
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // An empty folder holds no .docx, so Main should only print its prompt.
                Program.Main(new[] { NewFolder() });
            }
            finally
            {
                // Restored in finally so a throwing Main cannot leave later tests writing into
                // this buffer.
                Console.SetOut(console);
            }
            Assert.Equal("Please provide input...", output.ToString().Trim());
        }

        [Theory]
        [InlineData("Smith, J.", "<name><given-names>J.</given-names><surname>Smith</surname></name>")]
        [InlineData("J. Smith", "<name><given-names>J.</given-names><surname>Smith</surname></name>")]
        [InlineData("Smith, John", "<name><given-names>John</given-names><surname>Smith</surname></name>")]
        [InlineData("van der Berg, J.", "<name><given-names>J.</given-names><particle>van der</particle> <surname>Berg</surname></name>")]
        [InlineData("Smith, J., Jr.", "<name><given-names>J.</given-names><surname>Smith</surname><suffix>Jr</suffix></name>")]
        [InlineData("Smith, J., Jones, A., et al.", "<name><given-names>J.</given-names><surname>Smith</surname></name><name><given-names>A.</given-names><surname>Jones</surname></name><etal>et al</etal>")]
        [InlineData("World Health Organization", "<collab>World Health Organization</collab>")]
        public void StyleName_StructuresEachNameOrder(string authors, string expected)
        {
            // Whatever the input order, the expected output puts given-names first. A particle
            // such as "van der" is split off, "Jr." loses its period, "et al." becomes etal, and a
            // name with no comma or initials becomes a collab.
            Assert.Equal(expected, new Program().StyleName(authors));
        }

        [Fact]
        public void ProcessReferenceLinking_LinksTwoAuthorAndEtAlCitationsToTheirReference()
        {
            XDocument doc = XDocument.Parse(
                "<body><p>As Smith and Jones (2010), Smith (2010) and Brown et al. (2012) showed, unlike Green et al. (2012) or Brown (2011).</p>" +
                "<bib xml_id='b1'><citation><author><familyName>Smith</familyName></author><author><familyName>Jones</familyName></author><pubYear>2010</pubYear></citation></bib>" +
                "<bib xml_id='b2'><citation><author><familyName>Brown</familyName></author><author><familyName>White</familyName></author><author><familyName>Green</familyName></author><pubYear>2012</pubYear></citation></bib></body>");

            // Only author-and-year matches against a bib's first author are linked. Green is the
            // third author of b2 and Brown has no 2011 entry, so those two stay plain text. Both
            // bibs carry xml_id, and its value becomes the xref rid.
            Program.ProcessReferenceLinking(ref doc);

            Assert.Equal("As <xref ref-type=\"bibr\" rid=\"b1\">Smith and Jones (2010)</xref>, <xref ref-type=\"bibr\" rid=\"b1\">Smith (2010)</xref> and <xref ref-type=\"bibr\" rid=\"b2\">Brown et al. (2012)</xref> showed, unlike Green et al. (2012) or Brown (2011).",
                Program.GetInnerXML(doc.Root.Element("p")));
        }

        [Fact]
        public void XPathEditing_ReshapesTheLoadedDocument()
        {
            Program program = new Program();
            program.xDoc = XDocument.Parse("<w:document xmlns:w='urn:w'><w:body><w:p w:class='Heading2'><w:r>Title</w:r></w:p><w:b>one</w:b><w:b>two</w:b><w:i/><w:p w:rsidR='1'>\u00e9</w:p></w:body></w:document>");

            // The namespace is removed first because the later unprefixed XPaths such as "//b"
            // would not match elements still in urn:w.
            program.RemoveNameSpace();
            // The two adjacent b elements merge into one holding "onetwo". The empty i is then
            // dropped, and each r is unwrapped so only its text stays.
            program.ElementMergeTogether("//b");
            program.CleanEmptyElement("//i");
            program.ElementClean("//r");
            program.ElementRename("//body", "section");
            program.AttributeRemove("//p[@rsidR]", "rsidR");
            program.AttributeRename("//p[@class]", "class", "type");
            program.ElementCoverAbove("//b", new XElement("span"));

            XElement section = program.xDoc.Root.Element("section");
            Assert.Equal("<p type=\"Heading2\">Title</p><span><b>onetwo</b></span><p>\u00e9</p>", Program.GetInnerXML(section).Replace("\r\n", "").Replace("\n", "").Replace("  ", ""));
            // A p is not a heading, so it gives 0. After renaming to h2, the level is read as 2.
            Assert.Equal(0, program.HeadingLevel(section));
            program.ElementRename("//p[@type]", "h2");
            Assert.Equal(2, program.HeadingLevel(section));
            // The emoji is one code point made of two UTF-16 chars, so the result has two entries,
            // not three.
            Assert.Equal(new[] { 0xE9, 0x1F600 }, Program.StringToCodePoints("\u00e9\U0001F600"));
        }
    }
}
