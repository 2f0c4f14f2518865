/*
 * Keeps an element's attributes as an ordered list of name/value pairs, so enumeration returns
 * them in insertion order. Lookups scan the list linearly with case-sensitive ordinal matching,
 * which stays cheap for the small counts typical of attributes. Values are never stored as null,
 * since assigning null removes the attribute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Elravo.Utils.Qml
{
    /// <summary>
    /// The attributes of an element, in insertion order.
    /// </summary>
    public class QmlAttributes : IEnumerable<KeyValuePair<string, string>>
    {
        /// <summary>
        /// Only code in this assembly can create an instance, through the internal constructor.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> mItems = new List<KeyValuePair<string, string>>();

        internal QmlAttributes()
        {
        }

        /// <summary>
        /// Gets the value (null when absent); sets adds or replaces it (null removes the attribute).
        /// </summary>
        public string this[string aName]
        {
            get
            {
                // A null name finds nothing and returns null rather than throwing.
                int lIndex = IndexOf(aName);
                return lIndex >= 0 ? mItems[lIndex].Value : null;
            }
            set
            {
                if (aName == null)
                {
                    throw new ArgumentNullException("aName");
                }

                int lIndex = IndexOf(aName);
                if (value == null)
                {
                    if (lIndex >= 0)
                    {
                        // Removing an absent name does nothing.
                        mItems.RemoveAt(lIndex);
                    }

                    return;
                }

                if (lIndex >= 0)
                {
                    // Replacing keeps the attribute in its original position and skips name
                    // verification, since the name was checked when it was added.
                    mItems[lIndex] = new KeyValuePair<string, string>(aName, value);
                }
                else
                {
                    // A new name must be a valid XML name, so "a b" or "1a" throws before anything
                    // is added.
                    XmlConvert.VerifyName(aName);
                    mItems.Add(new KeyValuePair<string, string>(aName, value));
                }
            }
        }

        public string this[string aName, string aDefault]
        {
            get
            {
                int lIndex = IndexOf(aName);
                // Because null values are never stored, a present attribute always returns its
                // value and never aDefault.
                return lIndex >= 0 ? mItems[lIndex].Value : aDefault;
            }
        }

        public int Count
        {
            get { return mItems.Count; }
        }

        public bool Contains(string aName)
        {
            return IndexOf(aName) >= 0;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            // Adding or removing attributes during enumeration makes the list's enumerator throw.
            return mItems.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private int IndexOf(string aName)
        {
            if (aName == null)
            {
                return -1;
            }

            for (int i = 0; i < mItems.Count; i++)
            {
                if (string.Equals(mItems[i].Key, aName, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
