/*
 * Builds one small .docx with the Open XML SDK that packs every feature the conversion test
 * checks: paragraph styles, three numbered lists, run formatting, captions, a merged table cell, a
 * tagged content control and two references. Write assembles the styles part, the numbering part
 * and the body, and its private helpers List, Para, Item, Cell and Run build the repeated
 * elements. The package is saved to the given path when the using declaration disposes it at the
 * end of Write.
 */
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Word2XML.Tests
{
    /// <summary>
    /// Writes the reader-ready .docx that the conversion test and a user's try start from.
    /// </summary>
    public static class Docx
    {
        /// <summary>
        /// Each body paragraph pairs with an assertion in ProgramTests. For example, the citation
        /// sentence names "Smith and Jones (2010)" and "Brown et al. (2012)" so they can link to
        /// the two references at the end. It also holds "well- known" for the hyphen-words file.
        /// "Table 10" must link to the second table caption, not match as "Table 1".
        /// </summary>
        public static void Write(string path)
        {
            using WordprocessingDocument package = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
            // The main part holds the styles, the numbering and the body, so it is added first and
            // the other parts hang off it.
            MainDocumentPart main = package.AddMainDocumentPart();
            // Paragraphs point at StyleId values, which differ from the names: "heading 1" is
            // referenced as "Heading1". Normal is marked default, so a paragraph without a style
            // id falls back to it. The run style ids used in the body (articleTitle, bookTitle,
            // otherTitle) have no definitions here.
            main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(
                new Style(new StyleName { Val = "Normal" }) { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true },
                new Style(new StyleName { Val = "Title" }) { Type = StyleValues.Paragraph, StyleId = "Title" },
                new Style(new StyleName { Val = "heading 1" }) { Type = StyleValues.Paragraph, StyleId = "Heading1" },
                new Style(new StyleName { Val = "heading 2" }) { Type = StyleValues.Paragraph, StyleId = "Heading2" });
            // Each numbering instance n points at abstract list n, so Item(n, ...) picks decimal
            // "%1." for 1, lower letter "%1)" for 2 and a bullet for 3. The test expects these as
            // list styles "1", "a" and "bulleted".
            main.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering(
                List(1, NumberFormatValues.Decimal, "%1."), List(2, NumberFormatValues.LowerLetter, "%1)"), List(3, NumberFormatValues.Bullet, "\u2022"),
                new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 },
                new NumberingInstance(new AbstractNumId { Val = 2 }) { NumberID = 2 },
                new NumberingInstance(new AbstractNumId { Val = 3 }) { NumberID = 3 });
            // Order matters to the expected ids: the Introduction and Methods headings give
            // sec-0001 and sec-0002, and the two Table captions give tbl-0001 and tbl-0002. The
            // indentation Left 1440 / Hanging 360 paragraph is expected as a quotation. The
            // gridSpan 2 cell spans both columns of the last row. The content control tagged "Key
            // words" is expected as an element of that name.
            main.Document = new Document(new Body(
                Para("Title", "A Study of Things"),
                Para("Heading1", "Introduction"),
                new Paragraph(Run("Bold", new Bold()), Run(" and "), Run("italic", new Italic()), Run(" words; Caf\u00e9 \u2013 \u201cquoted\u201d \ufb01rst; Smith\u2019s method. \U0001D400\u0101")),
                new Paragraph(Run("Tagged "), Run("An article", new RunStyle { Val = "articleTitle" }), Run(", "), Run("A book", new RunStyle { Val = "bookTitle" }),
                    Run(" and "), Run("Another", new RunStyle { Val = "otherTitle" }), Run(".")),
                Para(null, "As Smith and Jones (2010) showed, and Brown et al. (2012) agreed, a well- known result (see Figure 1 and Table 1, Table 10)."),
                new Paragraph(Run("both", new Bold(), new Italic()), Run("x"), Run("2", new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }),
                    Run("H"), Run("2", new VerticalTextAlignment { Val = VerticalPositionValues.Subscript }), Run("O "), Run("Small", new SmallCaps()),
                    Run(" "), Run("caps", new Caps()), Run(" "), Run("code()", new RunFonts { Ascii = "Courier New" })),
                new Paragraph(new ParagraphProperties(new ParagraphMarkRunProperties(new RunFonts { Ascii = "Courier New" })), Run("int x = 1;", new RunFonts { Ascii = "Courier New" })),
                Para(null, "Figure 1. Overview of things"),
                Para(null, "Table 1 Results of things"),
                Para(null, "Table 10 Totals of things"),
                Para(null, "Exhibit 1 Sample of things"),
                Para("Heading2", "Methods"),
                Item(1, "Item one"), Item(1, "Item two"),
                Item(2, "Letter one"), Item(2, "Letter two"),
                Item(3, "Bullet one"), Item(3, "Bullet two"),
                new Paragraph(new ParagraphProperties(new Indentation { Left = "1440", Hanging = "360" }), Run("A long quotation set off from the text.")),
                new Table(new TableRow(Cell("Name"), Cell("Value")), new TableRow(Cell("alpha"), Cell("1")),
                    new TableRow(new TableCell(new TableCellProperties(new GridSpan { Val = 2 }), new Paragraph(Run("merged"))))),
                new SdtBlock(new SdtProperties(new Tag { Val = "Key words" }), new SdtContentBlock(Para(null, "alpha; beta"))),
                Para("Heading1", "References"),
                new Paragraph(Run("Smith, J., & Jones, A. (2010). "), Run("A title of the article", new RunStyle { Val = "articleTitle" }), Run(". "), Run("Journal of Things", new Italic()), Run(", 5(2), 10\u201320.")),
                new Paragraph(Run("Brown, K., White, L., & Green, M. (2012). "), Run("The Book Title", new Italic()), Run(", Publisher, New York."))));
        }

        /// <summary>
        /// Builds a single-level list (level index 0) starting at 1, indented 720 twips with a
        /// 360-twip hanging indent. In the level text, %1 stands for the level's number in the
        /// given format, so list 2 shows "a)" and "b)".
        /// </summary>
        private static AbstractNum List(int id, NumberFormatValues format, string text)
        {
            return new AbstractNum(new Level(new StartNumberingValue { Val = 1 }, new NumberingFormat { Val = format }, new LevelText { Val = text },
                new PreviousParagraphProperties(new Indentation { Left = "720", Hanging = "360" })) { LevelIndex = 0 }) { AbstractNumberId = id };
        }

        private static Paragraph Para(string style, string text)
        {
            // With a null style, no style id is given, so the paragraph takes the default Normal
            // style.
            return new Paragraph(new ParagraphProperties(style == null ? null : new ParagraphStyleId { Val = style }), Run(text));
        }

        private static Paragraph Item(int numId, string text)
        {
            // Every item sits at level 0; the numId alone chooses which of the three lists it
            // belongs to.
            return new Paragraph(new ParagraphProperties(new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = numId })), Run(text));
        }

        private static TableCell Cell(string text)
        {
            // A table cell must hold at least one paragraph, so the text is wrapped in one.
            return new TableCell(new Paragraph(Run(text)));
        }

        private static Run Run(string text, params OpenXmlElement[] format)
        {
            // Run properties come before the text, as the schema orders them. Preserve keeps
            // leading and trailing spaces in pieces such as " and ", which would otherwise be
            // dropped when read.
            return new Run(new RunProperties(format.ToArray()), new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        }
    }
}
