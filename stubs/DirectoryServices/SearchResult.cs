// Stand-in for Active Directory / System.DirectoryServices: the directory is read from an LDIF file
// named by the environment variable ELRAVO_LDAP_LDIF (no Active Directory can be had on this Linux host).

using System.Collections;
using System.Collections.Generic;

namespace System.DirectoryServices
{
    public class SearchResult
    {
        internal SearchResult(LdifEntry aEntry, string[] aPropertiesToLoad)
        {
            Properties = new ResultPropertyCollection();
            foreach (string lName in aPropertiesToLoad)
            {
                if (aEntry[lName].Count > 0)
                {
                    Properties.Add(lName, aEntry[lName]);
                }
            }
        }

        public ResultPropertyCollection Properties { get; private set; }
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
        }
    }

    /// <summary>
    /// The loaded properties of one result; names ignore case, a missing property has no values.
    /// </summary>
    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, ResultPropertyValueCollection> mProperties =
            new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public ResultPropertyValueCollection this[string aName]
        {
            get
            {
                ResultPropertyValueCollection lValues;
                return mProperties.TryGetValue(aName, out lValues) ? lValues : new ResultPropertyValueCollection(new List<object>());
            }
        }

        public bool Contains(string aName)
        {
            return mProperties.ContainsKey(aName);
        }

        internal void Add(string aName, List<object> aValues)
        {
            mProperties[aName] = new ResultPropertyValueCollection(aValues);
        }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(List<object> aValues)
        {
            InnerList.AddRange(aValues);
        }

        public object this[int aIndex]
        {
            get { return InnerList[aIndex]; }
        }
    }
}
