/*
 * Implements a string-to-string dictionary with ordinal keys that round-trips through a small XML
 * form: DumpToString writes it, and the string constructor reads it back. The two extra indexers
 * read with a fallback instead of throwing on a missing key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Elravo.Utils.Data
{
    /// <summary>
    /// A string → string dictionary that serializes itself losslessly
    /// (as &lt;Properties&gt;&lt;P N="key" V="value"/&gt;&lt;/Properties&gt;; a missing V is a null value).
    /// </summary>
    public class PropertyDictionary : Dictionary<string, string>
    {
        private const string cRootTag = "Properties";
        private const string cEntryTag = "P";
        private const string cNameAttr = "N";
        private const string cValueAttr = "V";

        public PropertyDictionary()
            : base(StringComparer.Ordinal)
        {
        }

        public PropertyDictionary(string aSerialized)
            : base(StringComparer.Ordinal)
        {
            if (string.IsNullOrEmpty(aSerialized))
            {
                return;
            }

            // Character checking is off on both the reader and the writer, so the reader accepts
            // what DumpToString emits. A DOCTYPE makes parsing throw, and malformed XML makes the
            // constructor throw.
            var lSettings = new XmlReaderSettings
            {
                CheckCharacters = false,
                DtdProcessing = DtdProcessing.Prohibit,
                IgnoreComments = true,
                IgnoreWhitespace = true
            };

            using (var lReader = XmlReader.Create(new StringReader(aSerialized), lSettings))
            {
                while (lReader.Read())
                {
                    // Any element named P counts, at any depth, and the root name is not checked.
                    if (lReader.NodeType == XmlNodeType.Element && lReader.Name == cEntryTag)
                    {
                        var lName = lReader.GetAttribute(cNameAttr);
                        if (lName != null)
                        {
                            // A missing V attribute stores null. A repeated N overwrites the
                            // earlier entry.
                            this[lName] = lReader.GetAttribute(cValueAttr);
                        }
                    }
                }
            }
        }

        public string this[string aKey, string aDefault]
        {
            get
            {
                string lValue;
                // A stored null is treated like a missing key.
                if (aKey != null && TryGetValue(aKey, out lValue) && lValue != null)
                {
                    return lValue;
                }

                return aDefault;
            }
        }

        public bool this[string aKey, bool aDefault]
        {
            get
            {
                string lValue;
                if (aKey != null && TryGetValue(aKey, out lValue) && lValue != null)
                {
                    var lText = lValue.Trim();
                    // Any present non-null text other than "1", "true" or "on" returns false even
                    // when aDefault is true. For example, "yes" and "" both give false.
                    return lText == "1"
                        || lText.Equals("true", StringComparison.OrdinalIgnoreCase)
                        || lText.Equals("on", StringComparison.OrdinalIgnoreCase);
                }

                return aDefault;
            }
        }

        public string DumpToString()
        {
            var lSettings = new XmlWriterSettings
            {
                CheckCharacters = false,
                OmitXmlDeclaration = true,
                Indent = false,
                NewLineHandling = NewLineHandling.Entitize
            };

            var lBuilder = new StringBuilder();
            using (var lWriter = XmlWriter.Create(lBuilder, lSettings))
            {
                lWriter.WriteStartElement(cRootTag);
                foreach (var lPair in this)
                {
                    lWriter.WriteStartElement(cEntryTag);
                    lWriter.WriteAttributeString(cNameAttr, lPair.Key);
                    // Omitting V for null lets the reader restore null rather than an empty
                    // string.
                    if (lPair.Value != null)
                    {
                        lWriter.WriteAttributeString(cValueAttr, lPair.Value);
                    }

                    lWriter.WriteEndElement();
                }

                lWriter.WriteEndElement();
            }

            return lBuilder.ToString();
        }
    }
}
