// Stand-in for Microsoft Word's automation interface (Microsoft.Office.Interop.Word): a document, its paragraphs
// and styles, worked on in the .docx package itself through DocumentFormat.OpenXml.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Microsoft.Office.Interop.Word
{
    public interface _Document
    {
        void SaveAs2(object FileName);
        void Close();
    }

    public class Document : _Document
    {
        internal readonly WordprocessingDocument Package;
        internal readonly Dictionary<W.Paragraph, string> ListStrings = new Dictionary<W.Paragraph, string>();

        public Document(WordprocessingDocument package)
        {
            Package = package;
            // List numbers are worked out only here, once, so a later change to the paragraphs or
            // their numbering does not renumber them; in Word, ListString always reflects the
            // document's current numbering.
            NumberLists();
        }

        internal W.Body Body => Package.MainDocumentPart.Document.Body;

        internal W.Styles Styles => Package.MainDocumentPart.StyleDefinitionsPart?.Styles;

        public Range Content => new Range(this, null);

        public IEnumerable<Paragraph> Paragraphs => Body.Descendants<W.Paragraph>().Select(p => new Paragraph(this, p)).ToList();

        public string WordOpenXML => Package.ToFlatOpcString();

        /// <summary>
        /// The body is empty in this stub, unlike Word, where Activate brings the document's window
        /// to the front.
        /// </summary>
        public void Activate()
        {
        }

        public void SaveAs2(object FileName)
        {
            // Only a copy is written to the named file and this object stays bound to the
            // in-memory package; after SaveAs2 in Word, the document itself becomes the saved
            // file.
            Package.Clone((string)FileName).Dispose();
        }

        public void Close()
        {
            Package.Dispose();
        }

        /// <summary>
        /// The paragraph's style, else the default paragraph style.
        /// </summary>
        internal W.Style StyleOf(W.Paragraph paragraph)
        {
            string styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            return Styles?.Elements<W.Style>().FirstOrDefault(s => styleId == null ? s.Type?.Value == W.StyleValues.Paragraph && s.Default?.Value == true : s.StyleId?.Value == styleId);
        }

        /// <summary>
        /// The paragraph's numbering, its own or its style's, when it has a list number.
        /// </summary>
        internal W.NumberingProperties NumberingOf(W.Paragraph paragraph)
        {
            W.NumberingProperties numPr = paragraph.ParagraphProperties?.NumberingProperties ?? StyleOf(paragraph)?.StyleParagraphProperties?.NumberingProperties;
            return numPr?.NumberingId?.Val?.Value > 0 ? numPr : null;
        }

        private W.Level Level(int numId, int ilvl)
        {
            W.Numbering numbering = Package.MainDocumentPart.NumberingDefinitionsPart?.Numbering;
            W.NumberingInstance num = numbering?.Elements<W.NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId);
            W.AbstractNum abstractNum = numbering?.Elements<W.AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == num?.AbstractNumId?.Val?.Value);
            return abstractNum?.Elements<W.Level>().FirstOrDefault(l => l.LevelIndex?.Value == ilvl);
        }

        /// <summary>
        /// Works out, in document order, the number text that Word shows for each numbered paragraph.
        /// </summary>
        private void NumberLists()
        {
            Dictionary<int, int[]> counters = new Dictionary<int, int[]>();
            foreach (W.Paragraph paragraph in Body.Descendants<W.Paragraph>())
            {
                W.NumberingProperties numPr = NumberingOf(paragraph);
                if (numPr == null) continue;
                int numId = numPr.NumberingId.Val.Value;
                int ilvl = numPr.NumberingLevelReference?.Val?.Value ?? 0;
                W.Level level = Level(numId, ilvl);
                if (level == null) continue;
                if (!counters.TryGetValue(numId, out int[] counter)) counters[numId] = counter = new int[9];
                counter[ilvl]++;
                for (int below = ilvl + 1; below < counter.Length; below++) counter[below] = 0;
                ListStrings[paragraph] = Regex.Replace(level.LevelText?.Val?.Value ?? string.Empty, "%([1-9])", m =>
                {
                    int n = m.Groups[1].Value[0] - '1';
                    W.Level nLevel = Level(numId, n);
                    return FormatNumber((nLevel?.StartNumberingValue?.Val?.Value ?? 1) + Math.Max(counter[n], 1) - 1, nLevel?.NumberingFormat?.Val?.InnerText);
                });
            }
        }

        private static string FormatNumber(int number, string format)
        {
            switch (format)
            {
                case "lowerLetter":
                    return new string((char)('a' + (number - 1) % 26), (number - 1) / 26 + 1);
                case "upperLetter":
                    return new string((char)('A' + (number - 1) % 26), (number - 1) / 26 + 1);
                case "lowerRoman":
                    return Roman(number).ToLower();
                case "upperRoman":
                    return Roman(number);
                default:
                    return number.ToString();
            }
        }

        private static string Roman(int number)
        {
            string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string roman = string.Empty;
            for (int i = 0; i < values.Length; i++)
            {
                for (; number >= values[i]; number -= values[i]) roman += numerals[i];
            }
            return roman;
        }
    }

    public class Paragraph
    {
        private readonly Document document;
        private readonly W.Paragraph element;

        internal Paragraph(Document document, W.Paragraph element)
        {
            this.document = document;
            this.element = element;
        }

        public Range Range => new Range(document, element);

        /// <summary>
        /// Left indent in points, the paragraph's own, else its style's.
        /// </summary>
        public float LeftIndent => Points(Indentation?.Left ?? Indentation?.Start);

        /// <summary>
        /// First-line indent in points: a hanging indent is a negative first line.
        /// </summary>
        public float FirstLineIndent => Indentation?.Hanging != null ? -Points(Indentation.Hanging) : Points(Indentation?.FirstLine);

        /// <summary>
        /// The whole indentation element is taken from either the paragraph or its style, with no
        /// based-on styles or list levels; Word resolves each indent through all of these.
        /// </summary>
        private W.Indentation Indentation => element.ParagraphProperties?.Indentation ?? document.StyleOf(element)?.StyleParagraphProperties?.Indentation;

        private static float Points(DocumentFormat.OpenXml.StringValue twips)
        {
            return twips?.Value == null ? 0 : float.Parse(twips.Value) / 20;
        }
    }

    public class Style
    {
        public string NameLocal { get; set; }
    }
}
