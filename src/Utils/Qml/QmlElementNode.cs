/*
 * Models an XML element with its attributes and an ordered list of text, comment and element
 * children, and serializes it back to XML. AddNode is the path that sets a child's Parent, and
 * AddText wraps text in a node and passes it through AddNode. Lookups (Elements, Element, and
 * SelectSingleNode through Find) walk child elements, while InnerText recurses over text nodes.
 * ToString hands the tree to WriteElement, which recurses per element and calls WriteIndent,
 * WriteComment and Escape, all driven by one QmlWriteSettings instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Elravo.Utils.Qml
{
    /// <summary>
    /// An element of a Qml (XML) tree.
    /// </summary>
    public class QmlElementNode : QmlNode
    {
        private readonly QmlAttributes mAttributes = new QmlAttributes();
        private readonly List<QmlNode> mNodes = new List<QmlNode>();

        public QmlElementNode(string aTagName, params string[] aAttributeNameValuePairs)
        {
            if (aTagName == null)
            {
                throw new ArgumentNullException("aTagName");
            }

            // VerifyName throws an XmlException for a tag that is not a valid XML name, such as
            // one containing a space or starting with a digit, so every element can be written as
            // markup.
            XmlConvert.VerifyName(aTagName);
            TagName = aTagName;

            if (aAttributeNameValuePairs != null)
            {
                // Pairs are name then value: ("id", "1", "x", "2") sets id to 1 and x to 2. An odd
                // count would leave a name without a value.
                if (aAttributeNameValuePairs.Length % 2 != 0)
                {
                    throw new ArgumentException("Attributes must be given as name/value pairs.", "aAttributeNameValuePairs");
                }

                for (int i = 0; i < aAttributeNameValuePairs.Length; i += 2)
                {
                    mAttributes[aAttributeNameValuePairs[i]] = aAttributeNameValuePairs[i + 1];
                }
            }
        }

        public string TagName { get; private set; }

        public QmlAttributes Attributes
        {
            get { return mAttributes; }
        }

        /// <summary>
        /// Returns the list itself; a node added to it directly does not get its Parent set, unlike
        /// one added through AddNode.
        /// </summary>
        public List<QmlNode> Nodes
        {
            get { return mNodes; }
        }

        /// <summary>
        /// The concatenated text of all descendant text nodes.
        /// </summary>
        public string InnerText
        {
            get
            {
                // Comments are skipped and whitespace text is included: <a>x<b>y</b><!--c--> z</a>
                // gives "xy z".
                var lBuilder = new StringBuilder();
                AppendText(this, lBuilder);
                return lBuilder.ToString();
            }
        }

        /// <summary>
        /// The child elements.
        /// </summary>
        public IEnumerable<QmlElementNode> Elements
        {
            get
            {
                // Yields the child elements in stored order, skipping text and comment nodes;
                // nothing is copied.
                foreach (var lNode in mNodes)
                {
                    var lElement = lNode as QmlElementNode;
                    if (lElement != null)
                    {
                        yield return lElement;
                    }
                }
            }
        }

        /// <summary>
        /// The first child element with that tag, or null.
        /// </summary>
        public QmlElementNode Element(string aTagName)
        {
            foreach (var lElement in Elements)
            {
                // The comparison is ordinal and case-sensitive, and only direct children are
                // searched.
                if (lElement.TagName == aTagName)
                {
                    return lElement;
                }
            }

            return null;
        }

        public void AddText(string aText)
        {
            AddNode(new QmlTextNode(aText ?? string.Empty));
        }

        public void AddNode(QmlNode aNode)
        {
            if (aNode == null)
            {
                throw new ArgumentNullException("aNode");
            }

            // Parent is set only here. The node is not removed from an earlier parent's list, so
            // adding one node to two elements leaves it in both, with Parent pointing at the last
            // one.
            aNode.Parent = this;
            mNodes.Add(aNode);
        }

        /// <summary>
        /// Finds the first element along a path of tag names ("A/B", "/A"; "*" matches any tag),
        /// starting at the child elements of this node.
        /// </summary>
        public QmlNode SelectSingleNode(string aPath)
        {
            if (aPath == null)
            {
                return null;
            }

            // Empty segments are removed, so "/A", "A/" and "A//B" behave like "A" and "A/B". The
            // path starts at this element's children and never matches this element itself.
            var lSegments = aPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (lSegments.Length == 0)
            {
                return null;
            }

            return Find(this, lSegments, 0);
        }

        public string ToString(QmlWriteSettings aSettings)
        {
            // Null settings mean the defaults: no indentation at all, and empty elements written
            // self-closing.
            var lSettings = aSettings ?? new QmlWriteSettings();
            var lBuilder = new StringBuilder();
            WriteElement(lBuilder, this, lSettings, 0, lSettings.IndentionMode != IndentionMode.None);
            return lBuilder.ToString();
        }

        public override string ToString()
        {
            return ToString(new QmlWriteSettings());
        }

        /// <summary>
        /// Depth-first search with backtracking: for "A/B", if the first A child has no B child,
        /// later A siblings are tried before null is returned. aIndex is the segment that the
        /// children of aNode must match.
        /// </summary>
        private static QmlElementNode Find(QmlElementNode aNode, string[] aSegments, int aIndex)
        {
            foreach (var lChild in aNode.Elements)
            {
                if (aSegments[aIndex] == "*" || lChild.TagName == aSegments[aIndex])
                {
                    if (aIndex == aSegments.Length - 1)
                    {
                        return lChild;
                    }

                    var lFound = Find(lChild, aSegments, aIndex + 1);
                    if (lFound != null)
                    {
                        return lFound;
                    }
                }
            }

            return null;
        }

        private static void AppendText(QmlElementNode aNode, StringBuilder aBuilder)
        {
            foreach (var lNode in aNode.mNodes)
            {
                var lText = lNode as QmlTextNode;
                if (lText != null)
                {
                    aBuilder.Append(lText.Text);
                    continue;
                }

                var lElement = lNode as QmlElementNode;
                if (lElement != null)
                {
                    AppendText(lElement, aBuilder);
                }
            }
        }

        private static bool IsWhitespaceText(QmlNode aNode)
        {
            var lText = aNode as QmlTextNode;
            // Empty text also counts as whitespace, so empty text nodes are dropped as well when
            // indenting.
            return lText != null && string.IsNullOrWhiteSpace(lText.Text);
        }

        private static void WriteIndent(StringBuilder aBuilder, QmlWriteSettings aSettings, int aDepth)
        {
            // Either setting switches to one tab per level; otherwise each level is two spaces, so
            // depth 2 gives four spaces.
            bool lTabs = aSettings.UseTabs || aSettings.IndentionMode == IndentionMode.Tabs;
            for (int i = 0; i < aDepth; i++)
            {
                aBuilder.Append(lTabs ? "\t" : "  ");
            }
        }

        private static void WriteElement(StringBuilder aBuilder, QmlElementNode aNode, QmlWriteSettings aSettings, int aDepth, bool aPretty)
        {
            aBuilder.Append('<').Append(aNode.TagName);
            foreach (var lAttr in aNode.mAttributes)
            {
                aBuilder.Append(' ').Append(lAttr.Key).Append("=\"");
                Escape(aBuilder, lAttr.Value, true);
                aBuilder.Append('"');
            }

            // Filtering happens on this working copy, so writing never changes the stored
            // children.
            var lChildren = new List<QmlNode>(aNode.mNodes.Count);
            bool lHasText = false;
            foreach (var lNode in aNode.mNodes)
            {
                if (aSettings.SkipComments && lNode is QmlCommentNode)
                {
                    continue;
                }

                if (lNode is QmlTextNode && !IsWhitespaceText(lNode))
                {
                    lHasText = true;
                }

                lChildren.Add(lNode);
            }

            // Any non-whitespace text turns indentation off for this element and, through aPretty,
            // for all its descendants, because added line breaks would change the text. For
            // example, <p>a<b>c</b></p> stays on one line even in an indented write.
            bool lChildPretty = aPretty && !lHasText;
            if (lChildPretty)
            {
                // When indenting, whitespace-only text is removed because the indentation written
                // below replaces it. Without indentation it is written exactly as stored.
                lChildren.RemoveAll(IsWhitespaceText);
            }

            // Also reached when the only children were comments skipped by SkipComments, or
            // whitespace text removed above.
            if (lChildren.Count == 0)
            {
                if (aSettings.PreferEmptyElement)
                {
                    aBuilder.Append("/>");
                }
                else
                {
                    aBuilder.Append("></").Append(aNode.TagName).Append('>');
                }

                return;
            }

            aBuilder.Append('>');
            foreach (var lNode in lChildren)
            {
                // Each child starts on its own line one level deeper. For example, <a><b/></a> at
                // depth 0 with two-space indent becomes "<a>", "  <b/>" and "</a>" on three lines.
                if (lChildPretty)
                {
                    aBuilder.Append(Environment.NewLine);
                    WriteIndent(aBuilder, aSettings, aDepth + 1);
                }

                var lElement = lNode as QmlElementNode;
                if (lElement != null)
                {
                    WriteElement(aBuilder, lElement, aSettings, aDepth + 1, lChildPretty);
                    continue;
                }

                var lText = lNode as QmlTextNode;
                if (lText != null)
                {
                    Escape(aBuilder, lText.Text, false);
                    continue;
                }

                var lComment = lNode as QmlCommentNode;
                if (lComment != null)
                {
                    WriteComment(aBuilder, lComment.Text, aSettings, aDepth + 1, lChildPretty);
                }
            }

            if (lChildPretty)
            {
                aBuilder.Append(Environment.NewLine);
                WriteIndent(aBuilder, aSettings, aDepth);
            }

            aBuilder.Append("</").Append(aNode.TagName).Append('>');
        }

        private static void WriteComment(StringBuilder aBuilder, string aText, QmlWriteSettings aSettings, int aDepth, bool aPretty)
        {
            var lText = aText ?? string.Empty;
            // XML comments may not contain "--", and a single Replace can leave a new pair: "---"
            // becomes "- --", so the loop runs again to give "- - -".
            while (lText.Contains("--"))
            {
                lText = lText.Replace("--", "- -");
            }

            // A trailing "-" would run into the closing "-->" as "--->", so a space is appended.
            if (lText.EndsWith("-", StringComparison.Ordinal))
            {
                lText += " ";
            }

            // Applies only to indented output with AlignMultiLineComments set. CRLF and lone CR
            // become LF, the first line is kept as is, and later lines are trimmed and indented to
            // aDepth plus one space. Blank inner lines stay empty, and the last line always gets
            // the indent so "-->" lines up. Example at depth 1 with spaces: "x\n  y\n" becomes
            // "x", "   y" and "  " before "-->".
            if (aPretty && aSettings.AlignMultiLineComments && (lText.IndexOf('\n') >= 0 || lText.IndexOf('\r') >= 0))
            {
                var lLines = lText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                var lAligned = new StringBuilder(lLines[0]);
                for (int i = 1; i < lLines.Length; i++)
                {
                    lAligned.Append(Environment.NewLine);
                    var lLine = lLines[i].Trim();
                    if (lLine.Length > 0 || i == lLines.Length - 1)
                    {
                        WriteIndent(lAligned, aSettings, aDepth);
                        if (lLine.Length > 0)
                        {
                            lAligned.Append(' ').Append(lLine);
                        }
                    }
                }

                lText = lAligned.ToString();
            }

            aBuilder.Append("<!--").Append(lText).Append("-->");
        }

        private static void Escape(StringBuilder aBuilder, string aText, bool aAttribute)
        {
            if (aText == null)
            {
                return;
            }

            // Null text writes nothing.
            for (int i = 0; i < aText.Length; i++)
            {
                char lChar = aText[i];
                // '&', '<' and '>' are always escaped. Quote, line feed and tab are escaped only
                // in attributes, where a parser would otherwise end the value or turn LF and tab
                // into spaces. CR is always escaped so that line-ending normalization cannot
                // change it.
                switch (lChar)
                {
                    case '&':
                        aBuilder.Append("&amp;");
                        break;
                    case '<':
                        aBuilder.Append("&lt;");
                        break;
                    case '>':
                        aBuilder.Append("&gt;");
                        break;
                    case '"':
                        aBuilder.Append(aAttribute ? "&quot;" : "\"");
                        break;
                    case '\r':
                        aBuilder.Append("&#xD;");
                        break;
                    case '\n':
                        aBuilder.Append(aAttribute ? "&#xA;" : "\n");
                        break;
                    case '\t':
                        aBuilder.Append(aAttribute ? "&#x9;" : "\t");
                        break;
                    default:
                        // Other characters below U+0020, and U+FFFE and U+FFFF, become hex
                        // character references; for example, U+0001 is written as "&#x1;".
                        if (lChar < 0x20 || lChar == '\uFFFE' || lChar == '\uFFFF')
                        {
                            aBuilder.Append("&#x").Append(((int)lChar).ToString("X")).Append(';');
                        }
                        else
                        {
                            aBuilder.Append(lChar);
                        }

                        break;
                }
            }
        }
    }
}
