// Stand-in for Active Directory / System.DirectoryServices: the directory is read from an LDIF file
// named by the environment variable ELRAVO_LDAP_LDIF (no Active Directory can be had on this Linux host).

using System.Collections.Generic;
using System.Collections.Specialized;

namespace System.DirectoryServices
{
    /// <summary>
    /// Evaluates an LDAP filter over the entries of the LDIF directory below the search root.
    /// </summary>
    public class DirectorySearcher
    {
        private const string cDefaultFilter = "(objectClass=*)";

        private readonly DirectoryEntry mSearchRoot;
        private readonly string mFilter;

        public DirectorySearcher(DirectoryEntry aSearchRoot)
            : this(aSearchRoot, null)
        {
        }

        public DirectorySearcher(DirectoryEntry aSearchRoot, string aFilter)
        {
            mSearchRoot = aSearchRoot;
            mFilter = string.IsNullOrWhiteSpace(aFilter) ? cDefaultFilter : aFilter;
            SearchScope = SearchScope.Subtree;
            PropertiesToLoad = new StringCollection();
        }

        public SearchScope SearchScope { get; set; }

        /// <summary>
        /// The properties to return; empty means all of them.
        /// </summary>
        public StringCollection PropertiesToLoad { get; }

        public SearchResultCollection FindAll()
        {
            return new SearchResultCollection(Search(int.MaxValue));
        }

        public SearchResult FindOne()
        {
            List<SearchResult> lResults = Search(1);
            return lResults.Count > 0 ? lResults[0] : null;
        }

        private List<SearchResult> Search(int aSizeLimit)
        {
            LdifDirectory lDirectory = mSearchRoot.Bind();
            Func<LdifEntry, bool> lMatches = LdapFilter.Parse(mFilter, lDirectory);
            string lBaseDn = mSearchRoot.BaseDn;

            var lResults = new List<SearchResult>();
            foreach (LdifEntry lEntry in lDirectory.Entries)
            {
                if (lResults.Count >= aSizeLimit)
                {
                    break;
                }
                if (lEntry.IsInScope(lBaseDn, SearchScope) && lMatches(lEntry))
                {
                    lResults.Add(new SearchResult(LoadProperties(lDirectory, lEntry)));
                }
            }
            return lResults;
        }

        private ResultPropertyCollection LoadProperties(LdifDirectory aDirectory, LdifEntry aEntry)
        {
            var lNames = new List<string>();
            if (PropertiesToLoad.Count > 0)
            {
                foreach (string lName in PropertiesToLoad)
                {
                    lNames.Add(lName);
                }
            }
            else
            {
                lNames.AddRange(aEntry.Attributes.Keys);
                lNames.Add("memberOf");
            }

            var lProperties = new ResultPropertyCollection();
            foreach (string lName in lNames)
            {
                // like a real directory, never hand out passwords
                if (lName.Equals(LdifDirectory.cPasswordAttribute, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                IReadOnlyList<object> lValues = aDirectory.GetValues(aEntry, lName);
                if (lValues.Count > 0)
                {
                    lProperties.Add(lName, lValues);
                }
            }
            return lProperties;
        }
    }
}
