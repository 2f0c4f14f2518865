// Stand-in for Active Directory / System.DirectoryServices: the directory is read from an LDIF file
// named by the environment variable ELRAVO_LDAP_LDIF (no Active Directory can be had on this Linux host).

using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace System.DirectoryServices
{
    /// <summary>
    /// Has no OneLevel (1), unlike the real System.DirectoryServices.SearchScope.
    /// </summary>
    public enum SearchScope
    {
        Base = 0,
        Subtree = 2
    }

    /// <summary>
    /// Evaluates an LDAP filter over the entries of the LDIF directory in the scope of the search root.
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry mSearchRoot;
        private readonly string mFilter;

        public DirectorySearcher(DirectoryEntry aSearchRoot)
            : this(aSearchRoot, null)
        {
        }

        public DirectorySearcher(DirectoryEntry aSearchRoot, string aFilter)
        {
            mSearchRoot = aSearchRoot;
            mFilter = aFilter;
            SearchScope = SearchScope.Subtree;
            PropertiesToLoad = new StringCollection();
        }

        public SearchScope SearchScope { get; set; }

        public StringCollection PropertiesToLoad { get; private set; }

        public SearchResultCollection FindAll()
        {
            return new SearchResultCollection(Search().ToList());
        }

        public SearchResult FindOne()
        {
            return Search().FirstOrDefault();
        }

        public void Dispose()
        {
            // the search root is the caller's, and a search holds nothing open
        }

        private IEnumerable<SearchResult> Search()
        {
            LdifDirectory lDirectory = mSearchRoot.Bind();
            string[] lNames = PropertiesToLoad.Cast<string>().ToArray();
            return lDirectory.Search(mSearchRoot.BaseDn, SearchScope, mFilter).Select(e => new SearchResult(e, lNames));
        }
    }
}
