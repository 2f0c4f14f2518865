/*
 * Turns XML text or files into a tree of QmlElementNode, QmlTextNode and QmlCommentNode objects
 * and writes that tree back to a file. Both factory methods build an XmlReader and hand it to
 * Read. Read walks the reader's node stream once and keeps a stack of open elements, so each new
 * node is attached to the innermost open element. The document holds only the root element, and
 * writing goes through the root's ToString(QmlWriteSettings).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Elravo.Utils.Qml
{
    /// <summary>
    /// A Qml (XML) document: one root element.
    /// </summary>
    public class QmlDocument
    {
        public QmlDocument(QmlElementNode aRoot)
        {
            if (aRoot == null)
            {
                throw new ArgumentNullException("aRoot");
            }

            RootNode = aRoot;
        }

        public QmlElementNode RootNode { get; private set; }

        public QmlElementNode DocumentElement
        {
            get { return RootNode; }
        }

        /// <summary>
        /// Parses XML text; comments are kept, whitespace-only text is dropped, CDATA becomes text.
        /// </summary>
        public static QmlDocument CreateFromString(string aXml)
        {
            if (aXml == null)
            {
                throw new ArgumentNullException("aXml");
            }

            // Comments are kept so they can be written back, and IgnoreWhitespace makes the reader
            // drop insignificant whitespace between markup. With CheckCharacters off, the reader
            // accepts character references to control characters, such as those the element writer
            // emits.
            var lSettings = new XmlReaderSettings
            {
                IgnoreComments = false,
                IgnoreWhitespace = true,
                IgnoreProcessingInstructions = true,
                CheckCharacters = false,
                DtdProcessing = DtdProcessing.Prohibit
            };

            using (var lReader = XmlReader.Create(new StringReader(aXml), lSettings))
            {
                return Read(lReader);
            }
        }

        /// <summary>
        /// Parses an XML file with the given reader settings.
        /// </summary>
        public static QmlDocument CreateFromFile(string aPath, XmlReaderSettings aSettings)
        {
            XmlReaderSettings lSettings;
            if (aSettings != null)
            {
                // The reader gets a copy of the caller's settings object. With null settings only
                // DTDs are prohibited, and comments and whitespace keep their default of being
                // reported, so whitespace text nodes end up in the tree.
                lSettings = aSettings.Clone();
            }
            else
            {
                lSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit };
            }

            using (var lReader = XmlReader.Create(aPath, lSettings))
            {
                return Read(lReader);
            }
        }

        /// <summary>
        /// Writes the document as UTF-8 with an XML declaration.
        /// </summary>
        public void SaveToFile(string aPath, QmlWriteSettings aSettings)
        {
            var lText = new StringBuilder();
            lText.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>").Append(Environment.NewLine);
            lText.Append(ToString(aSettings)).Append(Environment.NewLine);

            // GetFullPath resolves a relative path against the current directory. GetDirectoryName
            // returns null for a root path, hence the check.
            var lFolder = Path.GetDirectoryName(Path.GetFullPath(aPath));
            if (!string.IsNullOrEmpty(lFolder))
            {
                Directory.CreateDirectory(lFolder);
            }

            // Written as UTF-8 without a byte order mark, matching the declaration added above.
            File.WriteAllText(aPath, lText.ToString(), new UTF8Encoding(false));
        }

        public string ToString(QmlWriteSettings aSettings)
        {
            return RootNode.ToString(aSettings);
        }

        private static QmlDocument Read(XmlReader aReader)
        {
            QmlElementNode lRoot = null;
            // Elements whose end tag has not been read yet; the top one is the parent of whatever
            // the reader yields next.
            var lStack = new Stack<QmlElementNode>();

            while (aReader.Read())
            {
                switch (aReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            var lElement = new QmlElementNode(aReader.Name);
                            if (aReader.HasAttributes)
                            {
                                while (aReader.MoveToNextAttribute())
                                {
                                    lElement.Attributes[aReader.Name] = aReader.Value;
                                }

                                // Returns the reader from the last attribute to the element, so
                                // that IsEmptyElement below is read from the element and not from
                                // an attribute node.
                                aReader.MoveToElement();
                            }

                            // Nested elements go to the open parent. Only the first top-level
                            // element becomes the root, and any later top-level element is left
                            // unattached.
                            if (lStack.Count > 0)
                            {
                                lStack.Peek().AddNode(lElement);
                            }
                            else if (lRoot == null)
                            {
                                lRoot = lElement;
                            }

                            // A self-closing element such as <b/> produces no EndElement, so
                            // pushing it would leave it open and misplace every later sibling
                            // under it.
                            if (!aReader.IsEmptyElement)
                            {
                                lStack.Push(lElement);
                            }

                            break;
                        }

                    case XmlNodeType.EndElement:
                        // Each pop matches the push of a non-empty element, which keeps the stack
                        // in step with the nesting.
                        lStack.Pop();
                        break;

                    // The whitespace node types only arrive when the settings keep whitespace, for
                    // example CreateFromFile with null settings.
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        // Text outside the root element has no open parent and is dropped, and the
                        // same happens to comments below.
                        if (lStack.Count > 0)
                        {
                            lStack.Peek().AddText(aReader.Value);
                        }

                        break;

                    case XmlNodeType.Comment:
                        if (lStack.Count > 0)
                        {
                            lStack.Peek().AddNode(new QmlCommentNode(aReader.Value));
                        }

                        break;
                }
            }

            // Input that yielded no element ends in an XmlException rather than a document without
            // a root.
            if (lRoot == null)
            {
                throw new XmlException("The document has no root element.");
            }

            return new QmlDocument(lRoot);
        }
    }
}
