/*
 * Converts every visible .docx file in a folder into a structured XML file written next to it.
 * Main gathers the files and Process opens each one in Word through COM interop. There it turns
 * hanging-indent paragraphs into quotes and automatic list numbers into literal "<label>" text,
 * then hands the document's flat OpenXML to preprocess. preprocess strips namespaces and runs a
 * long, order-dependent chain of XPath helpers over the shared xDoc field to build sections,
 * lists, tables, figures and bibliography entries, then links citations to references. It then
 * serialises the tree, patches the text with regexes, maps non-ASCII characters through Entity.xml
 * and writes the output; the static cid must hold the current file's base name before preprocess
 * runs, because every generated id starts with it.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Xml.Serialization;


namespace Word2XML
{
    /// <summary>
    /// Console application to build XML files out of reader-ready Microsofr Word .docx files
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Working tree that every helper method reads and rewrites; preprocess replaces it with
        /// the namespace-free document element, so the helpers only see the expected bare names
        /// after that point.
        /// </summary>
        public XDocument xDoc = new XDocument();
        /// <summary>
        /// XmlDocument copy of the whole package, kept so the w:document element can be selected
        /// with the prefixed namespace manager below; preprocess assigns it.
        /// </summary>
        public XmlDocument xmlDoc = new XmlDocument();
        /// <summary>
        /// The "w" prefix is registered in preprocess; CleanEmptyElement, ElementMergeTogether and
        /// ElementRename pass this manager to XPath, while the other helpers evaluate their paths
        /// without it.
        /// </summary>
        public XmlNamespaceManager nsm = new XmlNamespaceManager(new NameTable());
        /// <summary>
        /// Class values checked near the end of preprocess: a span or p whose class equals an entry
        /// is replaced by an element named after that class, so each entry is used both inside an
        /// XPath string literal and as an element name.
        /// </summary>
        public List<string> StylesForMapping = new List<string>() { "text", "math", "accessionId", "articleTitle", "author", "b", "blank", "bookSeriesTitle", "bookTitle", "chapterTitle", "dataRepository", "dataTitle", "defendant", "edition", "editor", "eLocator", "email", "fc", "fi", "fr", "groupName", "i", "infoAsset", "inlineGraphic", "issue", "journalTitle", "link", "note", "otherTitle", "pageFirst", "pageLast", "plaintiff", "publisherLoc", "publisherName", "pubYear", "record", "sc", "span ", "statuteTitle", "sub", "sup", "term", "termDefinition", "termGroup", "url", "vol", "question", "answer" };

        /// <summary>
        /// Base name of the file being converted, set in Process before preprocess; it prefixes
        /// every xml_id, e.g. a file ch1.docx gives section ids ch1-sec-0001, ch1-sec-0002 and so
        /// on.
        /// </summary>
        public static string cid = string.Empty;

        /// <summary>
        /// Only the first argument is read, as a folder path; with no argument nothing happens, and
        /// any exception is printed to the console instead of ending with an error code.
        /// </summary>
        public static void Main(string[] args)
        {
            // Fixed support folder that preprocess searches first for meta.xml and Entity.xml
            // before falling back to the executable's own folder.
            string exepath = "C:\\W2XML_Support";
            try
            {
                List<string> todocx = new List<string>();

                if (args.Count() > 0)
                {
                    var di = new DirectoryInfo(args[0]);
                    // Only .docx files directly in the folder are taken; subfolders are not
                    // searched.
                    FileInfo[] yourFiles = di.GetFiles("*.docx", SearchOption.TopDirectoryOnly);
                    // Hidden files are dropped, so hidden temporary copies that sit beside open
                    // documents are not fed to Word.
                    todocx = yourFiles
                        .Where(f => !f.Attributes.HasFlag(FileAttributes.Hidden))
                        .Select(r => r.FullName).ToList();
                    Program obj = new Program();
                    obj.Process(todocx, exepath);
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + e.StackTrace.ToString());
            }
        }

        public void PDF2Word()
        {

        }

        /// <summary>
        /// Runs Word once per path: it edits the in-memory document, captures its flat XML, closes
        /// Word and then calls preprocess, which writes the output file. An empty list only prints
        /// a prompt.
        /// </summary>
        public void Process(List<string> args, string exepath)
        {
            try
            {
                // One separate instance carries the working state for every file in the list, so
                // its fields are reused from file to file rather than the instance this method was
                // called on.
                Program obj = new Program();
                if (args.Count() > 0)
                {
                    foreach (string docName in args)
                    {
                        // Must be set before preprocess, which builds every id from it.
                        cid = Path.GetFileNameWithoutExtension(docName);
                        object docNameP = docName;
                        // A new Word process is started per document and quit after the save
                        // below, so no Word state carries over between files.
                        Microsoft.Office.Interop.Word.Application wordApp = new Microsoft.Office.Interop.Word.Application();
                        Microsoft.Office.Interop.Word.Documents wordDocs = wordApp.Documents;
                        
                        object readOnly = true;
                        object missing = System.Reflection.Missing.Value;
                        object isVisible = false;
                       
                        // The document is opened read-only and invisible, with Missing for every
                        // other optional argument; the edits below change only the open copy,
                        // never the source file.
                        Document wordDoc = wordDocs.Open(ref docNameP, ref missing, ref readOnly, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref isVisible, ref missing, ref missing, ref missing, ref missing);
                        wordDoc.Activate();
                        Microsoft.Office.Interop.Word.Range objRange = wordDoc.Content.Duplicate;
                        int pageNumber = (int)objRange.get_Information(WdInformation.wdNumberOfPagesInDocument);

                        // Paragraphs are walked from last to first, so when a list item's number
                        // is converted to text, the items after it have already been converted.
                        foreach (Microsoft.Office.Interop.Word.Paragraph wordParagraph in wordDoc.Paragraphs.OfType<Microsoft.Office.Interop.Word.Paragraph>().Reverse())
                        {
                            string styleName = string.Empty;
                            Microsoft.Office.Interop.Word.Style pst = wordParagraph.Range.get_Style();
                            if (pst != null) styleName = pst.NameLocal;

                            // Paragraphs with no style name or a style whose name starts with
                            // "Heading" (any case) are left alone.
                            if (styleName != null && !string.IsNullOrWhiteSpace(styleName) && !System.Text.RegularExpressions.Regex.IsMatch(styleName, "^(Heading)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                            {
                                // Non-list paragraphs with a hanging indent and a left indent over
                                // 50 points become Quote, e.g. LeftIndent 72 with FirstLineIndent
                                // -18 is restyled, while LeftIndent 36 is not; preprocess later
                                // wraps paragraphs of class Quote in a quotation block.
                                if (wordParagraph.Range.ListParagraphs.Count == 0) //According to MSDN, Range.ListParagraphs.Count=0  will be non-lists
                                {
                                    float indentLeft = wordParagraph.LeftIndent;
                                    float indentFirstLine = wordParagraph.FirstLineIndent;
                                                                      
                                    if (indentFirstLine < 0 && indentLeft > 50)
                                    {
                                        wordParagraph.Range.set_Style("Quote");
                                    }
                                }
                                else if (wordParagraph.Range.ListParagraphs.Count > 0) //According to MSDN, Range.ListParagraphs.Count will be >=1 for lists
                                {
                                    try
                                    {
                                        // The visible number is read before conversion, e.g. "3."
                                        // or "b)" or a bullet glyph, because conversion removes
                                        // the list formatting that supplies it.
                                        string listString = wordParagraph.Range.ListFormat.ListString; //Get List String
                                        // After this call the number exists as literal text
                                        // followed by a tab at the start of the paragraph, which
                                        // is what the Find below searches for.
                                        wordParagraph.Range.ListFormat.ConvertNumbersToText(missing); //Convert to text
                                        // In the flat XML this style shows up as class
                                        // ListParagraph, which preprocess turns into list and
                                        // listItem elements.
                                        wordParagraph.Range.set_Style("List Paragraph"); //Change the style to List Paragraph.This must happen due to the list being converter to text
                                        Microsoft.Office.Interop.Word.Range nRange = wordParagraph.Range; //Get a new range
                                        nRange.Find.ClearFormatting();
                                        // Searches for the number plus tab as plain text, e.g.
                                        // "3.\t".
                                        nRange.Find.Text = listString + "\t";
                                        nRange.Find.MatchWildcards = false;
                                        object FindText, MatchCase, MatchWholeWord, MatchWildcards, MatchSoundsLike, MatchAllWordForms, 
                                            Forward, Wrap, Format, ReplaceWith, Replace, MatchKashida, MatchDiacritics, MatchAlefHamza, MatchControl;
                                        // Every optional Execute argument is Missing, so the
                                        // search uses the Text and settings placed on the Find
                                        // object above.
                                        FindText = missing; MatchCase = missing; MatchWholeWord = missing; MatchWildcards = missing;
                                        MatchSoundsLike = missing; MatchAllWordForms = missing; Forward = missing; Wrap = missing;
                                        Format = missing; ReplaceWith = missing; Replace = missing; MatchKashida = missing;
                                        MatchDiacritics = missing; MatchAlefHamza = missing; MatchControl = missing;
                                        // A successful Execute narrows nRange to the found text,
                                        // so the assignment below replaces only the number and its
                                        // tab, e.g. "3.\t" becomes "<label>3.</label>" as ordinary
                                        // characters, which appear escaped in the XML.
                                        if (nRange.Find.Execute(ref FindText, ref MatchCase, ref MatchWholeWord, ref MatchWildcards, ref MatchSoundsLike, ref MatchAllWordForms,
                                            ref Forward, ref Wrap, ref Format, ref ReplaceWith, ref Replace, ref MatchKashida, ref MatchDiacritics, ref MatchAlefHamza, ref MatchControl))
                                        {
                                            nRange.Text = "<label>" + listString + "</label>"; //Enter List Number as text
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }

                        // WordOpenXML returns the whole package as one XML string, including the
                        // unsaved edits made above.
                        string rawXMLContent = wordDoc.WordOpenXML;
                        obj.xDoc = XDocument.Parse(rawXMLContent);
                        // The document is saved under a sibling name such as ch1_bk.docx, closed,
                        // and the copy deleted right after Word quits, e.g. C:\in\ch1.docx gives
                        // C:\in\ch1_bk.docx.
                        string backupDocName = Path.Combine(Path.GetDirectoryName(docName), Path.GetFileNameWithoutExtension(docName) + "_bk" + Path.GetExtension(docName));
                        ((Microsoft.Office.Interop.Word._Document)wordDoc).SaveAs2(backupDocName);
                        ((Microsoft.Office.Interop.Word._Document)wordDoc).Close();
                        ((Microsoft.Office.Interop.Word._Application)wordApp).Quit();
                        
                        if (File.Exists(backupDocName)) File.Delete(backupDocName);
                        // Runs only after Word has quit, on the XDocument captured before closing.
                        obj.preprocess(obj.xDoc, docName, exepath);
                    }
                }

                else {
                    Console.WriteLine("Please provide input...");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + e.StackTrace.ToString() + e.TargetSite.ToString());
            }
        }


        /// <summary>
        /// Links in-text author-year citations to reference entries. It first collects, for each
        /// citation whose parent has an xml_id, its author or group family names and its year; it
        /// then scans every paragraph's markup as text and wraps matches in xref elements whose rid
        /// is that parent's id. preprocess calls it after the bib ids, familyName and pubYear
        /// elements exist.
        /// </summary>
        public static void ProcessReferenceLinking(ref XDocument refEle)
        {
            try
            {
                Dictionary<string, Dictionary<string, string>> yearLinking = new Dictionary<string, Dictionary<string, string>>(); //this dictionary will use year+first author name as the key to link them together
                Dictionary<string, Dictionary<string, string>> yearLinkingSecondLevel = new Dictionary<string, Dictionary<string, string>>(); //this dictionary will use year+first author name as the key to link them together
                Dictionary<string, Dictionary<string, string>> patternToLink = new Dictionary<string, Dictionary<string, string>>(); //this dictionary will use a citation pattern as key to link 
                Dictionary<string, Dictionary<string, string>> patternToLinkAuxiliary = new Dictionary<string, Dictionary<string, string>>(); //this dictionary will use a citation pattern as key to link
                Dictionary<string, List<string[]>> citationPatterns = new Dictionary<string, List<string[]>>();
                // The four dictionaries above are keyed by first author or by a name pattern and
                // hold year-to-id maps; citationPatterns, keyed by reference id, is what the
                // paragraph scan below uses.
                foreach (XElement tagXE in refEle.Descendants("citation").ToList())
                {
                    // The citation is copied so that the "//" paths below search only this
                    // detached copy; on the original element they would search the whole document.
                    XElement tagXEU = new XElement(tagXE);
                    List<XElement> tagXENames = tagXEU.XPathSelectElements("//groupName | //author/familyName | //editor/familyName").ToList(); //Support multiple collab tags
                    XElement tagXEYear = tagXEU.XPathSelectElement("//year | //pubYear");
                    // Citations whose parent has no xml_id, no names or no year are skipped.
                    string refID = tagXE.Parent.Attribute("xml_id") != null ? tagXE.Parent.Attribute("xml_id").Value : string.Empty;
                    if (!string.IsNullOrEmpty(refID) && tagXENames.Count > 0 && tagXEYear != null)
                    {
                        if (!citationPatterns.ContainsKey(refID))
                        {
                            // Stored as two arrays: all names in document order, and a single-item
                            // array with the year text; the first citation seen for an id wins.
                            citationPatterns.Add(refID, new[] { tagXENames.Select(r => r.Value).ToArray(), new[] { tagXEYear.Value } }.ToList());
                        }

                        // For a year such as "2010b", the first match gives "2010" and the second
                        // gives "2010b".
                        Match matchYearLink = Regex.Match(tagXEYear.Value, @"([\d]{4})"); //only links to year, not considering letter suffix. This will be used to link to first author name and year key in the dictionary
                        Match matchPatternLink = Regex.Match(tagXEYear.Value, @"([\d]{4})[a-z]?"); //considering letter suffix. This will be used to link (et al, name) and first author-year pattern

                        if (matchYearLink.Success)
                        {
                            List<string> authNames = tagXENames.Select(r => r.Value).ToList();

                            // Names are joined by ", ", escaped, then spaces unescaped and every
                            // dot made optional, e.g. ["Smith","Jones"] gives "Smith, Jones".
                            string pattern = Regex.Escape(string.Join(", ", authNames)).Replace(@"\ ", " ").Replace(@"\.", @"\.?");

                            // A final s becomes "'?s" so "Jones" also matches "Jone's"; otherwise
                            // an optional "'s" is appended.
                            if (Regex.IsMatch(pattern, @"(s)$"))
                            {
                                pattern = Regex.Replace(pattern, @"(s)$", "'?$1", RegexOptions.IgnoreCase);
                            }
                            else
                            {
                                pattern += @"(?:'s)?";
                            }

                            // The last ", " becomes an and/&/&amp; alternation, e.g. "Smith
                            // (?:and|&|&amp;) Jone'?s".
                            string patternWithAnd = Regex.Replace(pattern, @"^(.*?)(, )([^,]*?)$", @"$1 (?:and|&|&amp;) $3");

                            if (tagXENames.Count > 1)
                            {

                                if (tagXENames.Count > 2)
                                {
                                    // For three or more names, a first-author "et al" pattern is
                                    // built, with optional italics around "et al".
                                    string patternForEtAl = "(" + authNames[0].Replace(@"\ ", " ") + @" (?:<i>)?et[\s]?al\.?(?:</i>)?)";
                                    if (!patternToLinkAuxiliary.ContainsKey(patternForEtAl))
                                    {
                                        patternToLinkAuxiliary.Add(patternForEtAl, new Dictionary<string, string>());
                                        patternToLinkAuxiliary[patternForEtAl].Add(matchPatternLink.Value, refID);
                                    }
                                    else if (patternToLinkAuxiliary.ContainsKey(patternForEtAl) && !patternToLinkAuxiliary[patternForEtAl].ContainsKey(matchPatternLink.Value))
                                    {
                                        patternToLinkAuxiliary[patternForEtAl].Add(matchPatternLink.Value, refID);
                                    }
                                }

                                if (!patternToLink.ContainsKey(patternWithAnd))
                                {
                                    patternToLink.Add(patternWithAnd, new Dictionary<string, string>());
                                    patternToLink[patternWithAnd].Add(matchPatternLink.Value, refID);
                                }
                                else if (patternToLink.ContainsKey(patternWithAnd) && !patternToLink[patternWithAnd].ContainsKey(matchPatternLink.Value))
                                {
                                    patternToLink[patternWithAnd].Add(matchPatternLink.Value, refID);
                                }
                            }

                            XElement nameXE = tagXENames.FirstOrDefault();

                            // Per first author, the year maps to the reference id; a second
                            // reference with the same author and year is stored in the
                            // second-level map under the year plus a running number, e.g. "20102"
                            // when that map already held one key.
                            if (!yearLinking.ContainsKey(nameXE.Value)) //Check if the first author + year already exists in the dictionary
                            {
                                yearLinking.Add(nameXE.Value, new Dictionary<string, string>());
                                yearLinkingSecondLevel.Add(nameXE.Value, new Dictionary<string, string>());
                                yearLinking[nameXE.Value].Add(matchYearLink.Value, refID);
                                yearLinkingSecondLevel[nameXE.Value].Add(matchYearLink.Value + "a", refID);
                            }
                            else if (!yearLinking[nameXE.Value].ContainsKey(matchYearLink.Value))
                            {
                                yearLinkingSecondLevel[nameXE.Value].Add(matchYearLink.Value, refID); //If year doesn't exist, add the pub year to second key level. For linking first four digis
                                yearLinking[nameXE.Value].Add(matchYearLink.Value, refID);
                            }
                            else if (yearLinking[nameXE.Value].ContainsKey(matchYearLink.Value))
                            {
                                int suffix = yearLinkingSecondLevel[nameXE.Value].Keys.Count() + 1;

                                yearLinkingSecondLevel[nameXE.Value].Add(matchYearLink.Value + suffix.ToString(), refID);
                                yearLinkingSecondLevel[nameXE.Value].Add(suffix.ToString(), refID);
                            }
                        }
                    }
                }

                //Start Adding Linking
                foreach (XElement xE in refEle.XPathSelectElements("//p").Reverse().ToList())
                {
                    bool hasLinks = false;
                    bool hasAuxiliaryLinks = false;
                    // The paragraph's child markup as a string, so a pattern can span inline tags
                    // such as "<i>et al</i>".
                    string textRep = Program.GetInnerXML(xE);
                  
                    foreach (KeyValuePair<string, List<string[]>> citationPattern in citationPatterns)
                    {
                        // Only the first four-digit year with an optional letter is used, e.g.
                        // "2010a".
                        string yearPattern = string.Join(", ", citationPattern.Value[1]);
                        Match yearMatch = Regex.Match(yearPattern, @"([\d]{4}[a-z]?)");
                        if (yearMatch.Success)
                        {
                            yearPattern = yearMatch.Value;
                        }

                        string namesPattern = Regex.Escape(string.Join(", ", citationPattern.Value[0])).Replace(@"\ ", " ");
                        if (Regex.IsMatch(namesPattern, @"(s)$"))
                        {
                            namesPattern = Regex.Replace(namesPattern, @"(s)$", "'?$1", RegexOptions.IgnoreCase);
                        }
                        else
                        {
                            namesPattern += @"('s)?";
                        }

                        // Allows an optional comma before the and/& joining the last name, e.g.
                        // "Smith, Jones" matches "Smith, and Jones".
                        string authorsPattern = Regex.Replace(namesPattern, @"^(.*?)(, )([^,]*?)$", @"$1,? (and|&|&amp;) $3");

                        if (citationPattern.Value[0].Count() > 1)
                        {
                            // With more than one author, either the full name list or the first
                            // name followed by "et al" is accepted.
                            authorsPattern = @"((" + authorsPattern + @")|(" + Regex.Escape(citationPattern.Value[0][0]).Replace(@"\ ", " ") + @",?[\s](<i>)?et[\s]?al\.?(</i>)?))";
                        }

                        // Names must be followed by optional dots or commas, whitespace and the
                        // year, bare or in parentheses, e.g. "Smith and Jones (2010)" or "Smith et
                        // al., 2010"; every space in the final pattern becomes [\s].
                        string authorsYearPattern = authorsPattern + @"[\.,]*[\s]+(" + yearPattern + @"|\(" + yearPattern + @"\))";

                        authorsYearPattern = authorsYearPattern.Replace(" ", "[\\s]");

                        System.Text.RegularExpressions.MatchCollection matches = Regex.Matches(textRep, authorsYearPattern, RegexOptions.IgnoreCase);

                        foreach (Match match in matches.Cast<Match>())
                        {
                            hasLinks = true;
                            // Each matched text is replaced everywhere it occurs in the paragraph
                            // string by an xref carrying the reference id.
                            textRep = textRep.Replace(match.Value, string.Format(@"<xref ref-type=""bibr"" rid=""{0}"">" + match.Value + "</xref>", citationPattern.Key));
                        }
                    }
                    

                    // Second pass for multi-author references: the first author's name directly
                    // followed by the year, e.g. "Smith 2010", is also linked.
                    foreach (KeyValuePair<string, List<string[]>> citationPattern in citationPatterns)
                    {
                        string pattern = string.Empty;
                        string yearPattern = string.Join(", ", citationPattern.Value[1]);
                        Match yearMatch = Regex.Match(yearPattern, @"([\d]{4}[a-z]?)");
                        if (yearMatch.Success)
                        {
                            yearPattern = yearMatch.Value;
                        }
                        if (citationPattern.Value[0].Count() > 1)
                        {
                            pattern = @"(" + Regex.Escape(citationPattern.Value[0][0]).Replace(@"\ ", " ") + @"[\.,]*[\s](" + yearPattern + @"|\(" + yearPattern + @"\)))";
                        }

                        if (!string.IsNullOrWhiteSpace(pattern))
                        {
                            System.Text.RegularExpressions.MatchCollection matches = Regex.Matches(textRep, pattern, RegexOptions.IgnoreCase);

                            foreach (Match match in matches.Cast<Match>())
                            {
                                hasLinks = true;
                                textRep = textRep.Replace(match.Value, string.Format(@"<xref ref-type=""bibr"" rid=""{0}"">" + match.Value + "</xref>", citationPattern.Key));
                            }
                        }
                    }

                    if (hasLinks || hasAuxiliaryLinks)
                    {
                        // The edited string is parsed under a temporary root, and its nodes become
                        // the content of a new element with the old name and attributes.
                        XElement cLX = new XElement(xE.Name,xE.Attributes(), XElement.Parse("<root>" + textRep + "</root>", LoadOptions.PreserveWhitespace).Nodes());

                        xE.ReplaceWith(cLX);
                    }
                }
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message + err.StackTrace.ToString() + err.TargetSite.ToString());
            }
        }

        /// <summary>
        /// Concatenates the string form of every child node, so text comes back escaped (e.g. &amp;
        /// as &amp;amp;) and child elements as markup.
        /// </summary>
        public static string GetInnerXML(XElement element)
        {
            StringBuilder innerXml = new StringBuilder();
            foreach (XNode node in element.Nodes())
            {
                innerXml.Append(node.ToString());
            }
            return innerXml.ToString();
        }

        /// <summary>
        /// Returns the Unicode code points of a string; null, empty or whitespace-only input gives
        /// an empty list. A surrogate pair yields one value above 0xFFFF, and k skips its low half
        /// so it is not read again.
        /// </summary>
        public static List<int> StringToCodePoints(string stringValue)
        {
            List<int> ret = new List<int>();
            if (!string.IsNullOrWhiteSpace(stringValue))
            {
                TextElementEnumerator te = StringInfo.GetTextElementEnumerator(stringValue);

                while (te.MoveNext())
                {
                    string s = te.GetTextElement();
                    for (int k = 0; k < s.Length; k++)
                    {
                        int utf32 = char.ConvertToUtf32(s, k);
                        ret.Add(utf32);
                        if (utf32 > 0xffff)
                            k++; // we processed 2 chars 
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds the output XML from the Word package tree. The steps form one fixed sequence, and
        /// many depend on earlier ones having renamed, wrapped or unwrapped elements, so reordering
        /// them changes what later XPath expressions match. Any exception stops the file and is
        /// printed.
        /// </summary>
        public void preprocess(XDocument doc, string filename, string exepath)
        {
            try
            {
                string fileNameToProcess = Path.GetFileName(filename); //Process File Name to build output directory
                // Removes the file name from the path to get its folder, e.g. "C:\in\ch1.docx"
                // gives "C:\in\", so the output becomes "C:\in\ch1.xml".
                string outputDirectory = filename.Replace(fileNameToProcess, string.Empty);
                
                string outputFile = outputDirectory + Path.GetFileNameWithoutExtension(filename) + ".xml";


                xDoc = doc;
                nsm.AddNamespace("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                XmlDocument xmlDoc = new XmlDocument();
                using (var docXmlReader = doc.CreateReader())
                {
                    xmlDoc.Load(docXmlReader);
                }

                // The local XmlDocument is loaded from the package tree and then stored in the
                // field.
                this.xmlDoc = xmlDoc;
                // select the root element
                XmlNode rootNode = xmlDoc.SelectSingleNode("//w:document", nsm);
                // create XDocument based on XmlDocument
                xDoc = XDocument.Parse(rootNode.OuterXml);

                // After this, all paths use bare names, e.g. //p for w:p and @val for w:val.
                RemoveNameSpace();


                // Words broken by a hyphen and space are listed in a sibling text file such as
                // ch1_hyphen-words.txt.
                string hyphenWordsFile = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + "_hyphen-words" + ".txt");

                List<string> hyphenatedWords = new List<string>();

                foreach (XElement xE in xDoc.XPathSelectElements("//p").Reverse().ToList())
                {

                    if (!string.IsNullOrWhiteSpace(xE.Value))
                    {
                        // Finds letter runs split by "- ", e.g. "inter- national"; group 1 is the
                        // "- " itself.
                        MatchCollection matches = Regex.Matches(xE.Value, @"\b[A-Za-z]+([\u002D] )[A-Za-z]+\b");
                        foreach (Match m in matches.Cast<Match>().Reverse())
                        {
                            if (!hyphenatedWords.Contains(m.Value))
                            {
                                hyphenatedWords.Add(m.Value);
                            }
                            foreach (XText xNode in xE.Descendants().DescendantNodes().OfType<XText>().ToList())
                            {
                                // Every "- " is removed from the first text node under the
                                // paragraph; the break stops after that one node.
                                xNode.Value = Regex.Replace(xNode.Value, m.Groups[1].Value, string.Empty);
                                break;
                            }
                        }
                    }
                }

                // The list file is written only when at least one such word was found; it holds
                // each distinct word once.
                if (hyphenatedWords.Count > 0)
                {
                    File.WriteAllLines(hyphenWordsFile, hyphenatedWords.ToArray());
                }

                // Paragraph-level formatting from pPr wraps all of the paragraph's content.
                // Because the wrapper also takes pPr inside it, the paragraph no longer has a pPr
                // child, so only the first of these five rules that matches applies to each
                // paragraph.
                ElementCoverBelow("//p[child::pPr[descendant::i and descendant::b]]", new XElement("em"));
                ElementCoverBelow("//p[child::pPr[descendant::i]]", new XElement("i"));
                ElementCoverBelow("//p[child::pPr[descendant::b]]", new XElement("b"));
                ElementCoverBelow("//p[child::pPr[descendant::vertAlign[@val='superscript']]]", new XElement("sup"));
                ElementCoverBelow("//p[child::pPr[descendant::vertAlign[@val='subscript']]]", new XElement("sub"));
                // Courier New paragraphs are wrapped from outside, so they keep their pPr child
                // and are matched whatever happened above.
                ElementCoverAbove("//p[child::pPr[descendant::rFonts[@ascii='Courier New']]]", new XElement("computerCode"));
                
                // A run that is both bold and italic becomes em, gains an inner i, is wrapped in
                // b, and em is then unwrapped, leaving b containing i.
                ElementRename("//r[descendant::b and descendant::i]", "em");
                ElementCoverBelow("//em", new XElement("i"));
                ElementCoverAbove("//em", new XElement("b"));
                ElementClean("//em", false);

                // A renamed run is no longer named r, so each run takes only the first of these
                // names that matches its properties.
                ElementRename("//r[descendant::b]", "b");
                ElementRename("//r[descendant::i]", "i");
                ElementRename("//r[descendant::vertAlign[@val='superscript']]", "sup");
                ElementRename("//r[descendant::vertAlign[@val='subscript']]", "sub");
                // Courier New runs inside a code paragraph are excluded; they stay plain runs.
                ElementRename("//r[descendant::rFonts[@ascii='Courier New'] and not(ancestor::computerCode)]", "InlineCode");

                ElementRename("//r[descendant::smallCaps]", "small");
                ElementRename("//r[descendant::caps]", "caps");

                
                // Adjacent InlineCode siblings are merged into one.
                ElementMergeTogether("//InlineCode",false,"class");

                // Underlined runs that are still named r get an inner span with an underline
                // style.
                ElementCoverBelow("//r[descendant::u]", new XElement("span", new XAttribute("cssStyle", "text-decoration:underline")));

                // Italic runs that also have vertical alignment get an inner sup or sub element.
                ElementCoverBelow("//i[descendant::vertAlign[@val='superscript']]", new XElement("sup"));
                ElementCoverBelow("//i[descendant::vertAlign[@val='subscript']]", new XElement("sub"));

                // An em inside i keeps only bold, so it becomes b; an em inside b becomes i.
                ElementRename("//i//em", "b");
                ElementRename("//b//em", "i");
                // Removes property flags already expressed by element names and unwraps redundant
                // nesting such as i inside i.
                ElementClean("//em/rPr/b | //em/rPr/bCs | //em/rPr/i | //em/rPr/iCs", false);
                ElementClean("//em//b | //em//i | //i//i | //b//b | //smallCaps | //caps//caps", false);
                ElementClean("//b/rPr/b | //b/rPr/bCs", false);
                ElementClean("//i/rPr/i | //i/rPr/iCs", false);
                ElementClean("//rPr/iCs | //rPr/bCs", false);

                ElementClean("//sup/sup | //sub/sub", false);

                // Runs with a character style become span, and the style id moves to a class
                // attribute, e.g. rStyle val="email" gives span class="email", which
                // StylesForMapping later turns into an email element.
                ElementRename("//r[descendant::rStyle]", "span");
                TakeDescendantAttribute("//span", "rStyle", "val");
                AttributeRename("//span[@val]", "val", "class");

                // rPr elements with no child nodes left are removed.
                CleanEmptyElement("//rPr");

                // Run and text wrappers are unwrapped, so text sits directly inside the formatting
                // elements or the paragraph.
                ElementClean("//r | //t", false);

                // A language value under rPr moves onto the b, i or em element and is renamed
                // lang.
                TakeDescendantAttribute("//b[child::rPr[child::lang]]", "lang", "val");
                TakeDescendantAttribute("//i[child::rPr[child::lang]]", "lang", "val");
                TakeDescendantAttribute("//em[child::rPr[child::lang]]", "lang", "val");

                AttributeRename("//b[@val] | //i[@val] | //em[@val]", "val", "lang");

                // The paragraph style id becomes the p class, e.g. Heading2 or ListParagraph.
                TakeDescendantAttribute("//p[descendant::pStyle[@val]]", "pStyle", "val");
                AttributeRename("//p[@val]", "val", "class");

                CleanEmptyElement("//pStyle");
                CleanEmptyElement("//pPr");

                // Content controls with a tag become elements named after the tag; EncodeLocalName
                // makes any tag text a valid name, e.g. "my tag" becomes my_x0020_tag. Their
                // properties and content wrappers are removed or unwrapped just below.
                foreach (XElement xE in xDoc.XPathSelectElements("//sdt").Reverse().ToList())
                {
                    XElement xEPr = xE.Element("sdtPr");
                    if (xEPr != null)
                    {
                        XElement xePrTag = xEPr.Element("tag");

                        if (xePrTag != null)
                        {
                            XAttribute xEA = xePrTag.Attribute("val");
                            if (xEA != null)
                            {
                                XElement xENew = new XElement(XmlConvert.EncodeLocalName(xEA.Value), xE.Nodes());
                                xE.ReplaceWith(xENew);
                            }
                        }
                    }
                }

                ElementClean("//sdt | //sdtEndPr | //sdtContent", false);                

                ElementClean("//sdtPr", true);
                ElementClean("//tblPr", true);
                ElementClean("//tblGrid", true);
                ElementClean("//tcPr", true);
                ElementClean("//trPr", true);

                // A table cell holding exactly one paragraph drops the p wrapper; cells with
                // several keep them.
                ElementClean("//tc[count(descendant::p)=1]/p", false);

                ElementRename("//tr/tc", "td");

                // Each Courier New paragraph was wrapped on its own, so consecutive code
                // paragraphs are merged into one block here.
                ElementMergeTogether("//computerCode", false, "class");

                // Code elements with no descendant nodes are dropped.
                foreach (XElement xE in xDoc.XPathSelectElements("//InlineCode | //computerCode").Reverse().ToList())
                {
                    if (xE.DescendantNodes().Count() == 0){
                        xE.Remove();
                    }
                }
                
                foreach (XElement xE in xDoc.XPathSelectElements("//InlineCode").Reverse().ToList())
                {
                    XElement xENew = new XElement("span", new XAttribute("type", "computerUserInput"), xE.Nodes());
                    xE.ReplaceWith(xENew);
                }

                // Each paragraph in a code block becomes a line holding its plain text as CDATA,
                // so any inline markup inside is lost.
                foreach (XElement xE in xDoc.XPathSelectElements("//computerCode/p").Reverse().ToList())
                {
                    XElement xENew = new XElement("line", new XCData(xE.Value));
                    xE.ReplaceWith(xENew);
                }

                ElementCoverBelow("//computerCode", new XElement("lineatedText"));

                // Text inside caps and small-caps elements is uppercased; caps is unwrapped below
                // and small becomes sc.
                foreach (XElement xE in xDoc.XPathSelectElements("//caps | //small").Reverse().ToList())
                {
                    foreach (XText xNode in xE.DescendantNodes().OfType<XText>().ToList())
                    {
                        xNode.Value = xNode.Value.ToUpper();

                    }
                }

                // Word revision ids are stripped from every element.
                AttributeRemove("//*[@rsidRPr]", "rsidRPr");
                AttributeRemove("//*[@rsidR]", "rsidR");
                AttributeRemove("//*[@rsidRDefault]", "rsidRDefault");

                AttributeRemove("//*[@rsidP]", "rsidP");

                ElementClean("//caps", false);
                ElementClean("//rPr/noProof", false);
                // Drawing content is deleted and the empty drawing becomes img; a paragraph
                // holding only an img is unwrapped later and img itself is removed after that.
                ElementClean("//drawing/inline", true);
                ElementRename("//drawing", "img");

                ElementClean("//rPr", true);
                ElementClean("//pPr", true);
                ElementClean("//rFonts", false);
                CleanEmptyElement("//rPr");
                ElementClean("//sectPr", true);
                ElementClean("//AlternateContent", true);

                ElementClean("//lastRenderedPageBreak", false);
                CleanEmptyElement("//i");
                AttributeRemove("//*[@Ignorable]", "Ignorable");
                ElementClean("//pict", true);
                AttributeRemove("//*[@paraId]", "paraId");
                AttributeRemove("//*[@textId]", "textId");

                // Paragraphs of class Quote or quote are wrapped in a quotation block;
                // neighbouring blocks are merged later.
                ElementCoverAbove("//p[@class='Quote' or @class='quote']", new XElement("blockFixed", new XAttribute("type", "quotation")));
                ElementMergeTogether("//small", false, "class");
                ElementRename("//small", "sc");

                foreach (XElement xE in xDoc.XPathSelectElements("//hyperlink").Reverse().ToList())
                {
                    if (xE.Value.StartsWith("www"))
                    {
                        XElement hLink = new XElement("url", new XAttribute("href", "http://" + xE.Value), xE.Nodes());
                        xE.ReplaceWith(hLink);
                    }
                    else
                    {
                        XElement hLink = new XElement("url", new XAttribute("href", xE.Value), xE.Nodes());
                        xE.ReplaceWith(hLink);
                    }
                }

                // Figure captions are paragraphs or titles that start with "Figure", a number and
                // a space followed by an uppercase letter, e.g. "Figure 3 Results of..." gives
                // label "3", id ch1-fig-0001 and image reference ch1f001.
                int countFigures = 0;
                Dictionary<string, string> tableLinks = new Dictionary<string, string>();
                foreach (XElement xE in xDoc.XPathSelectElements("//title | //p").ToList())
                {
                    string strNode = xE.Value;
                    if (!string.IsNullOrWhiteSpace(strNode))
                    {
                        Match matchFigCaptions = Regex.Match(strNode, @"^(((Figure)[\s](?:(\d+[\.]?)){1,})[\s])\p{Lu}");
                        if (matchFigCaptions.Success)
                        {
                            countFigures++;
                            string figID = cid + "-fig-" + String.Format("{0:0000}", countFigures);
                            string grIDForCaption = cid + String.Format("f{0:000}", countFigures);

                            XElement newParContent = new XElement("figure",
                            new XAttribute("xml_id", figID),
                            new XElement("label", matchFigCaptions.Groups[4].Value),
                            new XElement("title", new XAttribute("type", "figureName"), matchFigCaptions.Groups[3].Value),
                            new XElement("mediaResource", new XAttribute("alt", "image"), new XAttribute("href", grIDForCaption)),
                            new XElement("caption", xE.Nodes()));

                            foreach (XText xNode in newParContent.Descendants("caption").DescendantNodes().OfType<XText>().ToList())
                            {
                                // The caption prefix, e.g. "Figure 3 ", is used as a regex and
                                // removed from the first text node of the caption only.
                                xNode.Value = Regex.Replace(xNode.Value, matchFigCaptions.Groups[1].Value, string.Empty);
                                break;
                            }
                            xE.ReplaceWith(newParContent);
                            // tableLinks maps each new id to its label text, e.g. ch1-fig-0001 to
                            // "Figure 3", for the cross-linking step below.
                            if (!tableLinks.ContainsKey(figID))
                            {
                                tableLinks.Add(figID, matchFigCaptions.Groups[2].Value);
                            }
                        }

                    }

                }


                // Table captions become tabular elements with ids such as ch1-tbl-0001; here the
                // caption text keeps its "Table n" prefix.
                int countTableCap = 0;
                foreach (XElement xE in xDoc.XPathSelectElements("//title | //p").ToList())
                {
                    string strNode = xE.Value;
                    if (!string.IsNullOrWhiteSpace(strNode))
                    {
                        Match matchTableCaptions = Regex.Match(strNode, @"^(((Table)[\s](?:(\d+[\.]?)){1,})[\s])\p{Lu}");
                        
                        if (matchTableCaptions.Success)
                        {
                            countTableCap++;

                            string tblID = cid + "-tbl-" + String.Format("{0:0000}", countTableCap);

                            XElement newParContent = new XElement("tabular",
                            new XAttribute("xml_id", tblID),
                            new XElement("title", new XAttribute("type", "main"), xE.Nodes()));

                            xE.ReplaceWith(newParContent);
                            if (!tableLinks.ContainsKey(tblID))
                            {
                                tableLinks.Add(tblID, matchTableCaptions.Groups[2].Value);
                            }
                        }

                    }

                }
                // Exhibit captions become featureFixed elements with a name title and a main
                // title, and the prefix is removed from the main title.
                int countExhibitCap = 0;
                foreach (XElement xE in xDoc.XPathSelectElements("//title | //p").ToList())
                {
                    string strNode = xE.Value;

                    if (!string.IsNullOrWhiteSpace(strNode))
                    {
                        Match matchExhCaptions = Regex.Match(strNode, @"^(((Exhibit)[\s](?:(\d+[\.]?){1,}))[\s])\p{Lu}");
                        if (matchExhCaptions.Success)
                        {
                            countExhibitCap++;
                            string feafxdID = cid + "-feafxd-" + String.Format("{0:0000}", countExhibitCap);

                            XElement newParContent = new XElement("featureFixed",
                            new XAttribute("xml_id", feafxdID),
                            new XElement("titleGroup", new XElement("title", new XAttribute("type", "featureFixedName"), matchExhCaptions.Groups[3].Value),
                            new XElement("title", new XAttribute("type", "main"), xE.Nodes())));

                            foreach (XText xNode in newParContent.Descendants("title").Where(r => r.Attribute("type") != null && r.Attribute("type").Value == "main").DescendantNodes().OfType<XText>().ToList())
                            {
                                xNode.Value = Regex.Replace(xNode.Value, matchExhCaptions.Groups[1].Value, string.Empty);
                                break;
                            }
                            xE.ReplaceWith(newParContent);
                            if (!tableLinks.ContainsKey(feafxdID))
                            {
                                tableLinks.Add(feafxdID, matchExhCaptions.Groups[2].Value);
                            }
                        }

                    }

                }

                // For every caption label, each paragraph's markup is searched case-insensitively
                // for the label not followed by a digit, so "Table 2" matches "table 2" but not
                // "Table 21"; matches become link elements pointing at the caption id.
                foreach (KeyValuePair<string, string> tableID in tableLinks)
                {
                    foreach (XElement xE in xDoc.Descendants("p").Reverse())
                    {
                        string xEStr = xE.ToString(SaveOptions.DisableFormatting);
                        if (!string.IsNullOrWhiteSpace(xEStr))
                        {
                            // Dots in the label are escaped, and a trailing dot is made optional
                            // and followed by a space.
                            string labelPattern = tableID.Value.Replace(".", "\\.");
                            labelPattern = Regex.Replace(labelPattern, @"(\.)$", ".? ");
                            Match refCitMatch = Regex.Match(xEStr, labelPattern + @"(?!\d)", RegexOptions.IgnoreCase);

                            if (refCitMatch.Success)
                            {
                                // Every occurrence of the matched text in the paragraph is
                                // wrapped, and the paragraph is re-parsed and replaced.
                                xEStr = Regex.Replace(xEStr, Regex.Escape(refCitMatch.Value) + @"(?!\d)", m => "<link href=\"" + tableID.Key + "\">" + m.Value + "</link>");
                                xE.ReplaceWith(XElement.Parse(xEStr));
                            }
                        }
                    }
                }

                // Each heading paragraph is wrapped in its own section, and the section copies the
                // heading's class while the heading keeps its own.
                ElementCoverAbove("//p[@class='Heading1' or @class='Heading2' or @class='Heading3' or @class='Heading4' or @class='Heading5' or @class='Heading6' or @class='Heading7']", new XElement("section"));
                TakeDescendantAttribute("//section[child::p[@class='Heading1' or @class='Heading2' or @class='Heading3' or @class='Heading4' or @class='Heading5' or @class='Heading6' or @class='Heading7']]", "p", "class", false);

                // Sections are handled last to first; each absorbs the following siblings until a
                // section of the same or higher level. E.g. Heading1 A, text, Heading2 B, text,
                // Heading1 C: B takes its text and stops at C, then A takes its text and B and
                // stops at C.
                foreach (XElement SxE in xDoc.XPathSelectElements("//section").Reverse())
                {
                    // HeadingLevel reads the section's first child class, e.g. Heading2 gives 2.
                    int headingCount = HeadingLevel(SxE, true);
                    XNode nextNode = SxE.NextNode;
                    while (nextNode != null)
                    {
                        XElement nextElement = nextNode as XElement;

                        if (nextElement != null && nextElement.Name == "section")
                        {
                            int nextHeadingCount = HeadingLevel(nextElement, true);

                            if (nextHeadingCount > headingCount)
                            {
                                // Adding a node that still has a parent copies it, which is why
                                // the original sibling is removed after moving to the next one.
                                SxE.Add(nextNode);
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            SxE.Add(nextNode);
                        }

                        nextNode = nextNode.NextNode;
                        nextElement.Remove();
                    }
                }

                // Heading paragraphs become titles, and titles without a type get type main.
                ElementRename("//p[@class='Heading1' or @class='Heading2' or @class='Heading3' or @class='Heading4' or @class='Heading5' or @class='Heading6' or @class='Heading7']", "title");

                foreach (XElement xE in xDoc.XPathSelectElements("//title[not(@type)]").Reverse())
                {
                    xE.SetAttributeValue("type", "main");
                }
                
                // Adjacent siblings with the same name are merged, and for lists only while their
                // class values are equal.
                ElementMergeTogether("//ol[@class='numlist']", true, "class");
                ElementMergeTogether("//ol[@class='List Paragraph']", true, "class");
                ElementMergeTogether("//ul[@class='listnone']", true, "class");
                ElementMergeTogether("//ol[@class='none']", true, "class");
                ElementMergeTogether("//dl", false, "class");
                ElementMergeTogether("//instrText", false, "class");
                AttributeRemove("//*[@rsidTr]", "rsidTr");
                ElementMergeTogether("//i | //b", false, "class");
                
                // A paragraph whose single descendant node is an image is unwrapped.
                foreach (XElement xE in xDoc.XPathSelectElements("//p[child::img and not(text())]").Reverse())
                {
                    if (xE.DescendantNodes().Count() == 1)
                    {
                        xE.ReplaceWith(xE.Nodes());
                    }
                }

                ElementClean("//img", true);


                CleanEmptyElement("//p[@class]");
                CleanEmptyElement("//b | //i");

                // Tab elements become single spaces.
                ElementReplaceText("//tab", " ");

                ElementRename("//document", "component");

                XElement meComponent = xDoc.XPathSelectElement("//component");

                XElement meMetaMeHeader = new XElement("header");

                // meta.xml is taken from the support folder, else from the executable's folder; if
                // neither exists Load throws and the whole file is abandoned.
                string metaPath = Path.Combine(exepath, "meta.xml");
                if (!File.Exists(metaPath))
                {
                    metaPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "meta.xml");
                }

                XDocument meComponentInfo = XDocument.Load(metaPath);

                if (meComponentInfo !=null)
                {
                    XElement meComponentMeta=meComponentInfo.XPathSelectElement("//meta");
                    if (meComponent != null && meComponentMeta != null)
                    {
                        // The children of meta.xml's meta element become the start of the header.
                        meMetaMeHeader.Add(meComponentMeta.Nodes());
                    }
                }
                XElement meContentMeta = new XElement("contentMeta");


                // The first Title-class paragraph directly in body or in the first section
                // supplies the title's sort attribute, in upper case.
                XElement xETitle = xDoc.XPathSelectElement("//body/section[1]/p[@class='Title'][1] | //body/p[@class='Title'][1]");
                XElement xEHead = xDoc.XPathSelectElement("//body/section[1]/p[@class='Heading1'][1] | //body/p[@class='Heading1'][1]");

                if (xETitle != null)
                {
                    meContentMeta.Add(new XElement("titleGroup", new XElement("title", new XAttribute("type", "main"), new XAttribute("sort", xETitle.Value.ToUpper()))));
                    meMetaMeHeader.Add(meContentMeta);
                }

                if (meMetaMeHeader != null && meComponent != null)
                {
                    // The header is always placed as the first child of component, even when it is
                    // empty.
                    meComponent.AddFirst(meMetaMeHeader);
                }

                // Matches are handled in reverse document order, so inner empty elements go first
                // and an outer one left empty by that is removed too.
                foreach (XElement xE in xDoc.XPathSelectElements("//proofErr | //bookmarkStart | //bookmarkEnd | //b | //i | //br | //span").Reverse().ToList())
                {
                    if (xE.DescendantNodes().Count() == 0)
                    {
                        xE.Remove();
                    }
                }

                foreach (XElement xE in xDoc.XPathSelectElements("//p").Reverse().ToList())
                {
                    if (xE.DescendantNodes().Count() == 0)
                    {
                        xE.Remove();
                    }
                }

                ElementMergeTogether("//blockFixed", false, "class");
                
                // Each table gets a tabularFixed wrapper, frame and separator attributes, and a
                // tgroup holding its rows.
                ElementRename("//tbl", "table");
                ElementCoverAbove("//table[not(parent::tabularFixed)]", new XElement("tabularFixed"));
                foreach (XElement xE in xDoc.XPathSelectElements("//table").Reverse().ToList())
                {
                    xE.SetAttributeValue("frame", "topbot");
                    xE.SetAttributeValue("rowsep", "0");
                    xE.SetAttributeValue("colsep", "0");
                }
                ElementCoverBelow("//table[not(child::tgroup)]", new XElement("tgroup"));

                int colNumber = 0;
                int maxCol = 0;
                ElementRename("//tr", "row");
                ElementRename("//td", "entry");

                // Entries are numbered per row as col1, col2 and so on, and maxCol keeps the
                // widest row, e.g. rows of 2 and 3 entries give 3.
                foreach (XElement xE in xDoc.XPathSelectElements("//table").Reverse().ToList())
                {
                    maxCol = 0;
                    foreach (XElement row in xE.Descendants("row").ToList())
                    {
                        colNumber = 0;
                        foreach (XElement entry in row.Elements("entry").ToList())
                        {
                            colNumber = colNumber + 1;
                            entry.SetAttributeValue("valign", "top");
                            entry.SetAttributeValue("colname", "col" + colNumber.ToString());
                        }
                        if (maxCol < colNumber) maxCol = colNumber;


                    }

                    // This path covers the whole document, so it wraps every entry lacking a p,
                    // and later iterations find none left.
                    ElementCoverBelow("//entry[not(child::p)]", new XElement("p"));

                    XElement tgroupE = xE.Descendants("tgroup").FirstOrDefault();
                    if (tgroupE != null)
                    {
                        // colspec elements are added first from the highest number down, so they
                        // end up in order 1..n ahead of the rows, e.g. maxCol 3 gives colnum 1, 2,
                        // 3.
                        for (int counter = maxCol; counter > 0; counter--)
                        {
                            tgroupE.AddFirst(new XElement("colspec", new XAttribute("colnum", counter), new XAttribute("align", "left")));
                        }
                    }

                }

                AttributeRemove("//p[@class='TableParagraph']", "class");

                // A table wrapper directly followed by a tabular caption element moves its content
                // into that caption element and is removed; the inner loop runs at most once.
                foreach (XElement xE in xDoc.XPathSelectElements("//tabularFixed").Reverse().ToList())
                {
                    XNode nextNode = xE.NextNode;
                    if (nextNode != null)
                    {
                        while (nextNode != null && nextNode.NodeType == XmlNodeType.Element)
                        {
                            XElement nextElement = nextNode as XElement;

                            if (nextElement != null && nextElement.Name.LocalName == "tabular")
                            {
                                nextElement.Add(xE.Nodes());
                                xE.Remove();
                                break;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }

                // An exhibit directly followed by a table wrapper absorbs the wrapper's content.
                foreach (XElement xE in xDoc.XPathSelectElements("//featureFixed").Reverse().ToList())
                {
                    XNode nextNode = xE.NextNode;
                    if (nextNode != null)
                    {
                        while (nextNode != null && nextNode.NodeType == XmlNodeType.Element)
                        {
                            XElement nextElement = nextNode as XElement;

                            if (nextElement != null && nextElement.Name.LocalName == "tabularFixed")
                            {
                                xE.Add(nextElement.Nodes());
                                nextElement.Remove();
                                break;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }

                // Each ListParagraph becomes a one-item list. Its style comes from the first
                // character of the literal label text inserted in Process: "3." gives 1, "B."
                // gives A, "c)" gives a, a symbol gives bulleted, and no label gives plain.
                foreach (XElement xE in xDoc.XPathSelectElements("//p[@class='ListParagraph']").Reverse().ToList())
                {
                    XElement ltListItem = new XElement("list", new XElement("listItem", xE.Nodes()));
                    Match matchList = Regex.Match(xE.Value, @"^<label>(.*?)</label>", RegexOptions.IgnoreCase);
                    if (matchList.Success) {
                        if (Regex.IsMatch(matchList.Groups[1].Value, @"^([0-9])")){ 
                            ltListItem.SetAttributeValue("style", "1");
                        }
                        else if (Regex.IsMatch(matchList.Groups[1].Value, @"^([A-Z])"))
                        {
                            ltListItem.SetAttributeValue("style", "A");
                        }
                        else if (Regex.IsMatch(matchList.Groups[1].Value, @"^([a-z])"))
                        {
                            ltListItem.SetAttributeValue("style", "a");
                        }
                        else if (Regex.IsMatch(matchList.Groups[1].Value, @"^([^a-z0-9A-Z])"))
                        {
                            ltListItem.SetAttributeValue("style", "bulleted");
                        }

                    }
                    else
                    {
                        ltListItem.SetAttributeValue("style", "plain");
                    }
                    xE.ReplaceWith(ltListItem);
                }
                // Adjacent lists with the same style merge, so consecutive items form one list.
                ElementMergeTogether("//list", true, "style");

                AttributeRemove("//p[@class='Heading1' or @class='Heading2' or @class='Heading3' or @class='Heading4' or @class='Heading5' or @class='Heading6' or @class='Heading7' or @class='BodyText' or @class='Quote']", "class");
                AttributeRemove("//title[@class]", "class");
                AttributeRemove("//section[@class]", "class");

                // In a section titled Reference or References, after label text is removed from
                // the title, quotation blocks are unwrapped.
                foreach (XElement xE in xDoc.XPathSelectElements("//section").ToList())
                {
                    XElement xTitle = xE.Element("title");
                    if (xTitle != null)
                    {
                        string headingTitle = xTitle.Value;
                        headingTitle = Regex.Replace(headingTitle, @"<label>([^><]+)</label>","");
                        if (!string.IsNullOrWhiteSpace(headingTitle) && Regex.IsMatch(headingTitle, "^(references?)$", RegexOptions.IgnoreCase))
                        {
                            foreach (XElement xE2 in xE.Descendants("blockFixed").Reverse())
                            {
                                xE2.ReplaceWith(xE2.Nodes());
                            }
                        }
                    }
                }

                // Spans and paragraphs whose class is in StylesForMapping become elements named
                // after the class, e.g. span class="url" gives url.
                foreach (string str in this.StylesForMapping)
                {
                    foreach (XElement xeSwapped in xDoc.XPathSelectElements(string.Format("//span[@class='{0}'] | //p[@class='{0}']", str)).Reverse())
                    {
                        XAttribute spanClass = xeSwapped.Attribute("class");
                        if (spanClass != null && !string.IsNullOrWhiteSpace(spanClass.Value))
                        {
                            XElement xEU = new XElement(spanClass.Value, xeSwapped.Nodes());
                            xeSwapped.ReplaceWith(xEU);
                        }
                    }
                }
                
                foreach (XElement xE in xDoc.XPathSelectElements("//section").ToList())
                {
                    XElement xTitle = xE.Element("title");
                    if (xTitle != null)
                    {
                        string headingTitle = xTitle.Value;
                        headingTitle = Regex.Replace(headingTitle, @"<label>([^><]+)</label>", "");
                        if (!string.IsNullOrWhiteSpace(headingTitle) && Regex.IsMatch(headingTitle, "^(references?)$", RegexOptions.IgnoreCase))
                        {
                            // In a references section each direct paragraph becomes bib/citation,
                            // and the section becomes bibliography.
                            foreach (XElement xE2 in xE.Elements("p").Reverse())
                            {
                                if (xE2.Name.LocalName != "title")
                                {
                                    XElement newBibNode = new XElement("bib", new XElement("citation", xE2.Nodes()));
                                    xE2.ReplaceWith(newBibNode);
                                }
                            }

                            // The title is replaced by one holding only its text, which drops
                            // inline markup and the type attribute.
                            XElement xenew = new XElement("bibliography", xE.Nodes());
                            xE.ReplaceWith(xenew);
                        }

                        //Prorcess Headings
                        xTitle.ReplaceWith(new XElement("title", xTitle.Value));

                    }
                }

                // Paragraphs inside bib entries are unwrapped and every citation gets a ref
                // wrapper for the parsing below.
                ElementClean("//bib//p", false);
                ElementCoverAbove("//citation", new XElement("ref"));

                // An i or b followed by ", " or ". " and then the same element is merged, e.g.
                // <i>A</i>, <i>B</i> gives <i>A, B</i>.
                foreach (XElement xE in xDoc.XPathSelectElements("//i | //b").Reverse().ToList())
                {
                    XNode nextNode = xE.NextNode;
                    if (nextNode != null && nextNode.NodeType == XmlNodeType.Text)
                    {
                        XText xNode = nextNode as XText;
                        if (xNode != null && Regex.IsMatch(xNode.Value, "^([\\.,] )$"))
                        {
                            XNode followingNode = nextNode.NextNode;

                            if (followingNode != null && followingNode.NodeType == XmlNodeType.Element)
                            {
                                XElement followingElement = followingNode as XElement;
                                if (followingElement != null && followingElement.Name.LocalName == xE.Name.LocalName)
                                {
                                    xE.Add(nextNode);
                                    xE.Add(followingElement.Nodes());
                                    nextNode.Remove();
                                    followingNode.Remove();
                                }
                            }

                        }
                    }
                }

                // Each reference is parsed as a string. rawText is its text with the opening tags
                // removed, and the first pattern takes the text before a year in parentheses, e.g.
                // "Smith, J. (2010a)" gives names "Smith, J." and year "2010a".
                foreach (XElement xE in xDoc.XPathSelectElements("//ref").Reverse().ToList())
                {

                    string xeStr = xE.ToString();

                    string rawText = xeStr.Replace(@"<citation>", "").Replace(@"<ref>", "").Trim();
                    Match yM = Regex.Match(rawText, @"^([^\(]+) \(((\d{4})[a-z]?)\)");
                    if (yM.Success)
                    {
                        rawText = yM.Groups[1].Value;
                        // StyleName turns the names into name markup, which replaces the plain
                        // names in the reference string.
                        string styledNames = StyleName(rawText);
                        xeStr = xeStr.Replace(yM.Groups[1].Value, styledNames);
                        xeStr = xeStr.Replace(yM.Groups[2].Value, "<year>" + yM.Groups[2].Value + "</year>");
                        try
                        {
                            if (!xeStr.StartsWith("<ref>"))
                                xeStr = "<ref><citation>" + xeStr;
                            FindAndReplaceTag Ftag = new FindAndReplaceTag();
                            xeStr = xeStr.Replace("&", "&amp;");

                            // The result of StructureNLM is parsed and replaces the ref; any
                            // exception here leaves that reference as it was.
                            string reStr = Ftag.StructureNLM(GetInnerXML(xE.Element("citation")), xeStr, "", "", true, "");
                            XElement xei = XElement.Parse(reStr);
                            xE.ReplaceWith(xei);
                        }
                        catch { }
                    }

                    // Second pattern: names followed by an italic title. rawText is the names part
                    // if the year pattern matched, otherwise the whole reference.
                    yM = Regex.Match(rawText, @"^([^\><]+) (<i>([^><]+)</i>)");
                    if (yM.Success)
                    {
                        rawText = yM.Groups[1].Value;

                        string styledNames = StyleName(rawText);
                        xeStr = xeStr.Replace(yM.Groups[1].Value , styledNames);

                        // The italic title becomes bookTitle, four-digit years become year, and
                        // two comma-separated parts after the title become publisher name and
                        // location, e.g. "<i>T</i>, Press, City".
                        xeStr = xeStr.Replace(yM.Groups[2].Value, "<bookTitle>" + yM.Groups[2].Value + "</bookTitle>");
                        xeStr = Regex.Replace(xeStr, @"\b((\d{4})[a-z]?)\b", @"<year>$1</year>");
                        xeStr = Regex.Replace(xeStr, @"(</bookTitle>)(, )([^,]+)(, )([^,]+)", "$1$2<publisherName>$3</publisherName>$4<publisherLoc>$5</publisherLoc>");
                        
                        try
                        {
                            if (!xeStr.StartsWith("<ref>"))
                                xeStr = "<ref><citation>" + xeStr;
                            FindAndReplaceTag Ftag = new FindAndReplaceTag();

                            string reStr = Ftag.StructureNLM(GetInnerXML(xE.Element("citation")), xeStr, "", "", true, "");
                            XElement xei = XElement.Parse(reStr);
                            xE.ReplaceWith(xei);
                        }
                        catch { }
                    }

                    // The same italic-title step runs again against rawText as left by the step
                    // above.
                    yM = Regex.Match(rawText, @"^([^\><]+) (<i>([^><]+)</i>)");
                    if (yM.Success)
                    {
                        rawText = yM.Groups[1].Value;
                        string styledNames = StyleName(rawText);
                        xeStr = xeStr.Replace(yM.Groups[1].Value,styledNames);

                        xeStr = xeStr.Replace(yM.Groups[2].Value, "<bookTitle>" + yM.Groups[2].Value + "</bookTitle>");
                        xeStr = Regex.Replace(xeStr, @"\b((\d{4})[a-z]?)\b", @"<year>$1</year>");
                        xeStr = Regex.Replace(xeStr, @"(</bookTitle>)(, )([^,]+)(, )([^,]+)", "$1$2<publisherName>$3</publisherName>$4<publisherLoc>$5</publisherLoc>");
                        try
                        {
                            if (!xeStr.StartsWith("<ref>"))
                                xeStr = "<ref><citation>" + xeStr;
                            FindAndReplaceTag Ftag = new FindAndReplaceTag();

                            string reStr = Ftag.StructureNLM(GetInnerXML(xE.Element("citation")), xeStr, "", "", true, "");
                            XElement xei = XElement.Parse(reStr);
                            xE.ReplaceWith(xei);
                        }
                        catch { }
                    }

                }

                ElementRename("//mixed-citation", "citation");
                ElementClean("//ref", false);
                ElementClean("//citation/citation", false);

                // Name markup from StyleName is renamed: name to author, surname to familyName,
                // given-names to givenNames, particle to familyNamePrefix, suffix to nameSuffix.
                ElementRename("//name", "author");
                ElementRename("//surname", "familyName");
                ElementRename("//given-names", "givenNames");
                ElementRename("//particle", "familyNamePrefix");
                ElementRename("//suffix", "nameSuffix");



                ElementClean("//i/i | //b/b", false);
                ElementClean("//blockFixed[child::figure]",false);
                ElementClean("//person-group", false);
                ElementClean("//i[child::bookTitle]", false);
                foreach (XElement xE in xDoc.XPathSelectElements("//citation").Reverse().ToList())
                {
                    string strC = xE.ToString();
                    // An italic title followed by two numbers becomes journal title, volume and
                    // first page, e.g. "<i>J</i>, 12, 345".
                    Match matchC = Regex.Match(strC, @"<i>([^><]+)</i>, (\d+), (\d+)");

                    if (matchC.Success)
                    {
                        try
                        {
                            string strReplaced = strC.Replace(matchC.Value, "<journalTitle>" + matchC.Groups[1].Value + "</journalTitle>, <vol>" + matchC.Groups[2].Value + "</vol>, <pageFirst>" + matchC.Groups[3].Value + "</pageFirst>");
                            XElement xEC = XElement.Parse(strReplaced);
                            xE.ReplaceWith(xEC);
                        }
                        catch { }
                    }

                }

                foreach (XElement xE in xDoc.XPathSelectElements("//citation").Reverse().ToList())
                {
                    string strC = xE.ToString();
                    // Text shaped like ". Title. Journal. 12(3)" becomes article title, journal
                    // title, volume and issue, with the parentheses kept in the issue.
                    Match matchC = Regex.Match(strC, @"([\.,]) ([^\.]+)([\.,]) ([^\.]+)([\.,]) (\d+)(\(\d+\))");

                    if (matchC.Success)
                    {
                        try
                        {
                            string strReplaced = strC.Replace(matchC.Value, matchC.Groups[1].Value + " <articleTitle>" + matchC.Groups[2].Value + "</articleTitle>" + matchC.Groups[3].Value + " <journalTitle>" + matchC.Groups[4].Value + "</journalTitle>" + matchC.Groups[5].Value + " <vol>" + matchC.Groups[6].Value + "</vol><issue>" + matchC.Groups[7].Value + "</issue>");
                            XElement xEC = XElement.Parse(strReplaced);
                            xE.ReplaceWith(xEC);
                        }
                        catch { }
                    }

                }

                foreach (XElement xE in xDoc.XPathSelectElements("//citation").Reverse().ToList())
                {
                    string strC = xE.ToString();
                    // A number range after a comma or dot becomes first and last page; the dash
                    // may be a hyphen or any of the listed dash characters.
                    Match matchC = Regex.Match(strC, @"([\.,]) (\d+)([\u2010\u2011\u2012\u2013\-\u002D])(\d+)");

                    if (matchC.Success)
                    {
                        try
                        {
                            string strReplaced = strC.Replace(matchC.Value, matchC.Groups[1].Value + " <pageFirst>" + matchC.Groups[2].Value + "</pageFirst>" + matchC.Groups[3].Value + "<pageLast>" + matchC.Groups[4].Value + "</pageLast>");
                            XElement xEC = XElement.Parse(strReplaced);
                            xE.ReplaceWith(xEC);
                        }
                        catch { }
                    }

                }

                // Inside citations, an element nested directly in a parent with the same name is
                // unwrapped.
                ElementClean("//citation//*[name() = name(..)]", false);

                foreach (XElement xE in xDoc.XPathSelectElements("//year").Reverse().ToList())
                {
                    // A year made of digits and an optional letter becomes pubYear with the digits
                    // as an attribute, e.g. "2010a" gives year="2010".
                    Match matchPubYear = Regex.Match(xE.Value, @"^(\d+)[a-z]?$");
                    if (matchPubYear.Success)
                    {
                        XElement xeNext = new XElement("pubYear", new XAttribute("year", matchPubYear.Groups[1].Value), xE.Nodes());
                        xE.ReplaceWith(xeNext);
                    }
                }

                foreach (XElement xE in xDoc.XPathSelectElements("//citation[@publication-type]").Reverse().ToList())
                {
                    XAttribute xPub = xE.Attribute("publication-type");
                    if (xPub != null)
                    {
                        xE.SetAttributeValue("type", xPub.Value);
                        xPub.Remove();
                    }
                }

                // Ids are numbered in document order per element kind, each counter starting at 1
                // for every file, e.g. the third section of ch1 is ch1-sec-0003.
                int countSubSection = 0;
                foreach (XElement xE in xDoc.XPathSelectElements("//section").ToList())
                {

                    countSubSection = countSubSection + 1;
                    string subSecID = cid + "-sec-" + String.Format("{0:0000}", countSubSection);

                    xE.SetAttributeValue("xml_id", subSecID);

                }

                int countBody = 0;
                foreach (XElement xE in xDoc.XPathSelectElements("//body").ToList())
                {
                    countBody = countBody + 1;
                    string BodyID = cid + "-body-" + String.Format("{0:0000}", countBody);

                    xE.SetAttributeValue("xml_id", BodyID);
                }

                int countList = 0;
                foreach (XElement xE in xDoc.XPathSelectElements("//list").ToList())
                {
                    countList = countList + 1;
                    string listID = cid + "-list-" + String.Format("{0:0000}", countList);

                    xE.SetAttributeValue("xml_id", listID);
                }

                int countListItem = 0;
                foreach (XElement xE in xDoc.XPathSelectElements("//listItem").ToList())
                {
                    countListItem = countListItem + 1;
                    string liID = cid + "-li-" + String.Format("{0:0000}", countListItem);

                    xE.SetAttributeValue("xml_id", liID);
                }

                int countBlockFixed = 0;
                foreach (XElement xE in xDoc.XPathSelectElements("//blockFixed").ToList())
                {
                    countBlockFixed = countBlockFixed + 1;
                    string blkfxdID = cid + "-blkfxd-" + String.Format("{0:0000}", countBlockFixed);

                    xE.SetAttributeValue("xml_id", blkfxdID);
                }

                int countRef = 0;
                foreach (XElement xE in xDoc.XPathSelectElements("//bib").ToList())
                {
                    countRef = countRef + 1;
                    string refID = cid + "-bib-" + String.Format("{0:0000}", countRef);

                    xE.SetAttributeValue("xml_id", refID);

                }
                
                int countRefCit = 0;
                foreach (XElement xE in xDoc.XPathSelectElements("//citation").ToList())
                {
                    countRefCit = countRefCit + 1;
                    string refID = cid + "-cit-" + String.Format("{0:0000}", countRefCit);

                    xE.SetAttributeValue("xml_id", refID);

                }

                foreach (XElement xE in xDoc.XPathSelectElements("//citation").Reverse())
                {
                    string pubType = "other";
                    // The type set here overwrites any copied from publication-type: book if a
                    // book title, chapter title or publisher is present, else journal if a journal
                    // title is present, else other.
                    if (xE.Descendants().Where(r => Regex.IsMatch(r.Name.LocalName, "^(bookTitle|chapterTitle|publisherName)$")).FirstOrDefault() != null)
                    {
                        pubType = "book";
                    }
                    else if (xE.Descendants().Where(r => Regex.IsMatch(r.Name.LocalName, "^(journalTitle)$")).FirstOrDefault() != null)
                    {
                        pubType = "journal";
                    }
                    xE.SetAttributeValue("type", pubType);

                }

                // Must follow the id and pubYear steps above, since linking reads bib ids,
                // familyName and pubYear.
                ProcessReferenceLinking(ref xDoc);

                // Citation xrefs become link elements with the reference id as href and only their
                // text as content.
                foreach (XElement xE in xDoc.XPathSelectElements("//xref[@ref-type='bibr']").Reverse().ToList())
                {
                    XAttribute ridAtt = xE.Attribute("rid");
                    if (ridAtt != null)
                    {
                        XElement wrap = new XElement("link", new XAttribute("href", ridAtt.Value), xE.Value);
                        xE.ReplaceWith(wrap);
                    }
                }

                ElementClean("//xref", false);

                // Entity.xml is located the same way as meta.xml and supplies the character
                // mapping used below.
                string entityPath = Path.Combine(exepath, "Entity.xml");
                if (!File.Exists(entityPath))
                {
                    entityPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Entity.xml");
                }

                XDocument xEntity = XDocument.Load(entityPath);


                using (MemoryStream ms = new MemoryStream())
                {

                    // Indenting with no indent characters puts elements on separate lines without
                    // leading spaces; the declaration is left out because a custom one is written
                    // below.
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.IndentChars = string.Empty;
                    settings.NewLineHandling = NewLineHandling.None;
                    settings.NewLineOnAttributes = false;
                    settings.NamespaceHandling = NamespaceHandling.OmitDuplicates;
                    settings.OmitXmlDeclaration = true;


                    var sb = new StringBuilder();
                    // The output file is created or overwritten here, while the tree is first
                    // serialised into sb.
                    using (StreamWriter sw = new StreamWriter(outputFile, false))
                    {
                        using (var tw = XmlWriter.Create(sb, settings))
                        {
                            xDoc.Save(tw);
                        }

                        string outputStr = sb.ToString();
                        outputStr = outputStr.Replace("xmln=", "xmlns=");
                        // Line breaks are removed between specific opening tags and their content,
                        // and before specific closing tags.
                        outputStr = Regex.Replace(outputStr, @"(<entry[^><]+>)[\r\n]+(<p)", "$1$2");
                        outputStr = Regex.Replace(outputStr, @"(<bib[^><]+>)[\r\n]+(<)", "$1$2");
                        outputStr = Regex.Replace(outputStr, @"(<citation[^><]+>)[\r\n]+(<)", "$1$2");
                        outputStr = Regex.Replace(outputStr, @"(<author>)[\r\n]+(<)", "$1$2");
                        outputStr = Regex.Replace(outputStr, @"(</p>)[\r\n]+(</entry>)", "$1$2");
                        outputStr = Regex.Replace(outputStr, @"(</citation>)[\r\n]+(</bib>)", "$1$2");


                        // The list labels inserted as literal text in Word appear escaped at this
                        // point and are removed, so list numbering survives only as the style
                        // attribute.
                        outputStr = Regex.Replace(outputStr, @"&lt;label&gt;([^><&]+)&lt;/label&gt;", "");
                        // XName cannot contain a colon, so xml_id stands in throughout and becomes
                        // xml:id in the text.
                        outputStr = Regex.Replace(outputStr, @"xml_id", "xml:id");
                        outputStr = Regex.Replace(outputStr, @"<b></b>", "");
                        outputStr = Regex.Replace(outputStr, @"<i></i>", "");

                        outputStr = Regex.Replace(outputStr, @"(>)[\r\n]+([^><])", "$1$2");
                        outputStr = Regex.Replace(outputStr, @"(>)[\r\n]+(<i>)", "$1$2");
                        outputStr = Regex.Replace(outputStr, @"(>)[\r\n]+(<b>)", "$1$2");
                        outputStr = Regex.Replace(outputStr, @"(</i>)[\r\n]+(<)", "$1$2");
                        outputStr = Regex.Replace(outputStr, @"(</b>)[\r\n]+(<)", "$1$2");

                        // Whitespace before a closing tag moves after it, e.g. "word </i>" becomes
                        // "word</i> ".
                        outputStr = Regex.Replace(outputStr, @"([\s]+)(<\/[^><]+>)", "$2$1");

                        outputStr = Regex.Replace(outputStr, @"(>)[\r\n]{2,}(<)", "$1\r\n$2");
                        outputStr = Regex.Replace(outputStr, @"(</caption>)(</figure>)", "$1\r\n$2");
                        outputStr = Regex.Replace(outputStr, @"<span type=""computerUserInput""></span>", "");
                   
                        // Finds surrogate pairs and any character outside the listed ASCII set and
                        // whitespace; matches are handled last to first.
                        MatchCollection matchUnicode = Regex.Matches(outputStr, @"[\uD800-\uDBFF][\uDC00-\uDFFF]|[^ A-Za-z0-9!~`@#\$%\^\&\*\(\)\[\]\{\}'\"";\:/\?\>\<,\.\\|\-=\=_\r\n\s]");

                        foreach (Match tm in matchUnicode.Cast<Match>().Reverse())
                        {
                            sb = new StringBuilder();

                            // Each code point becomes at least four hex digits, e.g. U+00E9 gives
                            // "00E9".
                            foreach (int myI in StringToCodePoints(tm.Value))
                            {
                                sb.AppendFormat("{0:X4}", myI);
                            }

                            if (!string.IsNullOrWhiteSpace(sb.ToString()))
                            {
                                // Entity.xml is searched for a Unicode element with that hex
                                // value; the element just before it holds the replacement text,
                                // applied to every occurrence.
                                XElement myChar = xEntity.Descendants("Unicode").Where(r => r.Value == sb.ToString()).FirstOrDefault();
                                if (myChar != null)
                                {
                                    XNode prev = myChar.PreviousNode;
                                    if (prev != null && prev.NodeType == XmlNodeType.Element)
                                    {
                                        XElement ucsMapped = prev as XElement;
                                        if (ucsMapped != null)
                                        {
                                            outputStr = outputStr.Replace(tm.Value, ucsMapped.Value);
                                        }

                                    }
                                }
                                else if (tm.Value[0] > 0x7F)
                                {
                                    outputStr = outputStr.Replace(tm.Value, "&#x" + sb + ";");
                                }
                            }

                        }


                        // Fixed replacements applied after the mapping: a right quote before "s"
                        // becomes an apostrophe entity, and ligature entities become plain
                        // letters.
                        outputStr = outputStr.Replace("&rsquo;s", "&apos;s");
                        outputStr = outputStr.Replace("&filig;", "fi");
                        outputStr = outputStr.Replace("&fllig;", "fl");

                        sw.WriteLine("<?xml version=\"1.0\" encoding=\"US-ASCII\"?>");
                        // The document type declaration pulls in an external entity set, so named
                        // entity references from the mapping can be resolved by a reader.
                        sw.WriteLine("<!DOCTYPE IxbetorML3G [<!ENTITY % wileyml3g.ent SYSTEM \"http://dtd.example:3535/dtds/ml3g/ml3g.ent\"> %wileyml3g.ent; ]>");

                        sw.Write(outputStr.Replace(" />", @"/>"));
                    }
                }


            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + e.StackTrace.ToString() + e.TargetSite.ToString());
            }
        }

        /// <summary>
        /// Turns an author string into inline markup. It normalises separators, wraps the string in
        /// ", " and ",", and then applies a fixed order of regex rules, each turning one name
        /// between separators into name, given-names, surname and suffix elements. Finally it
        /// strips the separators, splits lowercase particles out, and returns the markup, or the
        /// partly processed string if an exception occurs.
        /// </summary>
        public string StyleName(string str)
        {
            
            try
            {
                string collabNames = @"Inter-Michinoku Dasatinib Study Group|Currency|Awards|International|Doll[\u2019']?s House|to|of|service|commission|department|institute|university|organization|organisation|united|associations?|global|council|collaboration|group|Adult Obesity Facts|Bank|Foundations?|Canada Newswire|PR Newswire|Database|(?:Code Pink )?Staff|ben Israel, Menasseh|Research|Iop|CLC and EMPRI";
                string suffixs = @"IV|III|II|Jn?r\.?|Sn?r\.?|2nd|3rd|4th";
                string dutchLast = @"Voor|voor|Von|von|Ver|ver|Vanden|vanden|Van|van|Uit|uit|Uijt|uijt|Tot|tot|Ter|ter|Ten|ten|Te|te|Over|over|Op|op|Onder|onder|los|Le|le|La|la|In|in|Ibn|ibn|Het|het|El|el|Du|du|Do|do|dos|Di|di|Der|der|Den|den|Dello|dello|dell|Dela|dela|Del|del|De|de|Da|da|das|Bij|bij|Al|al|Aan|aan";
                string dutchLastLower = @"voor|von|ver|vanden|van|uit|uijt|tot|ter|ten|te|over|op|onder|los|le|la|in|ibn|het|el|du|do|dos|di|der|den|dello|dell|dela|del|de|da|das|bij|al|aan";
                // A comma is put before "et al", double commas collapse, whitespace is normalised,
                // and a final dot after a lowercase letter is dropped.
                str = Regex.Replace(str, @"([^,]) (et[\.]?[ ]?al)\b", "$1, $2", RegexOptions.IgnoreCase);
                str = Regex.Replace(str, @",\s*,", ",");
                str = Regex.Replace(str, @"\s+", " ").Trim();
                str = Regex.Replace(str, @"(\p{Ll})\.$", @"$1");
                str = ", " + str + ",";

                // "et al" becomes an empty placeholder element, filled with "et al" at the end.
                str = Regex.Replace(str, @", et[\.]?[ ]?al\.?,", ", <etal></etal>," ,RegexOptions.IgnoreCase);
                Regex r = null;

                // "and" or "&" followed by a space gets a comma, so the following name also starts
                // after a separator.
                str = Regex.Replace(str, @"(&amp;|and|&)[^\,]? ", @"$1, ");
                str = str.Trim();
                
                // A segment of five or more capitals or slashes, or one containing a group keyword
                // from collabNames (any case), becomes a surname-only name, then a collab element
                // below.
                r = new Regex(string.Format(@"[\.,] ([\p{{Lu}}/]{{5,}}[\.]?|(?:[^\-.,;<>]*?)(?i)\b({0})\b(?:[^,;<>]*?)),", collabNames));
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, ", <name><surname>$1</surname></name>,");
                }

                if (Regex.IsMatch(str, string.Format(@"<name><surname\>([^<>]*\b({0})\b[^<>]*)<\/surname\><\/name\>", collabNames), RegexOptions.IgnoreCase))
                {
                    str = Regex.Replace(str, string.Format(@"<name><surname\>([^<>]*\b({0})\b[^<>]*)<\/surname\><\/name\>", collabNames), @"<collab>$1</collab>", RegexOptions.IgnoreCase);
                    str = Regex.Replace(str, @"(<collab>)((and|&amp;|&|;) )", "$2$1");
                }

                // Building blocks: dl is one or two name particles, suf a suffix, ini initials
                // such as "J." or "J.-P.", snm2 and snm3/snm4 one-word or multi-part surnames
                // (snm3 lowercase after the first capital, snm4 any letters), and fnm given names
                // with optional initials.
                string dl = string.Format(@"(?<par>(({0}) |)({0}))", dutchLast);
                string suf = string.Format(@"(?<suf>{0})", suffixs);
                string ini = string.Format(@"(?<ini>{0})", @"\p{Lu}\.?([ \-\u2010]?(\p{Lu}|Th)\b\.?)*");
                string snm4 = string.Format(@"(?<snm>{0}(({2}[\-\u2010])?{1} (({2}) )?){{0,2}}{1})", @"(St\. )?", @"([dOD][\u0027\u2019])?\p{Lu}([\u0027\u2019\p{L}]+([\-\u2010]\p{L}[\u0027\u2019\p{L}]*)+|[\u0027\u2019\p{L}]+)\b", dutchLast);
                string snm3 = string.Format(@"(?<snm>{0}(({2}[\-\u2010])?{1} (({2}) )?){{0,2}}{1})", @"(St\. )?", @"([dOD][\u0027\u2019])?\p{Lu}([\u0027\u2019\p{Ll}]+([\-\u2010]\p{L}[\u0027\u2019\p{Ll}]*)+|[\u0027\u2019\p{Ll}]+)\b", dutchLast);
                string snm2 = string.Format(@"(?<snm>{0}{1})", @"(St\. )?", @"([dOD][\u0027\u2019])?\p{Lu}([\u0027\u2019\p{L}]+([\-\u2010]\p{L}[\u0027\u2019\p{L}]*)+|[\u0027\u2019\p{L}]+)\b");
                string snm1 = string.Format(@"(?<snm>{0}{1})", @"(St\. )?", @"([dOD][\u0027\u2019])?\p{Lu}([\u0027\u2019\p{Ll}]+([\-\u2010]\p{L}[\u0027\u2019\p{Ll}]*)+|[\u0027\u2019\p{Ll}]+)\b");

                string fn = @"\p{Lu}(\p{L}+([\-\u2010]\p{L}+)*|\p{L}+)\b";
                string fnm = string.Format(@"(?<fnm>({1} )?{0}( {0})*( {1})?)", fn, ini);

                //Many tests for ordering
                r = new Regex(@", (" + dl + @" )?" + snm2 + @", " + ini + @"( " + fnm + @")?,? " + suf + @",");
                // Each rule needs ", " before and "," after a name, and both separators are
                // consumed by a match, so a name right after a replaced one only matches on a
                // further pass. The loop repeats until nothing matches, and replaced segments
                // contain "<", which no later rule accepts, so the first rule in order that fits
                // claims each name.
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${ini} ${fnm}</given-names><surname>${par} ${snm}</surname><suffix>${suf}</suffix></name>,");
                }
                r = new Regex(@", (" + dl + @" )?" + snm2 + @", " + ini + @" " + fnm + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${ini} ${fnm}</given-names><surname>${par} ${snm}</surname></name>,");
                }

                r = new Regex(@", (" + dl + @" )?" + snm2 + @", " + suf + @",? " + fnm + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm}</given-names><surname>${par} ${snm}</surname><suffix>${suf}</suffix></name>,");
                }

                r = new Regex(@", (" + dl + @" )?" + snm2 + @", " + fnm + @",? " + suf + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm}</given-names><surname>${par} ${snm}</surname><suffix>${suf}</suffix></name>,");
                }

                r = new Regex(@", (" + dl + @" )?" + snm2 + @", " + fnm + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm}</given-names><surname>${par} ${snm}</surname></name>,");
                }

                r = new Regex(@", (" + dl + @" )?" + snm2 + @", " + fnm + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm}</given-names><surname>${par} ${snm}</surname></name>,");
                }

                r = new Regex(@", (" + dl + @" )?" + snm4 + @",? " + suf + @",? " + ini + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${ini}</given-names><surname>${par} ${snm}</surname><suffix>${suf}</suffix></name>,");
                }

                r = new Regex(@", (" + dl + @" )?" + snm3 + @",? " + ini + @",? " + suf + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${ini}</given-names><surname>${par} ${snm}</surname><suffix>${suf}</suffix></name>,");
                }

                r = new Regex(@", (" + dl + @" )?" + snm4 + @", " + ini + @",? " + suf + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${ini}</given-names><surname>${par} ${snm}</surname><suffix>${suf}</suffix></name>,");
                }

                r = new Regex(@", " + ini + @" (" + dl + @" )?" + snm4 + @",? " + suf + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${ini}</given-names><surname>${par} ${snm}</surname><suffix>${suf}</suffix></name>,");
                }

                // E.g. ", Smith, J., Jones, K.," matches here twice (over two passes) and gives
                // two name elements with given-names J. and K.
                r = new Regex(@", (" + dl + @" )?" + snm3 + @",? " + ini + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${ini}</given-names><surname>${par} ${snm}</surname></name>,");
                }

                r = new Regex(@", (" + dl + @" )?" + snm4 + @", " + ini + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${ini}</given-names><surname>${par} ${snm}</surname></name>,");
                }

                r = new Regex(@", (" + dl + @" )?" + snm4 + @",? " + suf + @",? " + fnm + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm}</given-names><surname>${par} ${snm}</surname><suffix>${suf}</suffix></name>,");
                }

                r = new Regex(@", (" + dl + @" )?" + snm4 + @", " + fnm + @",? " + suf + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm}</given-names><surname>${par} ${snm}</surname><suffix>${suf}</suffix></name>,");
                }

                r = new Regex(@", " + fnm + @" (" + dl + @" )" + snm4 + @",? " + suf + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm}</given-names><surname>${par} ${snm}</surname><suffix>${suf}</suffix></name>,");
                }

                r = new Regex(@", " + fnm + @" (" + dl + @" )?" + snm4 + @",? " + suf + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm}</given-names><surname>${par} ${snm}</surname><suffix>${suf}</suffix></name>,");
                }

                r = new Regex(@", " + fnm + @" (" + dl + @" )?"+ snm4 + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm}</given-names><surname>${par} ${snm}</surname></name>,");
                }

                r = new Regex(@", "+ini+@" ("+dl+" )?" + snm4 + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${ini}</given-names><surname>${par} ${snm}</surname></name>,");
                }

                r = new Regex(@", (" + dl + @" )?" + snm4 + @", " + fnm + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm}</given-names><surname>${par} ${snm}</surname></name>,");
                }

                r = new Regex(@", " + fnm + @" (" + dl + @" )" + snm4 + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm}</given-names><surname>${par} ${snm}</surname></name>,");
                }

                r = new Regex(@", " + fnm + @" (" + dl + @" )?" + snm4 + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm}</given-names><surname>${par} ${snm}</surname></name>,");
                }

                r = new Regex(@", "+fnm+@" "+ini+@" ("+dl+@" )?" + snm4 + @",? " + suf + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm} ${ini}</given-names><surname>${par} ${snm}</surname><suffix>${suf}</suffix></name>,");
                }

                r = new Regex(@", " + fnm + @" " + ini + @" (" + dl + @" )?" + snm4 + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${fnm} ${ini}</given-names><surname>${par} ${snm}</surname></name>,");
                }

                string pa = string.Format(@"(?<par>(({0})['’]? |)({0})['’]?)", dutchLast);
                // Particles written after the initials, e.g. "Smith, J. van", stay in given-names
                // with the initials.
                r = new Regex(@", " + snm2 + @", " + ini + @" (" + pa + "),");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${ini} ${par}</given-names><surname>${snm}</surname></name>,");
                }

                r = new Regex(@", ("+pa+@" )?" + snm2 + @", " + ini + @",");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><given-names>${ini}</given-names><surname>${par} ${snm}</surname></name>,");
                }

                // A string holding a single capitalised word becomes a surname-only name, e.g.
                // "Smith".
                r = new Regex(@"^, " + snm2 + ",$");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <name><surname>${snm}</surname></name>,");
                }

                // Academic degrees become degrees elements, adjacent ones merge, and a degree
                // after a name moves inside it.
                r = new Regex(@", (Ed\.[ ]?D\.|D\.[ ]?Ed\.|Ph\.[ ]?D\.),");
                while (r.IsMatch(str))
                {
                    str = r.Replace(str, @", <degrees>$1</degrees>,");
                }

                str = Regex.Replace(str, @"</degrees>, <degrees>", ", ");
                str = Regex.Replace(str, @"</name>, <degrees>([^<>]*?)</degrees>", "<degrees>$1</degrees></name>");

                // Spaces and commas touching name, etal, given-names or surname tags are removed,
                // including the space left where no particle was captured.
                str = Regex.Replace(str, @"[\s,]+<(/|)(name|etal|given-names|surname|suf)>", "<$1$2>");
                str = Regex.Replace(str, @"<(/|)(name|etal|given-names|surname|suf)>[\s,]+", "<$1$2>");

                //Remove all unformatted text
                if (!str.Contains("<"))
                {
                    // When no rule produced any markup, the whole remaining text is removed and an
                    // empty string is returned.
                    str = Regex.Replace(str, @"([^<>]+)$", string.Empty);
                }

                // All remaining commas are removed.
                str = str.Replace(",", "").Trim();
                
                // A surname starting with lowercase particles has them moved into a particle
                // element, e.g. <surname>van der Berg</surname> gives <particle>van der</particle>
                // <surname>Berg</surname>; a capitalised particle such as Van stays in the
                // surname.
                Match mQuotes = Regex.Match(str, string.Format(@"(\<surname\>((?:{0})[\u0027\u2019]?([ ](?:{0})[\u0027\u2019]?)*))[ ]+", dutchLast));
                if (mQuotes.Success)
                {
                    mQuotes = Regex.Match(str, string.Format(@"(\<surname\>((?:{0})[\u0027\u2019]?([ ](?:{0})[\u0027\u2019]?)*))[ ]+", dutchLastLower));
                    if (mQuotes.Success)
                    {
                        str = Regex.Replace(str, string.Format(@"(<surname>)((?:{0})['’]?(?:[ ](?:{0})['’]?)*)[ ]((?:(?:(?!</?surname>).)+)(?:</surname>))", dutchLastLower), @"<particle>$2</particle> $1$3");
                    }
                }

                // Lowercase particles at the end of given-names move into a particle element
                // placed after it, e.g. "J. van" gives given-names J. then particle van.
                Match mQuote2 = Regex.Match(str, string.Format(@"(?:(([ ](?:{0})[\u0027\u2019]?)*([ ]((?:{0})[\u0027\u2019]?)))(?:</given-names>))", dutchLast));
                if (mQuote2.Success)
                {
                    mQuote2 = Regex.Match(str, string.Format(@"(?:(([ ](?:{0})[\u0027\u2019]?)*([ ]((?:{0})[\u0027\u2019]?)))(?:</given-names>))", dutchLastLower));
                    if (mQuote2.Success)
                    {
                        str = Regex.Replace(str, string.Format(@"(<given-names>(?:(?!</?given-names>).)+)[ ]((?:(?:{0})['’]?)(?:[ ](?:(?:{0})['’]?))*)(</given-names>)", dutchLastLower), @"$1$3 <particle>$2</particle>");
                    }
                }

                if (str.Contains("<etal>"))
                    str = str.Replace("<etal></etal>", "<etal>et al</etal>");

                return str;

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + e.StackTrace.ToString() + e.TargetSite.ToString());
            }

            return str;
        }

        /// <summary>
        /// Moves each match into the end of its immediately preceding sibling element when that
        /// sibling has the given name; Add copies the node, so the original is removed afterwards.
        /// </summary>
        public void ElementCoverWithBefore(string xpath, string previous)
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath).Reverse().ToList())
            {
                XNode prev = xE.PreviousNode;
                if (prev != null && prev.NodeType == XmlNodeType.Element)
                {
                    XElement prevEle = prev as XElement;
                    if (prevEle != null && prevEle.Name.LocalName == previous)
                    {
                        prevEle.Add(xE);
                        xE.Remove();

                    }
                }

            }
        }
        /// <summary>
        /// Copies the given attribute from the first descendant with the given name onto the
        /// matched element, then removes it from the descendant unless remove is false, e.g. p with
        /// pStyle val="Heading1" gains val="Heading1".
        /// </summary>
        public void TakeDescendantAttribute(string xpath, string name, string att, bool remove = true)
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath).Reverse().ToList())
            {
                XElement desX = xE.Descendants(name).FirstOrDefault();
                if (desX != null)
                {
                    XAttribute desA = desX.Attribute(att);
                    if (desA != null)
                    {
                        xE.SetAttributeValue(desA.Name, desA.Value);
                        if (remove) desA.Remove();
                    }
                }
            }
        }
        /// <summary>
        /// Removes matches with no child nodes at all; an element holding only whitespace text
        /// counts as not empty.
        /// </summary>
        public void CleanEmptyElement(string xpath)
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath, nsm).Reverse().ToList())
            {
                if (xE.DescendantNodes().Count() == 0)
                {
                    xE.Remove();
                }
            }
        }

        /// <summary>
        /// Strips namespaces: each element keeps only its local name, namespace declarations are
        /// dropped, and prefixed attributes keep their local name, e.g. w:val becomes val.
        /// </summary>
        public void RemoveNameSpace()
        {
            foreach (var el in xDoc.Descendants())
            {
                el.Name = el.Name.LocalName;
                el.ReplaceAttributes(from xa in el.Attributes()
                                     where (!xa.IsNamespaceDeclaration)
                                     select new XAttribute(xa.Name.LocalName, xa.Value));

            }
        }
        /// <summary>
        /// Moves each match to the end of its immediately preceding sibling when that sibling is an
        /// element with the given name.
        /// </summary>
        public void ElementMoveBefore(string xpath, string before)
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath).Reverse().ToList())
            {
                XNode prev = xE.PreviousNode;
                if (prev != null)
                {
                    XElement prevEle = prev as XElement;
                    if (prevEle != null && prevEle.Name.LocalName == before)
                    {
                        prevEle.Add(xE);
                        xE.Remove();

                    }
                }

            }
        }

        /// <summary>
        /// Keeps the matched element and inserts one child built from the template's name and
        /// attributes, holding the former content, e.g. &lt;p&gt;x&lt;/p&gt; with em gives
        /// &lt;p&gt;&lt;em&gt;x&lt;/em&gt;&lt;/p&gt;; the template's own children are ignored.
        /// </summary>
        public void ElementCoverBelow(string xpath, XElement below)
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath).Reverse().ToList())
            {
                XElement wrap = new XElement(xE.Name, xE.Attributes(), new XElement(below.Name, below.Attributes(), xE.Nodes()));
                xE.ReplaceWith(wrap);
            }
        }

        /// <summary>
        /// Wraps each match in a new element with the template's name and attributes; Add copies
        /// the match, and the original is then replaced by the wrapper.
        /// </summary>
        public void ElementCoverAbove(string xpath, XElement above)
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath).Reverse().ToList())
            {
                XElement wrap = new XElement(above.Name, above.Attributes());
                wrap.Add(xE);
                xE.ReplaceWith(wrap);
            }
        }

        /// <summary>
        /// Moves each match to the start of its immediately following sibling when that sibling is
        /// an element with the given name.
        /// </summary>
        public void ElementMoveAfter(string xpath, string after)
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath).Reverse().ToList())
            {
                XNode next = xE.NextNode;
                if (next != null)
                {
                    XElement nextEle = next as XElement;
                    if (nextEle != null && nextEle.Name.LocalName == after)
                    {
                        nextEle.AddFirst(xE);
                        xE.Remove();
                    }
                }

            }
        }

        /// <summary>
        /// Each match absorbs the content of immediately following siblings with the same name, and
        /// when includeattribute is set only while both carry att with equal values. Any other
        /// node, including text, stops the merge, e.g. &lt;i&gt;a&lt;/i&gt;&lt;i&gt;b&lt;/i&gt; x
        /// &lt;i&gt;c&lt;/i&gt; gives &lt;i&gt;ab&lt;/i&gt; x &lt;i&gt;c&lt;/i&gt;. Working
        /// backwards means a later sibling has already absorbed its own followers before an earlier
        /// one takes it.
        /// </summary>
        public void ElementMergeTogether(string xpath, bool includeattribute = false, string att = "class")
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath, nsm).Reverse().ToList())
            {
                XNode nextNode = xE.NextNode;
                while (nextNode != null)
                {
                    XElement nextElement = nextNode as XElement;
                    if (nextElement != null && nextElement.Name == xE.Name)
                    {
                        bool joinTag = true;
                        if (includeattribute)
                        {
                            joinTag = false;
                            XAttribute nEA = nextElement.Attributes(att).FirstOrDefault();
                            XAttribute xEA = xE.Attributes(att).FirstOrDefault();
                            if (nEA != null && xEA != null && nEA.Value == xEA.Value)
                            {
                                joinTag = true;
                            }
                            else
                            {
                                break;
                            }
                        }

                        if (joinTag)
                        {
                            xE.Add(nextElement.Nodes());
                            nextNode.Remove();

                        }
                    }
                    else
                    {
                        break;
                    }
                    nextNode = xE.NextNode;
                }
            }
        }

        /// <summary>
        /// Rebuilds each match under a new name with its attributes and content. The constructor
        /// copies nodes that still have a parent, so matches are processed in reverse document
        /// order so that inner matches are renamed before an ancestor is rebuilt from them.
        /// </summary>
        public void ElementRename(string xpath, string name)
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath, nsm).Reverse().ToList())
            {
                XElement xENew = new XElement(name, xE.Attributes(), xE.Nodes());

                if (xENew != null)
                {
                    xE.ReplaceWith(xENew);
                }
            }
        }

        /// <summary>
        /// Moves an attribute's value to a new attribute name, overwriting any existing one, and
        /// removes the old attribute.
        /// </summary>
        public void AttributeRename(string xpath, string name, string update)
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath).Reverse().ToList())
            {
                XAttribute atM = xE.Attributes().Where(r => r.Name == name).FirstOrDefault();
                if (atM != null)
                {
                    xE.SetAttributeValue(update, atM.Value);
                    atM.Remove();
                }
            }
        }
        public void AttributeRemove(string xpath, string name)
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath).Reverse().ToList())
            {
                XAttribute atM = xE.Attributes().Where(r => r.Name == name).FirstOrDefault();
                if (atM != null)
                {
                    atM.Remove();
                }
            }
        }


        /// <summary>
        /// With remove true, matches are deleted with their content; otherwise they are unwrapped
        /// and their child nodes stay in place.
        /// </summary>
        public void ElementClean(string xpath, bool remove = false)
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath).Reverse().ToList())
            {
                if (remove)
                {
                    xE.Remove();
                }
                else
                {
                    xE.ReplaceWith(xE.Nodes());
                }
            }
        }

        /// <summary>
        /// Replaces each match with a text node holding the given string.
        /// </summary>
        public void ElementReplaceText(string xpath, string replace)
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath).Reverse().ToList())
            {
                xE.ReplaceWith(new XText(replace));
            }
        }

        /// <summary>
        /// Removes or unwraps a match only when it is the single child node of its parent.
        /// </summary>
        public void CleanElementIfOnlyChild(string xpath, bool remove = false)
        {
            foreach (XElement xE in xDoc.XPathSelectElements(xpath).Reverse())
            {

                if (xE.Parent.Nodes().Count() == 1)
                {
                    if (remove)
                    {
                        xE.Remove();
                    }
                    else
                    {
                        xE.ReplaceWith(xE.Nodes());
                    }
                }
            }
        }

        /// <summary>
        /// Returns the digit from the first child element's name, or from its class when attribute
        /// is true, if it reads h, index or heading plus one digit in any case, e.g. Heading2 gives
        /// 2. Anything else, including a text first node or Heading10, gives 0.
        /// </summary>
        public int HeadingLevel(XElement element, bool attribute = false)
        {
            string name = string.Empty;
            int level = 0;
            XNode firstNode = element.FirstNode;
            if (firstNode != null)
            {
                XElement firstElement = firstNode as XElement;
                if (firstElement != null)
                {
                    name = firstElement.Name.LocalName;
                    if (attribute && firstElement.Attribute("class") != null)
                    {
                        name = firstElement.Attribute("class").Value;
                    }

                    Match matchLevel = Regex.Match(name, "^((?:h|index|heading)([0-9]))$", RegexOptions.IgnoreCase);
                    if (matchLevel.Success)
                    {
                        level = Convert.ToInt32(matchLevel.Groups[2].Value);
                    }
                }
            }
            
            return level;
        }
    }
}
