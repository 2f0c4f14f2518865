// Stand-in for Active Directory / System.DirectoryServices: the directory is read from an LDIF file
// named by the environment variable ELRAVO_LDAP_LDIF (no Active Directory can be had on this Linux host).

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    /// <summary>
    /// One entry of the LDIF file; attribute names ignore case.
    /// </summary>
    internal sealed class LdifEntry
    {
        private readonly Dictionary<string, List<object>> mAttributes = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public LdifEntry(string aDn)
        {
            Dn = aDn;
            Add("distinguishedName", aDn);
        }

        public string Dn { get; private set; }

        public List<object> this[string aName]
        {
            get
            {
                List<object> lValues;
                return mAttributes.TryGetValue(aName, out lValues) ? lValues : new List<object>();
            }
        }

        public void Add(string aName, object aValue)
        {
            if (!mAttributes.ContainsKey(aName))
            {
                mAttributes[aName] = new List<object>();
            }
            mAttributes[aName].Add(aValue);
        }

        public bool Has(string aName, string aValue)
        {
            return this[aName].Any(v => SameText(v as string, aValue));
        }

        public static bool SameText(string aLeft, string aRight)
        {
            return string.Equals(aLeft, aRight, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The entries of the LDIF file named by ELRAVO_LDAP_LDIF ("dn:" first, "name: value" or "name:: base64",
    /// folded lines, "#" comments, a blank line between entries). objectGUID values become bytes (base64 or GUID
    /// text); DNs are compared as written, ignoring case.
    /// </summary>
    internal sealed class LdifDirectory
    {
        public const string cSettingName = "ELRAVO_LDAP_LDIF";
        private const string cMemberOfInChain = "memberOf:1.2.840.113556.1.4.1941:";

        private readonly List<LdifEntry> mEntries = new List<LdifEntry>();

        public static LdifDirectory Load()
        {
            string lPath = Environment.GetEnvironmentVariable(cSettingName);
            if (string.IsNullOrEmpty(lPath) || !File.Exists(lPath))
            {
                throw new COMException(string.Format("The server is not operational ({0} names no LDIF file).", cSettingName));
            }

            var lLines = new List<string>();
            foreach (string lLine in File.ReadAllLines(lPath))
            {
                if (lLine.StartsWith(" ", StringComparison.Ordinal) && lLines.Count > 0)
                {
                    lLines[lLines.Count - 1] += lLine.Substring(1);
                }
                else if (!lLine.StartsWith("#", StringComparison.Ordinal))
                {
                    lLines.Add(lLine);
                }
            }

            var lDirectory = new LdifDirectory();
            LdifEntry lEntry = null;
            foreach (string lLine in lLines)
            {
                int lColon = lLine.IndexOf(':');
                if (lColon <= 0)
                {
                    lEntry = null;
                    continue;
                }
                string lName = lLine.Substring(0, lColon).Trim();
                bool lBase64 = lLine.Length > lColon + 1 && lLine[lColon + 1] == ':';
                string lText = lLine.Substring(lColon + (lBase64 ? 2 : 1)).Trim();
                byte[] lBytes = lBase64 ? Convert.FromBase64String(lText) : null;

                object lValue = lName.Equals("objectGUID", StringComparison.OrdinalIgnoreCase)
                    ? lBytes ?? Guid.Parse(lText).ToByteArray()
                    : (object)(lBytes != null ? Encoding.UTF8.GetString(lBytes) : lText);
                if (lEntry != null)
                {
                    lEntry.Add(lName, lValue);
                }
                else if (lName.Equals("dn", StringComparison.OrdinalIgnoreCase))
                {
                    lEntry = new LdifEntry((string)lValue);
                    lDirectory.mEntries.Add(lEntry);
                }
            }
            return lDirectory;
        }

        public LdifEntry Find(string aDn)
        {
            return mEntries.FirstOrDefault(e => LdifEntry.SameText(e.Dn, aDn));
        }

        /// <summary>
        /// The entries in scope that match the filter (none: all).
        /// </summary>
        public IEnumerable<LdifEntry> Search(string aBaseDn, SearchScope aScope, string aFilter)
        {
            Func<LdifEntry, bool> lMatches = e => true;
            if (aFilter != null)
            {
                int lPos = 0;
                lMatches = ParseFilter(aFilter, ref lPos);
            }
            // OneLevel scope here matches only the base entry itself, as Base does, whereas a real
            // LDAP one-level search returns the base's immediate children and not the base; an
            // empty base DN in Subtree scope matches every entry.
            return mEntries.Where(e => (LdifEntry.SameText(e.Dn, aBaseDn)
                || (aScope == SearchScope.Subtree && (aBaseDn.Length == 0 || e.Dn.EndsWith("," + aBaseDn, StringComparison.OrdinalIgnoreCase))))
                && lMatches(e)).ToList();
        }

        /// <summary>
        /// "(&amp;(..)(..))", "(!(..))", "(name=value)" and "(memberOf:1.2.840.113556.1.4.1941:=group DN)"
        /// (member directly or through nested groups); values may hold "\XX" escapes.
        /// </summary>
        private Func<LdifEntry, bool> ParseFilter(string aFilter, ref int aPos)
        {
            // Only AND, NOT and equality are recognised: '|', '>=' and '~=' are not treated as
            // operators, and '*' is compared as literal text, so presence and wildcard filters
            // match only an attribute that holds that text, unlike LDAP.
            Expect(aFilter, aPos++, '(');
            Func<LdifEntry, bool> lResult;
            if (aFilter[aPos] == '&')
            {
                aPos++;
                var lAll = new List<Func<LdifEntry, bool>>();
                while (aFilter[aPos] == '(')
                {
                    lAll.Add(ParseFilter(aFilter, ref aPos));
                }
                lResult = e => lAll.All(f => f(e));
            }
            else if (aFilter[aPos] == '!')
            {
                aPos++;
                Func<LdifEntry, bool> lInner = ParseFilter(aFilter, ref aPos);
                lResult = e => !lInner(e);
            }
            else
            {
                int lEnd = aFilter.IndexOf(')', aPos);
                int lEquals = aFilter.IndexOf('=', aPos);
                Expect(aFilter, lEquals < lEnd ? lEquals : -1, '=');
                string lName = aFilter.Substring(aPos, lEquals - aPos);
                string lValue = Regex.Replace(aFilter.Substring(lEquals + 1, lEnd - lEquals - 1), @"\\([0-9A-Fa-f]{2})",
                    m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
                aPos = lEnd;
                if (LdifEntry.SameText(lName, cMemberOfInChain))
                {
                    lResult = e => IsMemberInChain(e.Dn, lValue, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                }
                else if (lName.Contains(':'))
                {
                    throw new NotSupportedException("The directory stand-in does not evaluate '" + lName + "='.");
                }
                else
                {
                    // Only string values are compared, ignoring case for every attribute, so a
                    // filter on objectGUID, which LDAP matches by escaped bytes, never matches an
                    // entry here.
                    lResult = e => e.Has(lName, lValue);
                }
            }
            Expect(aFilter, aPos++, ')');
            return lResult;
        }

        private static void Expect(string aFilter, int aPos, char aChar)
        {
            if (aPos < 0 || aPos >= aFilter.Length || aFilter[aPos] != aChar)
            {
                throw new ArgumentException(string.Format("The {0} search filter is invalid.", aFilter));
            }
        }

        private bool IsMemberInChain(string aDn, string aGroupDn, HashSet<string> aSeen)
        {
            return mEntries.Any(g => g.Has("member", aDn) && aSeen.Add(g.Dn)
                && (LdifEntry.SameText(g.Dn, aGroupDn) || IsMemberInChain(g.Dn, aGroupDn, aSeen)));
        }

        /// <summary>
        /// No user name: anonymous. Otherwise one entry (by DN or sAMAccountName) whose userPassword matches.
        /// </summary>
        public void CheckCredentials(string aUserName, string aPassword)
        {
            if (string.IsNullOrEmpty(aUserName))
            {
                return;
            }
            List<LdifEntry> lAccounts = mEntries.Where(e => LdifEntry.SameText(e.Dn, aUserName) || e.Has("sAMAccountName", aUserName)).ToList();
            if (lAccounts.Count != 1 || !lAccounts[0]["userPassword"].Contains(aPassword ?? string.Empty))
            {
                throw new COMException("The user name or password is incorrect.");
            }
        }
    }
}
