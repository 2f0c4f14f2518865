// Stand-in for Active Directory / System.DirectoryServices: the directory is read from an LDIF file
// named by the environment variable ELRAVO_LDAP_LDIF (no Active Directory can be had on this Linux host).

using System.Collections;
using System.Collections.Generic;

namespace System.DirectoryServices
{
    public class SearchResult
    {
        internal SearchResult(ResultPropertyCollection aProperties)
        {
            Properties = aProperties;
        }

        public ResultPropertyCollection Properties { get; }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> mResults;

        internal SearchResultCollection(List<SearchResult> aResults)
        {
            mResults = aResults;
        }

        public IEnumerator GetEnumerator()
        {
            return mResults.GetEnumerator();
        }

        public void Dispose()
        {
            // Nothing to release.
        }
    }

    /// <summary>
    /// The loaded properties of one result; names are case-insensitive.
    /// </summary>
    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, ResultPropertyValueCollection> mProperties =
            new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The values of the property; a missing property gives an empty collection.
        /// </summary>
        public ResultPropertyValueCollection this[string aName]
        {
            get
            {
                ResultPropertyValueCollection lValues;
                return mProperties.TryGetValue(aName, out lValues) ? lValues : new ResultPropertyValueCollection(new object[0]);
            }
        }

        public bool Contains(string aName)
        {
            return mProperties.ContainsKey(aName);
        }

        internal void Add(string aName, IReadOnlyList<object> aValues)
        {
            mProperties[aName.ToLowerInvariant()] = new ResultPropertyValueCollection(aValues);
        }
    }

    public class ResultPropertyValueCollection : IEnumerable
    {
        private readonly List<object> mValues;

        internal ResultPropertyValueCollection(IEnumerable<object> aValues)
        {
            mValues = new List<object>(aValues);
        }

        public int Count
        {
            get { return mValues.Count; }
        }

        public object this[int aIndex]
        {
            get { return mValues[aIndex]; }
        }

        public IEnumerator GetEnumerator()
        {
            return mValues.GetEnumerator();
        }
    }
}
