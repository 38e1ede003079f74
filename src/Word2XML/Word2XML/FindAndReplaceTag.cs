/*
 * Turns a plain reference string into tagged NLM/JATS-style ref markup, guided by a separately
 * structured XML version of the same reference. StructureNLM parses the structured XML and walks
 * each field. It finds the field's text in the original string and wraps the matching span in a
 * tag inside a working copy. A shared dictionary of claimed spans, kept by CheckTagIndex, stops
 * the same text from being tagged twice. Name fields go through Citation, StructureAuthor and
 * UpdateParticle, which emit surname, given-names, particle and suffix markup. The tagged result
 * then passes through FinalizeNLMXML, which renames elements, groups contributors into
 * person-group, lifts labels and sets publication-type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Word2XML
{
    public class FindAndReplaceTag
    {
        /// <summary>
        /// Customer identifier read by UpdateParticle to choose how particles are split.
        /// FinalizeNLMStructure sets it only when its argument is non-empty, so a value can persist
        /// between calls on the same instance. StructureNLM always overwrites it.
        /// </summary>
        private string _customer = string.Empty;
        /// <summary>
        /// Set by FinalizeNLMStructure only when a non-empty value is passed; otherwise the
        /// previous value stays.
        /// </summary>
        private string _jsonFile = string.Empty;

        /// <summary>
        /// Alternation of words and phrases that mark a name as a group. Citation wraps it in word
        /// boundaries and tests it case-insensitively against a name's whole text. For example, a
        /// name whose text contains "University" matches "university", so it is tagged as collab
        /// instead of being split into surname and given names.
        /// </summary>
        public const string _collab = @"Inter-Michinoku Dasatinib Study Group|Currency|Awards|International|Doll[\u2019']?s House|to|of|service|commission|department|institute|university|organization|organisation|united|associations?|global|council|collaboration|group|Adult Obesity Facts|Bank|Foundations?|Canada Newswire|PR Newswire|Database|(?:Code Pink )?Staff|ben Israel, Menasseh|Research|Iop|CLC and EMPRI";
        /// <summary>
        /// Alternation of generational suffix forms. The Jn?r\.? branch accepts "Jr", "Jnr", "Jr."
        /// and "Jnr."; Sn?r\.? does the same for senior forms.
        /// </summary>
        public const string _suffix = @"IV|III|II|Jn?r\.?|Sn?r\.?|2nd|3rd|4th";
        /// <summary>
        /// Name particles in both capitalised and lowercase spellings. UpdateParticle matches runs
        /// of these words at the start of a surname or at the end of a given name, separated by
        /// single spaces.
        /// </summary>
        public const string _particle_all = @"Voor|voor|Von|von|Ver|ver|Vanden|vanden|Van|van|Uit|uit|Uijt|uijt|Tot|tot|Ter|ter|Ten|ten|Te|te|Over|over|Op|op|Onder|onder|los|Le|le|La|la|In|in|Ibn|ibn|Het|het|El|el|Du|du|Do|do|dos|Di|di|Der|der|Den|den|Dello|dello|dell|Dela|dela|Del|del|De|de|Da|da|das|Bij|bij|Al|al|Aan|aan";
        /// <summary>
        /// Lowercase-only subset, used when the customer check in UpdateParticle applies. With it,
        /// a capitalised particle such as "Van" stays part of the surname.
        /// </summary>
        public const string _particle_all_lower = @"voor|von|ver|vanden|van|uit|uijt|tot|ter|ten|te|over|op|onder|los|le|la|in|ibn|het|el|du|do|dos|di|der|den|dello|dell|dela|del|de|da|das|bij|al|aan";

        /// <summary>
        /// Finalize NLM ref xml – step 1
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="idRequired"></param>
        /// <param name="client"></param>
        /// <param name="jsonFile"></param>
        /// <param name="idValue"></param>
        /// <param name="cleanExiteComment"></param>
        /// <param name="aid"></param>
        /// <param name="jid"></param>
        /// <returns></returns>
        public string FinalizeNLMStructure(string xml, bool idRequired, string client, string jsonFile, string idValue = null, bool cleanExiteComment = false, string aid = null, string jid = null)
        {
            // Any exception from the finalize step is swallowed, and the literal string "fail" is
            // returned instead, so callers must test for that value rather than catch an
            // exception.
            try
            {
                if (!string.IsNullOrEmpty(client)) { _customer = client; }
                if (!string.IsNullOrEmpty(jsonFile))
                {
                    _jsonFile = jsonFile;
                }
                // The optional arguments are forwarded unchanged; jsonname is left at its default.
                return FinalizeNLMXML(xml, idRequired, idValue, cleanExiteComment, aid, jid);
            }
            catch (Exception)
            {
                return "fail";
            }
        }
        /// <summary>
        /// Finalize NLM ref xml – step 2
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="idRequired"></param>
        /// <param name="idValue"></param>
        /// <param name="cleanExiteComment"></param>
        /// <param name="aid"></param>
        /// <param name="jid"></param>
        /// <param name="jsonname"></param>
        /// <returns></returns>
        public string FinalizeNLMXML(string xml, bool idRequired, string idValue = null, bool cleanExiteComment = false, string aid = null, string jid = null, string jsonname="")
        {
            //pre-process
            xml = xml.Replace("&nbsp;", "\u00A0");
            // Line breaks next to contributor tags are stripped so that the text between two names
            // is only punctuation and spaces. The separator regex in EncloseElement must match
            // that text exactly, or grouping stops at the line break.
            if(!string.IsNullOrEmpty(xml))
            {
                // Removes any run of CR/LF directly before an opening or closing contributor tag,
                // keeping the tag itself ($2).
                xml = Regex.Replace(xml, @"(\r|\n)+(</?(person-group|name|author|editor|surname|given-names|particle|collab))", "$2");
                // Removes line breaks directly after a closing contributor tag, keeping the tag
                // ($1).
                xml = Regex.Replace(xml, @"(</(person-group|name|author|editor|surname|given-names|particle|collab)>)(\r|\n)+", "$1");
                // Removes breaks after any tag at all. For example, "<ref>\r\n<mixed-citation>"
                // becomes "<ref><mixed-citation>".
                xml = Regex.Replace(xml, @">(\r|\n)+", ">");
                // Joins a mixed-citation start tag, with any attributes, directly to a following
                // person-group start tag.
                xml = Regex.Replace(xml, @"(<mixed-citation[^<>]*?>)(\r|\n)+<person-group", "$1<person-group");
            }

            //load xml document
            XDocument doc = null;
            // Whitespace is preserved because the spaces between inline elements become the text
            // nodes that EncloseElement checks against its separator regex.
            try
            {
                doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
            }
            catch
            {
                // Fallback for input that does not parse on its own and contains no "<ref": it is
                // wrapped in a ref root and parsed again. If the text already contains "<ref", or
                // the second parse also fails, the exception propagates to the caller.
                if (doc == null)
                {
                    if (!xml.Contains("<ref"))
                    {
                        doc = XDocument.Parse(String.Format("<{0}>{1}</{0}>", "ref", xml), LoadOptions.PreserveWhitespace);
                    }
                    else throw;
                }
            }
            //end

            //rename citation to mixed-citation
            RenameElement(ref doc, "//citation", "mixed-citation");
            //end

            //add reference child if needed for ref tags
            foreach (var r in doc.XPathSelectElements("//ref[not(child::mixed-citation)]").Reverse().ToList())
            {
                // Each ref without a mixed-citation child has all of its content copied into a new
                // mixed-citation wrapper. The ref's citation-type becomes the wrapper's
                // publication-type.
                var transfer = new XElement("mixed-citation", r.Nodes());
                if (r.Attribute("citation-type") != null)
                {
                    transfer.Add(new XAttribute("publication-type", r.Attribute("citation-type").Value));
                }
                // The attribute is dropped from the ref so that only the wrapper carries the type.
                RemoveAttribute(r, new List<String> { "citation-type" });
                // Replacing the ref's nodes swaps the originals for the wrapper, which holds
                // copies. LINQ to XML clones nodes that already have a parent when they are added
                // to another element.
                r.ReplaceNodes(transfer);
            }
            //end

            //remove temporary journal-title check attribute
            foreach (var r in doc.XPathSelectElements("//journal-title[@check='true']").Reverse().ToList())
            {
                // This runs before journal-title is renamed to source below; after the rename,
                // this XPath would no longer find the elements.
                RemoveAttribute(r, new List<String> { "check" });
            }
            //end 

            //enclose element structure
            ElementClean(doc, "//person-group[not(child::name)]", false);
            // person-group elements without name children were unwrapped just above, so their
            // author and collab children now sit directly under mixed-citation and are regrouped
            // here. Each remaining direct author, collab or anonymous child starts a new author
            // group. The group absorbs following siblings from the acquire list when the text
            // between them fully matches the separator regex, such as ", ", "; ", " and ", " & "
            // or ", et al.". Formatting elements in the last list count as separator text.
            EncloseElement(doc, "//mixed-citation/author | //mixed-citation/collab | //mixed-citation/anonymous | //citation/author | //citation/collab | //citation/anonymous",
                new XElement("person-group", new XAttribute("person-group-type", "author")),
                new List<XName> { "collab", "author", "etal", "x", "ellipsis" },
                new Regex(@"^([,;\.]? |[,;\.]? and |[,;\.]? & |[,;\.][ ]?|[,;\.]? et[ ]?al\.?[ ]?)$"),
                new List<XName> { "bold", "italic", "sc", "sub", "sup", "insert", "delete" });
            // Editors are grouped the same way into an editor person-group. Here etal and x are
            // absorbed, but collab is not.
            EncloseElement(doc, "//mixed-citation/editor | //citation/editor",
                new XElement("person-group", new XAttribute("person-group-type", "editor")),
                new List<XName> { "editor", "etal", "x" },
                new Regex(@"^([,;\.]? |[,;\.]? and |[,;\.]? & |[,;\.][ ]?|[,;\.]? et[ ]?al\.?[ ]?)$"),
                new List<XName> { "bold", "italic", "sc", "sub", "sup", "insert", "delete" });
            // Builds translator groups; only translator and x siblings are absorbed.
            EncloseElement(doc, "//mixed-citation/translator | //citation/editor",
                new XElement("person-group", new XAttribute("person-group-type", "translator")),
                new List<XName> { "translator", "x" },
                new Regex(@"^([,;\.]? |[,;\.]? and |[,;\.]? & |[,;\.][ ]?|[,;\.]? et[ ]?al\.?[ ]?)$"),
                new List<XName> { "bold", "italic", "sc", "sub", "sup", "insert", "delete" });
            //end

            //rename elements
            RenameElement(ref doc, "//first-page", "fpage");
            // These renames run before publication-type is chosen below. That order matters: the
            // journal check looks for source, so journal-title must already be renamed.
            RenameElement(ref doc, "//last-page", "lpage");
            RenameElement(ref doc, "//journal-title", "source");
            RenameElement(ref doc, "//translated-title", "trans-title");
            RenameElement(ref doc, "//article-number", "elocation-id");
            //end

            //take up root child node if parent child is empty
            TakeUpIfFirstChild(ref doc, "//ref[not(child::label)]/mixed-citation/label", "mixed-citation", new Regex(@"^((\r|\n|\s)+)$"));
            //end

            //add publication-type attribute to reference tags
            foreach (var r in doc.XPathSelectElements("//mixed-citation").Reverse().ToList())
            {
                // The type defaults to other. It becomes book if any descendant is book-title,
                // chapter-title or publisher-name, and otherwise journal if any descendant is
                // source. For example, a citation with both source and publisher-name is book.
                string pType = "other";
                if (r.Descendants().Where(a => Regex.IsMatch(a.Name.LocalName, @"^(book-title|chapter-title|publisher-name)$")).FirstOrDefault() != null)
                    pType = "book";
                else if (r.Descendants().Where(a => Regex.IsMatch(a.Name.LocalName, @"^(source)$")).FirstOrDefault() != null)
                    pType = "journal";

                // An existing publication-type is kept, for example one carried over from
                // citation-type.
                if (r.Attribute("publication-type") == null) r.SetAttributeValue("publication-type", pType);
            }
            //end

            //check ids
            if (!string.IsNullOrEmpty(idValue))
            {
                // tag without refid attribute
                var e0 = doc.XPathSelectElement("//ref[not(@id)]");
                if (e0 != null)
                {
                    // Only the first ref lacking an id receives one. The id is "B" followed by
                    // idValue with every "ref" removed, so "ref12" gives "B12".
                    e0.SetAttributeValue("id", string.Format("B{0}", idValue.Replace("ref", string.Empty)));
                }
            }
            //end

            //update article-title to { source to chapter-title } and source to { source to book-title } for book type
            RenameElement(ref doc, "//mixed-citation[@publication-type='book']/article-title", "chapter-title");
            // These book renames must run after publication-type is set, because they select on
            // it. They affect only direct children of mixed-citation.
            RenameElement(ref doc, "//mixed-citation[@publication-type='book']/source", "book-title");
            //end

            string clean = doc.ToString().Replace("&amp;lt;", "&lt;").Replace("&amp;gt;", "&gt;").Replace("&amp;amp;", "&amp;");
            // Entity text in the reference is parsed as literal characters and serialized escaped
            // a second time. For example, "&lt;" in the source ends up as "&amp;lt;". These
            // replacements bring it back to a single escape.
            return clean;
        }
        /// <summary>
        /// Take up child tag if parent tag not found
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="path"></param>
        /// <param name="forParent"></param>
        /// <param name="regexp"></param>
        /// <returns></returns>
        private int TakeUpIfFirstChild(ref XDocument doc, string path, string forParent, Regex regexp)
        {
            // Counts how many elements were moved; callers may ignore the result.
            int found = 0;
            // Matches are handled in reverse document order over a materialised list, so moving
            // one element does not disturb the enumeration.
            foreach (var element in doc.XPathSelectElements(path).Reverse().ToList())
            {
                var prev = element.PreviousNode;
                var textVal = String.Empty;
                if (prev != null)
                {
                    // Only a text predecessor is read. An element predecessor leaves textVal
                    // empty, so the element is not moved.
                    if (prev.NodeType == System.Xml.XmlNodeType.Text)
                    {
                        XText a = prev as XText;
                        textVal = a.Value;
                    }
                }
                // The element is moved when it is its parent's first node, or when the text before
                // it fully matches regexp. That text itself stays behind in the parent.
                if (prev == null || (!String.IsNullOrEmpty(textVal) && regexp != null && regexp.IsMatch(textVal)))
                {
                    XElement parent = element.Parent;
                    if (parent != null)
                    {
                        // forParent is used as an unanchored regex on the parent's local name; an
                        // empty or blank value accepts any parent.
                        bool matched = string.IsNullOrWhiteSpace(forParent) || Regex.IsMatch(parent.Name.LocalName, forParent);
                        if (matched)
                        {
                            // Adding a parented element inserts a copy before the parent; the
                            // original is then removed, so the net effect is a move.
                            parent.AddBeforeSelf(element);
                            element.Remove();
                            found++;
                        }
                    }
                }
            }
            return found;
        }
        public void RenameElement(ref XDocument doc, string path, string name)
        {
            // Each matched element is replaced by a new element with the given name, holding
            // copies of its attributes and nodes. Reverse document order renames descendants
            // before their ancestors, so an ancestor's copy already contains the renamed children.
            foreach (var e0 in doc.XPathSelectElements(path).Reverse().ToList())
            {
                XElement renamed = new XElement(name, e0.Attributes(), e0.Nodes());
                e0.ReplaceWith(renamed);
            }
        }
        protected void EncloseElement(XDocument doc, string xpath, XElement parent, List<XName> acquire, Regex text, List<XName> textNodes)
        {
            // The XPath is queried again after every wrap. The wrapped element then sits inside a
            // new person-group and no longer matches a direct-child path, so the loop ends once no
            // direct match remains.
            while (true)
            {
                XElement e0 = doc.XPathSelectElement(xpath);
                if (e0 == null) break;
                // The template is copied so that each group gets its own fresh element with the
                // template's attributes.
                ElementEnclose(e0, new XElement(parent), acquire, text, textNodes);
            }
        }
        protected void ElementEnclose(XElement element, XElement parent, List<XName> acquire, Regex text, List<XName> textNodes)
        {
            // Null element or parent means nothing to do. The other null arguments fall back to
            // defaults: no acquirable siblings, a whitespace-only separator regex, and a small
            // list of change-tracking elements treated as separator text.
            if (element == null) return;
            if (parent == null) return;
            if (acquire == null)
                acquire = new List<XName>();
            if (text == null)
                text = new Regex(@"^(\s+)$");
            if (textNodes == null)
                textNodes = new List<XName> { "DEL", "INS", "delete", "insert" };
            // The starting element always goes into the group, whatever follows it.
            parent.Add(new XElement(element));
            Stack<XNode> remove = new Stack<XNode>();
            List<XNode> aggregate = new List<XNode>();
            // Walks the following siblings. Text nodes and textNodes elements are held in
            // aggregate as a pending separator. The next acquirable element is taken only if the
            // joined separator text fully matches the regex. Any other element or node type ends
            // the walk, so trailing separators after the last taken element stay outside the
            // group.
            XNode current = element.NextNode;
            while (current != null)
            {
                if (current.NodeType == System.Xml.XmlNodeType.Text)
                {
                    // add to list
                    aggregate.Add(current);
                    current = current.NextNode;
                } else if (current.NodeType == System.Xml.XmlNodeType.Element)
                {
                    XElement element0 = current as XElement;
                    if (acquire.Contains(element0.Name))
                    {
                        if (aggregate.Count > 0)
                        {
                            // Separator elements contribute their text value. For example,
                            // "<author>A</author>, <author>B</author> and <collab>C</collab>.
                            // <source>" groups A, ", ", B, " and " and C, while ". " stays outside
                            // because source follows it.
                            string aggregateVal = string.Empty;
                            foreach (XNode node in aggregate)
                            {
                                switch (node.NodeType)
                                {
                                    case System.Xml.XmlNodeType.Element:
                                        XElement ele = node as XElement;
                                        aggregateVal += ele.Value;
                                        break;
                                    case System.Xml.XmlNodeType.Text:
                                        XText txt = node as XText;
                                        aggregateVal += txt.Value;
                                        break;
                                }
                            }
                            // A separator that does not match ends the whole walk, not just this
                            // element. The pending separator and everything after it stay where
                            // they are.
                            if (!text.IsMatch(aggregateVal)) break;
                            parent.Add(aggregate);
                            // Removal is deferred to a stack because the walk still needs
                            // current.NextNode, which depends on the node still being in the tree.
                            foreach (var e in aggregate) remove.Push(e);
                            aggregate.Clear();
                        }
                        // current is still parented, so the group receives a copy; the original is
                        // removed after the walk.
                        parent.Add(current);
                        remove.Push(current);
                    }
                    else if (textNodes.Contains(element0.Name))
                    {
                        aggregate.Add(current);
                    }
                    else
                    {
                        break;
                    }
                    current = current.NextNode;
                } else break;
            }
            // Detaches every original that was copied into the group.
            while (remove.Count > 0)
            {
                XNode oNode = remove.Pop();
                oNode.Remove();
            }
            // The group, holding a copy of the starting element, takes that element's place.
            element.ReplaceWith(parent);
        }
        public void RemoveAttribute(XElement element, List<string> attributes)
        {
            // Enumerable.Reverse buffers the attributes before iterating, so removing them inside
            // the loop is allowed. Matching uses the local name only.
            foreach (var a in element.Attributes().Reverse())
            {
                if (attributes.Contains(a.Name.LocalName))
                {
                    a.Remove();
                }
            }
        }
        public void ProcessTagContent(string originalRefrence, ref Dictionary<int, int> position, XElement E1, string findValue, ref string outReference, string tagName)
        {
            // Surrounding whitespace is ignored; a blank value tags nothing.
            findValue = findValue.Trim();
            if (string.IsNullOrEmpty(findValue)) return;
            // The pattern is searched in the untouched original, so match offsets can be compared
            // with the spans recorded in position. Labels are matched case-sensitively; every
            // other field ignores case.
            MatchCollection matchCollection = Regex.Matches(originalRefrence, RegularExpression.BuildRegularExpression(findValue, true, false), E1.Name.LocalName == "label" ? RegexOptions.None : RegexOptions.IgnoreCase);
            // Gives the 1-based ordinal of the first occurrence not overlapping an already claimed
            // span, and records that span. It gives 0 when nothing matches and -1 when every match
            // is already claimed.
            var index = CheckTagIndex(matchCollection, ref position, originalRefrence);
            if (index > 0)
            {
                // Wraps the same ordinal occurrence in the working copy. This relies on the nth
                // occurrence in the tagged copy being the same text as the nth occurrence in the
                // original.
                ProcessElement(E1, tagName, findValue, ref outReference, index);
            }
        }
        /// <summary>
        /// Process Reference to XML structure
        /// </summary>
        /// <param name="originalRefrence"></param>
        /// <param name="structuredRef"></param>
        /// <param name="id"></param>
        /// <param name="insertIdAttr"></param>
        /// <param name="customer"></param>
        /// <returns></returns>
        public string StructureNLM(string originalRefrence, string structuredRef, string id, string customer, bool insertIdAttr = true, string jsonname="")
        {
            try
            {
                // The customer is overwritten on every call, including with null or empty values.
                _customer = customer;
                // The working copy starts as the plain original text. Every field found gets its
                // tags spliced into this string.
                string outReferece = originalRefrence;

                // Removes whitespace between tags and at the ends, and drops empty CHECK elements,
                // so the parsed tree has no whitespace-only text between fields.
                structuredRef = Regex.Replace(structuredRef, @">(\r|\n|\t)+<", "><");
                structuredRef = Regex.Replace(structuredRef, @"(\r|\n|\t)+$", string.Empty);
                structuredRef = Regex.Replace(structuredRef, @"^(\r|\n|\t)+", string.Empty);
                structuredRef = Regex.Replace(structuredRef, @"<CHECK></CHECK>", string.Empty);

                // A parse failure, like any later exception, is turned into the fallback ref by
                // the catch block below.
                XDocument document = XDocument.Parse(structuredRef, LoadOptions.PreserveWhitespace);

                // taggedPositions and outReferece are declared outside the loop, so every ref
                // element in the input shares the same claimed spans and the same working string.
                var nodes = document.XPathSelectElements("//ref").ToList();
                var reversedNodes = new List<XElement>();
                var taggedPositions = new Dictionary<int, int>();

                foreach (XElement e0 in nodes)
                {
                    // The copy keeps the ref's name. RemoveAll also strips attributes, so they are
                    // added back on the next line.
                    var r = new XElement(e0);
                    r.RemoveAll();
                    r.Add(e0.Attributes());
                    // Child elements are visited in reverse order.
                    foreach (var e1 in e0.Elements().Reverse())
                    {
                        // For a citation child, its citation-type is copied onto the new ref as
                        // publication-type.
                        if (Regex.IsMatch(e1.Name.LocalName, @"^(citation)$"))
                        {
                            if (e1.Attribute("citation-type") != null)
                            {
                                r.Add(new XAttribute("publication-type", e1.Attribute("citation-type").Value));
                            }
                            // Children are split three ways. Contributor-like elements go to
                            // authorNodes. ERROR, CHECK, x and misctext are skipped. Everything
                            // else is tagged as a plain field.
                            var authorNodes = new List<XElement>();
                            var refWalk = new List<XElement>();
                            foreach (XElement e2 in e1.Elements())
                            {
                                switch (e2.Name.LocalName)
                                {
                                    case "anonymous":
                                    case "author":
                                    case "collab":
                                    case "editor":
                                    case "etal":
                                    case "groupName":
                                    case "institution":
                                    case "name":
                                    case "person-group":
                                    case "ellipsis":
                                        authorNodes.Add(e2);
                                        break;
                                    case "ERROR":
                                    case "CHECK":
                                    case "x":
                                    case "misctext":
                                        break;
                                    default:
                                        refWalk.Add(e2);
                                        break;
                                }
                            }
                            // Longest values are tagged first so that a field claims its whole
                            // span before a shorter field whose text occurs inside it. For
                            // example, once source "Journal 2001" is claimed, the year "2001"
                            // inside it counts as repeated, and the next "2001" is used instead.
                            foreach (var e2 in refWalk.OrderByDescending(x => x.Value.Length))
                            {
                                string valueText = e2.Value;
                                // The value is entity-escaped before tagging; "A & B" becomes "A
                                // &amp; B". The field's own element name becomes the tag.
                                ProcessTagContent(originalRefrence, ref taggedPositions, e2, valueText.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"), ref outReferece, e2.Name.LocalName);
                            }

                            // Contributors are tagged after all plain fields. Group-like elements
                            // are tagged as collab. Person names go through Citation. author and
                            // editor containers pass their children on in the same way.
                            foreach (var e2 in authorNodes)
                            {
                                switch (e2.Name.LocalName)
                                {
                                    case "collab":
                                    case "groupName":
                                    case "institution":
                                        ProcessTagContent(originalRefrence, ref taggedPositions, e2, e2.Value, ref outReferece, "collab");
                                        break;
                                    case "name":
                                    case "anonymous":
                                        Citation(e2, e2.Name.LocalName, ref outReferece, originalRefrence, ref taggedPositions);
                                        break;
                                    case "etal":
                                    case "ellipsis":
                                        Citation(e2, e2.Name.LocalName, ref outReferece, originalRefrence, ref taggedPositions);
                                        break;
                                    case "author":
                                    case "editor":
                                        {
                                            foreach (var e3 in e2.Elements())
                                            {
                                                switch (e3.Name.LocalName)
                                                {
                                                    case "collab":
                                                    case "groupName":
                                                    case "institution":
                                                        ProcessTagContent(originalRefrence, ref taggedPositions, e3, e3.Value, ref outReferece, "collab");
                                                        break;
                                                    case "name":
                                                    case "anonymous":
                                                    case "etal":
                                                    case "ellipsis":
                                                        Citation(e3, e3.Name.LocalName, ref outReferece, originalRefrence, ref taggedPositions);
                                                        break;
                                                }
                                            }
                                        }
                                        break;
                                    case "person-group":
                                        {
                                            // The type comes from person-group-type. "editor" and
                                            // "guest-editor" map to editor, and plaintiff and
                                            // defendant keep their names. Any other value, or a
                                            // missing attribute, leaves author.
                                            var typeAtt = e2.Attribute("person-group-type");
                                            String type = "author";
                                            if (typeAtt != null)
                                            {
                                                if (Regex.IsMatch(typeAtt.Value, @"^(editor|guest-editor)$")) type = "editor";
                                                else if (Regex.IsMatch(typeAtt.Value, @"^(plaintiff)$")) type = "plaintiff";
                                                else if (Regex.IsMatch(typeAtt.Value, @"^(defendant)$")) type = "defendant";
                                                else if (Regex.IsMatch(typeAtt.Value, @"^(author)$")) type = "author";
                                            }
                                            switch (type)
                                            {
                                                // For plaintiff and defendant groups, each name that
                                                // has a surname child is tagged whole under the
                                                // group type. It is not split into surname and given
                                                // names; the inner break stops after the first
                                                // surname.
                                                case "plaintiff":
                                                case "defendant":
                                                    foreach (var e3 in e2.Elements())
                                                    {
                                                        if (Regex.IsMatch(e3.Name.LocalName, @"^(name)$"))
                                                        {
                                                            foreach (var child in e3.Elements())
                                                            {
                                                                if (Regex.IsMatch(child.Name.LocalName, @"^(surname)$"))
                                                                {
                                                                    ProcessTagContent(originalRefrence, ref taggedPositions, e3, e3.Value, ref outReferece, type);
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                default:
                                                    foreach (var e3 in e2.Elements())
                                                    {
                                                        switch (e3.Name.LocalName)
                                                        {
                                                            case "collab":
                                                            case "groupName":
                                                            case "institution":
                                                                ProcessTagContent(originalRefrence, ref taggedPositions, e3, e3.Value, ref outReferece, "collab");
                                                                break;
                                                            case "name":
                                                            case "anonymous":
                                                            case "author":
                                                            case "editor":
                                                            case "etal":
                                                            case "ellipsis":
                                                                // The group type is passed as the tag name, so a
                                                                // name inside an editor group is wrapped in editor.
                                                                Citation(e3, type, ref outReferece, originalRefrence, ref taggedPositions);
                                                                break;
                                                        }
                                                    }
                                                    break;
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                        else
                        {
                            switch (e1.Name.LocalName)
                            {
                                case "label":
                                    {
                                        // The label value is stripped of brackets, spaces and
                                        // dots. If the working copy begins with that value as
                                        // "(1)", "[1]" or "1.", the bracketed form is tagged so
                                        // the brackets fall inside label. For example, label "1"
                                        // with text "[1] Smith J" tags "[1]".
                                        var regValue = RegularExpression.BuildRegularExpression(e1.Value.Trim('(', ')', '{', '}', '[', ']', ' ', '.'), false, false);
                                        var m0 = Regex.Match(outReferece, string.Format(@"^\s*(\({0}\)|\[{0}\]|{0}\.)", regValue));
                                        if (m0.Success)
                                        {
                                            ProcessTagContent(originalRefrence, ref taggedPositions, e1, m0.Groups[1].Value, ref outReferece, e1.Name.LocalName);
                                            break;
                                        }
                                        // If no bracketed form is found at the start, the label's
                                        // own value is tagged wherever it first unclaims a span.
                                        ProcessTagContent(originalRefrence, ref taggedPositions, e1, e1.Value, ref outReferece, e1.Name.LocalName);
                                    }
                                    break;
                                default:
                                    ProcessTagContent(originalRefrence, ref taggedPositions, e1, e1.Value, ref outReferece, e1.Name.LocalName);
                                    break;
                            }
                        }
                    }

                    // Every & in the tagged working copy is escaped, the result is wrapped in ref
                    // and parsed, and its nodes are appended to the new ref. Tags spliced in
                    // unbalanced would make this parse throw, which leads to the fallback.
                    r.Add(XElement.Parse("<ref>" + outReferece.Replace("&", "&amp;") + "</ref>", LoadOptions.PreserveWhitespace).Nodes());
                    reversedNodes.Add(r);
                }

                //finalize structured nlm ref xml
                string strOutXML = FinalizeNLMXML(string.Join("\n", reversedNodes.Select(r => r.ToString())), insertIdAttr, insertIdAttr ? id : null, false, null, null, jsonname);
                return strOutXML;
            }
            catch (Exception)
            {
                // On any failure, a ref with the given id is returned, holding the untagged
                // original (& escaped) in a citation with publication-type other.
                return "<ref id=\"" + id + "\"><citation publication-type=\"other\">" + originalRefrence.Replace("&", "&amp;") + "</citation></ref>";
            }
        }
        public String ProcessElement(XElement child, string tagName, string value, ref string outXML, int index)
        {
            // The same pattern is searched again, this time in the already tagged string. Labels
            // stay case-sensitive, as in ProcessTagContent.
            MatchCollection mc = Regex.Matches(outXML, RegularExpression.BuildRegularExpression(value, true, false), tagName == "label" ? RegexOptions.None : RegexOptions.IgnoreCase);
            // The index-th occurrence (1-based) is wrapped only if at least that many exist;
            // otherwise outXML is unchanged.
            if (mc.Count >= index)
            {
                string aAttr = string.Empty;
                // A pub-id element's pub-id-type attribute is copied onto the inserted start tag.
                if (tagName == "pub-id")
                {
                    XAttribute att = child.Attribute("pub-id-type");
                    if (att != null)
                    {
                        aAttr = string.Format(" {0}=\"{1}\"", att.Name, att.Value);
                    }
                }
                int start = mc[index - 1].Index;
                int length = mc[index - 1].Value.Length;
                // Splices the tags around the match; outXML.Substring(0, start).Length equals
                // start. For example, tagging year "2001" at index 1 in "Smith J. 2001. Title."
                // gives "Smith J. <year>2001</year>. Title.".
                outXML = outXML.Substring(0, start) + string.Format("<" + tagName + aAttr + ">") + outXML.Substring(start, length) + string.Format("</" + tagName + ">") + outXML.Substring((outXML.Substring(0, start).Length + length));
            }
            return outXML;
        }
        #region Find and replace by structuring tags
        private void Citation(XElement nNode, string name, ref string outReference, string originalRefrence, ref Dictionary<int, int> position)
        {
            // This flag is true here, so a particle child's value goes straight into nPAR.
            bool ExcludingParticle = true;
            String nPRE = string.Empty;
            String nFNM = string.Empty;
            String nPAR = string.Empty;
            String nGNM = string.Empty;
            String nSUF = string.Empty;
            // For name-like nodes, the name parts are read from children. Both camel-case and
            // hyphenated element names are accepted, and a later child of the same kind overwrites
            // an earlier one.
            switch (nNode.Name.LocalName)
            {
                case "name":
                case "anonymous":
                case "author":
                case "editor":
                    {
                        foreach (var nChild in nNode.Elements())
                        {
                            switch (nChild.Name.LocalName)
                            {
                                case "familyName":
                                case "surname":
                                    nFNM = nChild.Value;
                                    break;
                                case "givenNames":
                                case "given-names":
                                    nGNM = nChild.Value;
                                    break;
                                case "nameSuffix":
                                case "suffix":
                                    nSUF = nChild.Value;
                                    break;
                                case "Particle":
                                case "particle":
                                    nPAR = ExcludingParticle ? nChild.Value : null;
                                    break;
                                case "Prefix":
                                case "prefix":
                                    nPRE = nChild.Value;
                                    break;
                            }
                            if (!ExcludingParticle && nPAR == null && !string.IsNullOrWhiteSpace(nChild.Value) && Regex.IsMatch(nChild.Name.LocalName, "particle", RegexOptions.IgnoreCase))
                            {
                                nFNM = !string.IsNullOrWhiteSpace(nFNM) ? nFNM.Insert(0, nChild.Value + " ") : null;
                                if (string.IsNullOrWhiteSpace(nFNM))
                                {
                                    nPAR = nChild.Value;
                                }
                            }
                        }
                    }
                    break;
                // Finds the first "et al" form in the working copy, allowing spaces, non-breaking
                // spaces or dots between "et" and "al", and tags that exact text.
                case "etal":
                    {
                        Match etal = Regex.Match(outReference, @"\b(et[\s\u00A0\.]*al\.|et[\s\u00A0\.]*al\b)", RegexOptions.IgnoreCase);
                        if (etal.Success)
                        {
                            ProcessTagContent(originalRefrence, ref position, nNode, etal.Value, ref outReference, nNode.Name.LocalName);
                        }
                    }
                    return;
                // The three-dot search only decides whether to tag; the text passed for tagging is
                // the single ellipsis character.
                case "ellipsis":
                    {
                        Match ellipsis = Regex.Match(outReference, @"\.[\s\u00A0]?\.[\s\u00A0]?\.", RegexOptions.IgnoreCase);
                        if (ellipsis.Success)
                        {
                            ProcessTagContent(originalRefrence, ref position, nNode, "…", ref outReference, nNode.Name.LocalName);
                        }
                    }
                    return;
                // Any other node kind is tagged by its whole text under its own name.
                default:
                    {
                        ProcessTagContent(originalRefrence, ref position, nNode, nNode.Value, ref outReference, nNode.Name.LocalName);
                    }
                    return;
            }

            // If the name's whole text contains a _collab word, the name is tagged as a single
            // collab instead of being split into parts.
            if (Regex.IsMatch(nNode.Value, string.Format(@"\b({0})\b", _collab), RegexOptions.IgnoreCase))
            {
                name = "collab";
            }
            string findValue = RegularExpression.FlexyRegularExpression(nSUF == string.Empty ?
                    string.Format(@"({0} {1}|{1}[\s]*[,\.]? {0})", RegularExpression.BuildRegularExpression(nGNM, true, false), RegularExpression.BuildRegularExpression(nFNM, true, false)) :
                    string.Format(@"({0} {1}[,\.]? {2}|{1}[,\.]? {2}[,]? {0}|{1}[,\.]? {0}[,]? {2})", RegularExpression.BuildRegularExpression(nGNM, true, false), RegularExpression.BuildRegularExpression(nFNM, true, false), RegularExpression.BuildRegularExpression(nSUF, true, false)));
            if (name == "collab")
            {
                ProcessTagContent(originalRefrence, ref position, nNode, nNode.Value, ref outReference, "collab");
            }
            else if (nNode.Name.LocalName == "anonymous")
            {
                ProcessTagContent(originalRefrence, ref position, nNode, nNode.Value, ref outReference, nNode.Name.LocalName);
            }
            else
            {
                // A name that has only a surname is matched by surname. The occurrence chosen in
                // the working copy must equal the surname exactly; it is then wrapped, for example
                // as "<author><surname>Smith</surname></author>" when the tag name is author.
                if (string.IsNullOrWhiteSpace(nGNM) && string.IsNullOrWhiteSpace(nSUF) && string.IsNullOrWhiteSpace(nPRE) && string.IsNullOrWhiteSpace(nPAR))
                {
                    if (!string.IsNullOrWhiteSpace(nFNM))
                    {
                        findValue = RegularExpression.FlexyRegularExpression(RegularExpression.BuildRegularExpression(nFNM, true, false));
                        MatchCollection newReferenceMV = Regex.Matches(outReference, findValue);
                        MatchCollection oldReferenceMV = Regex.Matches(originalRefrence, findValue);
                        var index = CheckTagIndex(oldReferenceMV, ref position);
                        if (index > 0 && newReferenceMV.Count > 0 && newReferenceMV.Count >= index)
                        {
                            Match m0 = Regex.Match(newReferenceMV[index - 1].Value, string.Format("^({0})$", Regex.Escape(nFNM)));
                            if (m0.Success)
                            {
                                outReference = outReference.Substring(0, newReferenceMV[index - 1].Index) + string.Format(@"<{1}><surname>{0}</surname></{1}>", nFNM.Replace(@"\b", string.Empty).Replace(@"\.", "."), name) + outReference.Substring((outReference.Substring(0, newReferenceMV[index - 1].Index).Length + newReferenceMV[index - 1].Value.Length));
                            }
                        }
                    }
                    else if(nNode.Name.LocalName != "anonymous")
                    {
                        return;
                    }

                }
                else
                {
                    // Missing parts give empty patterns, so the name pattern below reduces to the
                    // parts that exist.
                    string regNGM = string.IsNullOrEmpty(nGNM) ? string.Empty : RegularExpression.BuildRegularExpression(nGNM, true, false);
                    string regNFM = string.IsNullOrEmpty(nFNM) ? string.Empty : RegularExpression.BuildRegularExpression(nFNM, true, false);
                    string nameTag = name;
                    if (string.IsNullOrEmpty(nSUF))
                    {
                        // Accepts "Given Surname", or "Surname Given" with optional spaces and a
                        // comma or dot before the separating space. Examples are "J Smith",
                        // "Smith, J" and "Smith. J".
                        findValue = RegularExpression.FlexyRegularExpression(string.Format(@"({0} {1}|{1}[\s]*[,\.]? {0})", regNGM, regNFM));
                        MatchCollection newReferenceMV = Regex.Matches(outReference, findValue);
                        MatchCollection oldReferenceMV = Regex.Matches(originalRefrence, findValue);
                        var index = CheckTagIndex(oldReferenceMV, ref position);
                        // The ordinal is chosen against the original, then that same ordinal match
                        // in the working copy is structured.
                        if (index > 0 && newReferenceMV.Count > 0 && newReferenceMV.Count >= index)
                        {
                            StructureAuthor(newReferenceMV[index - 1].Index, regNGM, regNFM, newReferenceMV[index - 1].Value, nameTag, ref outReference);
                        }
                        else
                        {
                            // Fallback when the two match counts differ: if the working copy has
                            // exactly one match, the text of the chosen original match is searched
                            // for again in the working copy and structured there.
                            if (index > 0 & newReferenceMV.Count == 1)
                            {
                                Match m = Regex.Match(outReference, RegularExpression.FlexyRegularExpression(oldReferenceMV[index - 1].Value));
                                if (m.Success)
                                {
                                    StructureAuthor(m.Index, regNGM, regNFM, m.Value, nameTag, ref outReference);
                                }
                            }
                        }
                    }
                    else
                    {
                        string regSUF = RegularExpression.BuildRegularExpression(nSUF, true, false);
                        // With a suffix, three orders are accepted: "Given Surname, Suffix",
                        // "Surname, Suffix, Given" and "Surname, Given, Suffix", each comma
                        // optional.
                        findValue = RegularExpression.FlexyRegularExpression(string.Format(@"({0} {1}[,\.]? {2}|{1}[,\.]? {2}[,]? {0}|{1}[,\.]? {0}[,]? {2})", regNGM, regNFM, regSUF));
                        MatchCollection newReferenceMV = Regex.Matches(outReference, findValue);
                        MatchCollection oldReferenceMV = Regex.Matches(originalRefrence, findValue);
                        var index = CheckTagIndex(oldReferenceMV, ref position);
                        if (index > 0 && newReferenceMV.Count > 0 && newReferenceMV.Count >= index)
                        {
                            StructureAuthor(newReferenceMV[index - 1].Index, regNGM, regNFM, regSUF, newReferenceMV[index - 1].Value, nameTag, ref outReference);
                        }
                        else
                        {
                            if (index > 0 & newReferenceMV.Count == 1)
                            {
                                Match m = Regex.Match(outReference, RegularExpression.FlexyRegularExpression(oldReferenceMV[index - 1].Value));
                                if (m.Success)
                                {
                                    StructureAuthor(m.Index, regNGM, regNFM, regSUF, m.Value, nameTag, ref outReference);
                                }
                            }
                        }
                    }
                }
            }
        }
        private void StructureAuthor(int index, string nGNM, string nFNM, string nSUF, string matchValue, string tagName, ref string outReference)
        {
            // Display text is made from the patterns by removing \b tokens and turning \. back
            // into a dot.
            string surname = nFNM.Replace(@"\b", string.Empty).Replace(@"\.", ".");
            string givenName = nGNM.Replace(@"\b", string.Empty).Replace(@"\.", ".");
            // The three orders are tried in the same order as the search pattern, and the matched
            // separators are kept inside the tag. For example, "John Smith, Jr" gives
            // <tag><given-names>John</given-names> <surname>Smith</surname>,
            // <suffix>Jr</suffix></tag>. If no order matches, outReference is unchanged.
            Match mSUF = Regex.Match(matchValue, string.Format(@"^{0} {1}([,\.]? ){2}$", nGNM, nFNM, nSUF));
            // Runs before formatting, so surname and givenName already carry their own surname,
            // given-names and particle tags.
            UpdateParticle(ref surname, ref givenName);
            if (mSUF.Success)
            {
                outReference = outReference.Substring(0, index) + string.Format(@"<{3}>{0} {1}{2}<suffix>{4}</suffix></{3}>", givenName, surname, mSUF.Groups[1].Value, tagName, nSUF.Replace(@"\b", string.Empty).Replace(@"\.", ".")) + outReference.Substring((outReference.Substring(0, index).Length + matchValue.Length));
            }
            else
            {
                mSUF = Regex.Match(matchValue, string.Format(@"^{1}([,\.]? ){2}([,]? ){0}$", nGNM, nFNM, nSUF));
                if (mSUF.Success)
                {
                    outReference = outReference.Substring(0, index) + string.Format(@"<{3}>{1}{2}<suffix>{4}</suffix>{5}{0}</{3}>", givenName, surname, mSUF.Groups[1].Value, tagName, nSUF.Replace(@"\b", string.Empty).Replace(@"\.", "."), mSUF.Groups[2].Value) + outReference.Substring((outReference.Substring(0, index).Length + matchValue.Length));
                }
                else
                {
                    mSUF = Regex.Match(matchValue, string.Format(@"^{1}([,\.]? ){0}([,]? ){2}$", nGNM, nFNM, nSUF));
                    if (mSUF.Success)
                    {
                        outReference = outReference.Substring(0, index) + string.Format(@"<{3}>{1}{2}{0}{5}<suffix>{4}</suffix></{3}>", givenName, surname, mSUF.Groups[1].Value, tagName, nSUF.Replace(@"\b", string.Empty).Replace(@"\.", "."), mSUF.Groups[2].Value) + outReference.Substring((outReference.Substring(0, index).Length + matchValue.Length));
                    }
                }
            }
        }
        private void UpdateParticle(ref string surname, ref string givenName)
        {
            // A leading run of particles, each followed by a space, is split off the surname. For
            // example, "van der Berg" gives "<particle>van der</particle>
            // <surname>Berg</surname>". A surname made only of particles has no trailing space, so
            // it is not split.
            Match m = Regex.Match(surname, string.Format(@"^(({0})([ ]({0}))*)[ ]+", _particle_all));
            if (m.Success)
            {
                // When the lowercased customer contains this marker, only lowercase particles are
                // split. "Van Berg" then stays a single surname.
                if (_customer.ToLower().Contains("ixbetor"))
                {
                    m = Regex.Match(surname, string.Format(@"^(({0})([ ]({0}))*)[ ]+", _particle_all_lower));
                    if (m.Success)
                    {
                        surname = string.Format(@"<particle>{0}</particle> <surname>{1}</surname>", m.Groups[1].Value, surname.Substring(m.Length));
                    }
                    else
                    {
                        surname = string.Format(@"<surname>{0}</surname>", surname);
                    }
                }
                else
                {
                    surname = string.Format(@"<particle>{0}</particle> <surname>{1}</surname>", m.Groups[1].Value, surname.Substring(m.Length));
                }
            }
            else
            {
                surname = string.Format(@"<surname>{0}</surname>", surname);
            }
            // A trailing run of particles at the end of the given name, preceded by a space,
            // becomes a particle after the given-names. For example, "Ludwig van" gives
            // "<given-names>Ludwig</given-names> <particle>van</particle>". Matching is
            // case-sensitive.
            m = Regex.Match(givenName, string.Format(@"[ ]+(({0})([ ]({0}))*)$", _particle_all));
            if (m.Success)
            {
                if (_customer.ToLower().Contains("ixbetor"))
                {
                    m = Regex.Match(givenName, string.Format(@"[ ]+(({0})([ ]({0}))*)$", _particle_all_lower));
                    if (m.Success)
                    {
                        givenName = string.Format(@"<given-names>{1}</given-names> <particle>{0}</particle>", m.Groups[1].Value, givenName.Substring(0, givenName.Length - m.Length));
                    }
                    else
                    {
                        givenName = string.Format(@"<given-names>{0}</given-names>", givenName);
                    }
                }
                else
                {
                    givenName = string.Format(@"<given-names>{1}</given-names> <particle>{0}</particle>", m.Groups[1].Value, givenName.Substring(0, givenName.Length - m.Length));
                }
            }
            else
            {
                givenName = string.Format(@"<given-names>{0}</given-names>", givenName);
            }
        }
        private void StructureAuthor(int index, string nGNM, string nFNM, string matchValue, string tagName, ref string outReference)
        {
            string surname = nFNM.Replace(@"\b", string.Empty).Replace(@"\.", ".");
            string givenName = nGNM.Replace(@"\b", string.Empty).Replace(@"\.", ".");
            // "Given Surname" is rebuilt with a single space between the parts. Otherwise
            // "Surname<sep>Given" keeps the matched separator, so "Smith, J" gives
            // "<author><surname>Smith</surname>, <given-names>J</given-names></author>". If
            // neither form matches, nothing changes.
            Match mSUF = Regex.Match(matchValue, string.Format(@"^({0}) ({1})$", nGNM, nFNM));
            UpdateParticle(ref surname, ref givenName);
            if (mSUF.Success)
            {
                outReference = outReference.Substring(0, index) + string.Format(@"<{3}>{0} {1}</{3}>", givenName, surname, mSUF.Groups[2].Value, tagName) + outReference.Substring((outReference.Substring(0, index).Length + matchValue.Length));
            }
            else
            {
                mSUF = Regex.Match(matchValue, string.Format(@"^({1})([\s]*[,\.]? )({0})$", nGNM, nFNM));
                if (mSUF.Success)
                {
                    outReference = outReference.Substring(0, index) + string.Format(@"<{3}>{1}{2}{0}</{3}>", givenName, surname, mSUF.Groups[2].Value, tagName) + outReference.Substring((outReference.Substring(0, index).Length + matchValue.Length));
                }
            }
        }
        public int CheckTagIndex(MatchCollection matchCollection, ref Dictionary<int, int> position, string referenceContent = null)
        {
            // Walks the matches in order with a 1-based counter and returns the first match that
            // is not already claimed, recording it.
            int value = 0;
            foreach (Match match in matchCollection)
            {
                bool isRepeated = false;
                value++;
                foreach (KeyValuePair<int, int> pos in position)
                {
                    // A match counts as claimed if it starts where a recorded span starts, ends
                    // where one ends, or lies wholly inside one.
                    if (pos.Key == match.Index || pos.Value == match.Index + match.Value.Length)
                    {
                        isRepeated = true;
                    }
                    if (pos.Key <= match.Index && pos.Value >= match.Index && pos.Key <= match.Index + match.Value.Length && pos.Value >= match.Index + match.Value.Length)
                    {
                        isRepeated = true;
                    }
                    // For all-digit matches, the text before the match is also checked when
                    // referenceContent is given. The match is skipped if it falls inside an
                    // unclosed start tag, or directly in the text of an element with no later tag
                    // before it. This check sits inside the span loop, so it runs only when
                    // position already has entries.
                    if (!string.IsNullOrEmpty(referenceContent) && !isRepeated && Regex.IsMatch(match.Value, "^(\\d+)$"))
                    {
                        string referenceContentWithoutHTML = referenceContent.Substring(0, match.Index);
                        if (Regex.IsMatch(referenceContentWithoutHTML, @"<\w+[^<>]*$") || Regex.IsMatch(referenceContentWithoutHTML, @"<\w+[^<>]*>[^<>]*$"))
                        {
                            isRepeated = true;
                        }
                    }
                }
                if (isRepeated)
                {
                    // If even the last match is claimed, -1 is returned; an empty collection
                    // returns 0.
                    if (value == matchCollection.Count)
                    {
                        value = -1;
                        break;
                    }
                }
                else
                {
                    // The span is keyed by its start index. A start that is already recorded
                    // counts as claimed above, so Add never sees a duplicate key. For example,
                    // with {10:14} recorded and matches at 10 and 30, the result is 2 and {30:34}
                    // is added.
                    position.Add(match.Index, match.Index + match.Value.Length);
                    break;
                }
            }
            return value;
        }
        #endregion
        #region clean xml structure functions
        protected void ElementClean(XDocument doc, string path, bool delete = false)
        {
            // Passes repeat until one finds nothing, because unwrapping can expose new matches
            // such as nested person-groups. With delete, matches are removed together with their
            // content; without it, each is replaced by its child nodes.
            while (true)
            {
                int count = 0;
                foreach (var e0 in doc.XPathSelectElements(path).Reverse().ToList())
                {
                    if (delete)
                    {
                        e0.Remove();
                        count++;
                    }
                    else
                    {
                        e0.ReplaceWith(e0.Nodes());
                        count++;
                    }
                }
                if (count == 0) break;
            }
        }
        protected void RenameAttribute(ref XDocument doc, string path, string attribute, string name)
        {
            foreach (var e0 in doc.XPathSelectElements(path).Reverse().ToList())
            {
                // Moves the attribute's value to the new name, overwriting any attribute already
                // there, then removes the old one. Elements without the attribute are left alone.
                var att = e0.Attribute(attribute);
                if (att != null)
                {
                    var attNew = e0.Attribute(name);
                    if (attNew != null) attNew.Value = att.Value;
                    else e0.Add(new XAttribute(name, att.Value));
                    att.Remove();
                }
            }
        }
        #endregion
        #region generic fucntions 

        public static string InitialsFormat(string name, bool dot, bool space, bool xml, bool skipHyphenatedGivenName = false, bool checkExpandedGivenNameSpace = false)
        {
            // Null or empty input gives an empty string. With xml set, tags are stripped before
            // formatting.
            if (string.IsNullOrEmpty(name)) return string.Empty;
            if (xml) name = Regex.Replace(name, @"<[^<>]*?>", string.Empty);
            // Stays true only when every token checked is all uppercase. It later decides whether
            // spaces are removed entirely.
            bool full = true;
            if (dot) //for makin initial with dot "."
            {
                // Tokens are split on single spaces and processed right to left.
                string[] splt = name.Split(' ');
                for (int i = splt.Length; i >= 1; i--)
                {
                    string s0 = splt[i - 1];
                    if (s0 != s0.ToUpper())
                    {
                        full = false;
                        // A token with lowercase letters is dotted only if it is hyphenated or two
                        // characters long and has no dot. Every hyphen part must be all uppercase,
                        // a single character, or an uppercase letter followed by "h". For example,
                        // "Sh-K" becomes "Sh.-K." and "Ch" becomes "Ch.".
                        if ((s0.Contains("-") || s0.Length == 2) && !s0.Contains("."))
                        {
                            bool hyphen = true;
                            //for "DJ-An" case
                            string[] splt1 = s0.Split('-');
                            foreach (var s1 in splt1)
                            {
                                if (Regex.IsMatch(s1, @"^\p{Lu}[h]$")) // pattern for Ah-Ju (Korean names)
                                {
                                    continue;
                                }
                                else if (s1 != s1.ToUpper() && s1.Length > 1)
                                {
                                    hyphen = false;
                                    break;
                                }
                            }
                            if (hyphen)
                                splt[i - 1] = string.Join(".-", splt1) + ".";
                            //end
                        }
                    }
                    else
                    {
                        // In an uppercase token, a dot is inserted after each character whose
                        // right-hand neighbour is an uppercase letter, a space, a hyphen or the
                        // end of the token. A character already followed by a dot is left alone.
                        // For example, "JR" becomes "J.R.", "J-P" becomes "J.-P.", and "J.R."
                        // stays unchanged.
                        var dash = true;
                        for (int j = s0.Length; j >= 1; j--)
                        {
                            switch (s0.Substring(j - 1, 1))
                            {
                                case ".":
                                    dash = false;
                                    break;
                                case " ":
                                case "-":
                                    dash = true;
                                    break;
                                default:
                                    if (dash) s0 = s0.Substring(0, j) + "." + s0.Substring(j);
                                    dash = s0.Substring(j - 1, 1) != s0.Substring(j - 1, 1).ToLower();
                                    break;
                            }
                        }
                        splt[i - 1] = s0;
                    }
                }
                name = string.Join(" ", splt);
            }
            else
            {
                // Without dots: in spaced mode every dot is removed, and otherwise dots and commas
                // are removed per token. For example, "J. R." becomes "J R".
                if (space)
                {
                    name = name.Replace(".", string.Empty);
                }
                else
                {
                    var s = name.Split(' ');
                    for (int i = s.Length; i >= 1; i--)
                    {
                        var t = s[i - 1];
                        if (t != t.ToUpper())
                            full = false;
                        s[i - 1] = t.Replace(".", "").Replace(",", "");
                    }
                    name = string.Join(" ", s);
                }
            }
            if (space) //for spaced initial
            {
                var update = false;
                // Scanning right to left, a space is inserted after a dot or letter whose
                // right-hand neighbour is uppercase. For example, "J.R." becomes "J. R." and "JR"
                // becomes "J R".
                for (int i = name.Length; i >= 1; i--)
                {
                    switch (name.Substring(i - 1, 1))
                    {
                        case ".":
                            if (update) name = name.Substring(0, i) + " " + name.Substring(i);
                            break;
                        case " ":
                        case "-":
                            update = false;
                            break;
                        default:
                            if (update)
                            {
                                // exclude name with first capital letter and next letters are Not-Capital
                                bool expanded = checkExpandedGivenNameSpace ? Regex.IsMatch(name.Substring(i), @"(\p{Lu}\p{Ll}+)") : false;
                                if (expanded)
                                {
                                }
                                else
                                {
                                    name = name.Substring(0, i) + " " + name.Substring(i);
                                }
                            }
                            break;
                    }
                    // Records whether the character just handled is uppercase. The step that
                    // handles the character to its left reads this value.
                    update = name.Substring(i - 1, 1) != name.Substring(i - 1, 1).ToLower();
                }
            }
            else
            {
                // If every token was uppercase, all spaces are removed. Otherwise, only tokens
                // with lowercase letters that do not end in a dot keep spaces around them. For
                // example, "J R Mary" becomes "JR Mary".
                if (full)
                {
                    name = name.Replace(" ", string.Empty);
                }
                else
                {
                    string[] splt = name.Split(' ');
                    for (int i = splt.Length; i >= 1; i--)
                    {
                        string s = splt[i - 1];
                        if (s != s.ToUpper() && !s.EndsWith(".")) splt[i - 1] = " " + s + " ";
                    }
                    name = string.Join(string.Empty, splt).Trim();
                    name = Regex.Replace(name, @"[ ]+", " ");
                }
            }
            return name;
        }
        private void CleanTextNode(XElement e0, Regex regExp)
        {
            // Direct text children whose value matches regExp anywhere are removed. The list is
            // materialised first, so removal does not disturb the enumeration.
            foreach (var x0 in e0.Nodes().OfType<XText>().Reverse().ToList())
            {

                if (regExp.IsMatch(x0.Value))
                {
                    x0.Remove();
                }
            }
        }
        #endregion
    }
}
