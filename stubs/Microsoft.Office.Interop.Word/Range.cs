// Stand-in for Microsoft Word's automation interface (Microsoft.Office.Interop.Word): a range over the whole
// document or one paragraph, with its style, list number, find and text, worked on in the .docx through DocumentFormat.OpenXml.
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Microsoft.Office.Interop.Word
{
    public class Range
    {
        private readonly Document document;
        private readonly W.Paragraph paragraph;
        internal int Start;
        internal int Length = -1;

        internal Range(Document document, W.Paragraph paragraph)
        {
            this.document = document;
            this.paragraph = paragraph;
            Find = new Find(this);
            ListFormat = new ListFormat(document, paragraph);
        }

        public Range Duplicate => new Range(document, paragraph);

        public Find Find { get; }

        public ListFormat ListFormat { get; }

        public ListParagraphs ListParagraphs => new ListParagraphs { Count = document.NumberingOf(paragraph) != null ? 1 : 0 };

        /// <summary>
        /// The page count: one more than the page breaks that the body records.
        /// </summary>
        public object get_Information(WdInformation Type)
        {
            return 1 + document.Body.Descendants<W.Break>().Count(b => b.Type?.Value == W.BreakValues.Page) + document.Body.Descendants<W.LastRenderedPageBreak>().Count();
        }

        public Style get_Style()
        {
            return new Style { NameLocal = document.StyleOf(paragraph)?.StyleName?.Val?.Value };
        }

        /// <summary>
        /// Gives the paragraph the style of that name, adding a paragraph style where the document has none.
        /// </summary>
        public void set_Style(object Style)
        {
            string name = (string)Style;
            W.Style style = document.Styles.Elements<W.Style>().FirstOrDefault(s => s.StyleName?.Val?.Value == name);
            if (style == null)
            {
                style = new W.Style(new W.StyleName { Val = name }) { Type = W.StyleValues.Paragraph, StyleId = name.Replace(" ", string.Empty) };
                document.Styles.Append(style);
            }
            (paragraph.ParagraphProperties ??= new W.ParagraphProperties()).ParagraphStyleId = new W.ParagraphStyleId { Val = style.StyleId };
        }

        /// <summary>
        /// Replaces the range's text (the found text, else the whole paragraph) with the value.
        /// </summary>
        public string Text
        {
            set
            {
                List<OpenXmlElement> atoms = Atoms();
                if (Length < 0) Length = TextOf(atoms).Length;
                int position = 0;
                bool placed = false;
                foreach (OpenXmlElement atom in atoms)
                {
                    string text = TextOf(atom);
                    int from = Math.Max(Start - position, 0);
                    int to = Math.Min(Start + Length - position, text.Length);
                    position += text.Length;
                    if (from >= to) continue;
                    string kept = text.Substring(0, from) + (placed ? string.Empty : value) + text.Substring(to);
                    placed = true;
                    atom.InsertAfterSelf(new W.Text(kept) { Space = SpaceProcessingModeValues.Preserve });
                    atom.Remove();
                }
            }
        }

        /// <summary>
        /// The pieces of the paragraph's text in order: its w:t and its tabs.
        /// </summary>
        internal List<OpenXmlElement> Atoms()
        {
            return paragraph.Descendants().Where(e => e is W.Text || e is W.TabChar).ToList();
        }

        internal static string TextOf(List<OpenXmlElement> atoms)
        {
            return string.Concat(atoms.Select(TextOf));
        }

        private static string TextOf(OpenXmlElement atom)
        {
            return atom is W.Text t ? t.Text : "\t";
        }
    }

    public class Find
    {
        private readonly Range range;

        internal Find(Range range)
        {
            this.range = range;
        }

        public string Text { get; set; }

        public bool MatchWildcards { get; set; }

        public void ClearFormatting()
        {
        }

        /// <summary>
        /// Finds Text, as plain text, in the range; when found, the range becomes the found text.
        /// </summary>
        public bool Execute(ref object FindText, ref object MatchCase, ref object MatchWholeWord, ref object MatchWildcards, ref object MatchSoundsLike, ref object MatchAllWordForms,
            ref object Forward, ref object Wrap, ref object Format, ref object ReplaceWith, ref object Replace, ref object MatchKashida, ref object MatchDiacritics, ref object MatchAlefHamza, ref object MatchControl)
        {
            int index = Range.TextOf(range.Atoms()).IndexOf(Text, StringComparison.Ordinal);
            if (index < 0) return false;
            range.Start = index;
            range.Length = Text.Length;
            return true;
        }
    }

    public class ListFormat
    {
        private readonly Document document;
        private readonly W.Paragraph paragraph;

        internal ListFormat(Document document, W.Paragraph paragraph)
        {
            this.document = document;
            this.paragraph = paragraph;
        }

        /// <summary>
        /// The number text that Word shows for the paragraph, as numbered when the document was opened.
        /// </summary>
        public string ListString => paragraph != null && document.ListStrings.TryGetValue(paragraph, out string listString) ? listString : string.Empty;

        /// <summary>
        /// Removes the paragraph's numbering and puts its list string and a tab in front of its text.
        /// </summary>
        public void ConvertNumbersToText(object NumberType)
        {
            string listString = ListString;
            W.ParagraphProperties pPr = paragraph.ParagraphProperties ??= new W.ParagraphProperties();
            pPr.NumberingProperties = new W.NumberingProperties(new W.NumberingId { Val = 0 });
            paragraph.InsertAfter(new W.Run(new W.Text(listString) { Space = SpaceProcessingModeValues.Preserve }, new W.TabChar()), pPr);
        }
    }

    public class ListParagraphs
    {
        public int Count { get; internal set; }
    }
}
