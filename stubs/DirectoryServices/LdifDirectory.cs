// Stand-in for Active Directory / System.DirectoryServices: the directory is read from an LDIF file
// named by the environment variable ELRAVO_LDAP_LDIF (no Active Directory can be had on this Linux host).

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    /// <summary>
    /// One entry of the LDIF file. Attribute names are case-insensitive.
    /// </summary>
    internal sealed class LdifEntry
    {
        public LdifEntry(string aDn)
        {
            Dn = aDn;
            NormDn = LdifDirectory.NormalizeDn(aDn);
            Attributes = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
        }

        public string Dn { get; }
        public string NormDn { get; }
        public Dictionary<string, List<object>> Attributes { get; }

        public void AddValue(string aName, object aValue)
        {
            List<object> lValues;
            if (!Attributes.TryGetValue(aName, out lValues))
            {
                lValues = new List<object>();
                Attributes[aName] = lValues;
            }
            lValues.Add(aValue);
        }

        public bool IsInScope(string aBaseDn, SearchScope aScope)
        {
            string lBase = LdifDirectory.NormalizeDn(aBaseDn);
            string lParent = LdifDirectory.NormalizeDn(LdifDirectory.GetParentDn(Dn));
            switch (aScope)
            {
                case SearchScope.Base:
                    return NormDn == lBase;
                case SearchScope.OneLevel:
                    return lParent == lBase;
                default:
                    return lBase.Length == 0 || NormDn == lBase || NormDn.EndsWith("," + lBase, StringComparison.Ordinal);
            }
        }
    }

    /// <summary>
    /// The directory: all entries of the LDIF file named by ELRAVO_LDAP_LDIF (RFC 2849 subset:
    /// "dn:", "attr: value", "attr:: base64", folded lines, blank lines between entries, "#" comments).
    /// </summary>
    internal sealed class LdifDirectory
    {
        public const string cSettingName = "ELRAVO_LDAP_LDIF";
        public const string cPasswordAttribute = "userPassword";

        private const int cUacAccountDisable = 0x2;

        private readonly List<LdifEntry> mEntries = new List<LdifEntry>();
        private readonly Dictionary<string, LdifEntry> mEntriesByDn = new Dictionary<string, LdifEntry>();
        // normalised member DN -> the groups whose "member" lists it
        private readonly Dictionary<string, List<LdifEntry>> mGroupsByMember = new Dictionary<string, List<LdifEntry>>();

        public IReadOnlyList<LdifEntry> Entries
        {
            get { return mEntries; }
        }

        public static LdifDirectory Load()
        {
            string lPath = Environment.GetEnvironmentVariable(cSettingName);
            if (string.IsNullOrEmpty(lPath) || !File.Exists(lPath))
            {
                throw new COMException(string.Format("The server is not operational. (directory stand-in: set {0} to an LDIF file; now '{1}')",
                    cSettingName, lPath), unchecked((int)0x8007203A));
            }

            var lDirectory = new LdifDirectory();
            lDirectory.Parse(File.ReadAllLines(lPath), lPath);
            return lDirectory;
        }

        private void Parse(string[] aLines, string aFileName)
        {
            // unfold continuation lines; null marks the end of an entry
            var lLines = new List<string>();
            bool lInComment = false;
            foreach (string lRawLine in aLines)
            {
                string lLine = lRawLine.TrimEnd('\r');
                if (lLine.StartsWith(" ", StringComparison.Ordinal))
                {
                    if (!lInComment && lLines.Count > 0 && lLines[lLines.Count - 1] != null)
                    {
                        lLines[lLines.Count - 1] += lLine.Substring(1);
                    }
                    continue;
                }

                lInComment = lLine.StartsWith("#", StringComparison.Ordinal);
                if (!lInComment)
                {
                    lLines.Add(lLine.Trim().Length == 0 ? null : lLine);
                }
            }
            lLines.Add(null);

            LdifEntry lCurrent = null;
            foreach (string lLine in lLines)
            {
                if (lLine == null)
                {
                    if (lCurrent != null)
                    {
                        AddEntry(lCurrent, aFileName);
                    }
                    lCurrent = null;
                    continue;
                }

                int lColon = lLine.IndexOf(':');
                if (lColon <= 0)
                {
                    throw new FormatException(string.Format("{0}: not an LDIF line: '{1}'", aFileName, lLine));
                }

                string lName = lLine.Substring(0, lColon).Trim();
                int lOption = lName.IndexOf(';');
                if (lOption > 0)
                {
                    lName = lName.Substring(0, lOption); // attribute options (";binary", ";lang-x") are ignored
                }

                string lValue = lLine.Substring(lColon + 1);
                if (lValue.StartsWith("<", StringComparison.Ordinal))
                {
                    throw new FormatException(string.Format("{0}: URL values ('{1}:<') are not supported", aFileName, lName));
                }
                bool lBase64 = lValue.StartsWith(":", StringComparison.Ordinal);
                lValue = (lBase64 ? lValue.Substring(1) : lValue).Trim();

                if (lCurrent == null)
                {
                    if (lName.Equals("version", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!lName.Equals("dn", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new FormatException(string.Format("{0}: an entry must start with 'dn:', not '{1}'", aFileName, lLine));
                    }
                    lCurrent = new LdifEntry(lBase64 ? Encoding.UTF8.GetString(Convert.FromBase64String(lValue)) : lValue);
                    continue;
                }

                lCurrent.AddValue(lName, ConvertValue(lName, lValue, lBase64));
            }
        }

        /// <summary>
        /// objectGUID becomes byte[], userAccountControl int, everything else string.
        /// </summary>
        private static object ConvertValue(string aName, string aValue, bool aBase64)
        {
            if (aName.Equals("objectGUID", StringComparison.OrdinalIgnoreCase))
            {
                return aBase64 ? Convert.FromBase64String(aValue) : Guid.Parse(aValue).ToByteArray();
            }

            string lText = aBase64 ? Encoding.UTF8.GetString(Convert.FromBase64String(aValue)) : aValue;
            if (aName.Equals("userAccountControl", StringComparison.OrdinalIgnoreCase))
            {
                return int.Parse(lText, CultureInfo.InvariantCulture);
            }
            return lText;
        }

        private void AddEntry(LdifEntry aEntry, string aFileName)
        {
            if (mEntriesByDn.ContainsKey(aEntry.NormDn))
            {
                throw new FormatException(string.Format("{0}: the entry '{1}' is given twice", aFileName, aEntry.Dn));
            }
            if (!aEntry.Attributes.ContainsKey("distinguishedName"))
            {
                aEntry.AddValue("distinguishedName", aEntry.Dn);
            }
            string lFirstRdn = SplitDn(aEntry.Dn).FirstOrDefault() ?? string.Empty;
            if (!aEntry.Attributes.ContainsKey("cn") && lFirstRdn.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                // a directory always has cn: taken from the RDN when the LDIF leaves it out ("\," -> ",")
                aEntry.AddValue("cn", Regex.Replace(lFirstRdn.Substring(3).Trim(), @"\\(.)", "$1"));
            }

            mEntries.Add(aEntry);
            mEntriesByDn[aEntry.NormDn] = aEntry;

            List<object> lMembers;
            if (aEntry.Attributes.TryGetValue("member", out lMembers))
            {
                foreach (object lMember in lMembers)
                {
                    string lMemberDn = NormalizeDn(lMember.ToString());
                    List<LdifEntry> lGroups;
                    if (!mGroupsByMember.TryGetValue(lMemberDn, out lGroups))
                    {
                        lGroups = new List<LdifEntry>();
                        mGroupsByMember[lMemberDn] = lGroups;
                    }
                    lGroups.Add(aEntry);
                }
            }
        }

        public LdifEntry FindEntry(string aDn)
        {
            LdifEntry lEntry;
            return mEntriesByDn.TryGetValue(NormalizeDn(aDn), out lEntry) ? lEntry : null;
        }

        /// <summary>
        /// The values of an attribute; memberOf is computed (groups listing the entry in "member", plus its own memberOf).
        /// </summary>
        public IReadOnlyList<object> GetValues(LdifEntry aEntry, string aName)
        {
            if (aName.Equals("memberOf", StringComparison.OrdinalIgnoreCase))
            {
                return GetDirectGroups(aEntry.Dn).Cast<object>().ToList();
            }

            List<object> lValues;
            return aEntry.Attributes.TryGetValue(aName, out lValues) ? lValues : new List<object>();
        }

        public List<string> GetDirectGroups(string aDn)
        {
            var lResult = new List<string>();
            var lSeen = new HashSet<string>();
            string lNormDn = NormalizeDn(aDn);

            List<LdifEntry> lGroups;
            if (mGroupsByMember.TryGetValue(lNormDn, out lGroups))
            {
                foreach (LdifEntry lGroup in lGroups.Where(g => lSeen.Add(g.NormDn)))
                {
                    lResult.Add(lGroup.Dn);
                }
            }

            LdifEntry lEntry;
            List<object> lOwnGroups;
            if (mEntriesByDn.TryGetValue(lNormDn, out lEntry) && lEntry.Attributes.TryGetValue("memberOf", out lOwnGroups))
            {
                foreach (string lGroupDn in lOwnGroups.Select(v => v.ToString()).Where(g => lSeen.Add(NormalizeDn(g))))
                {
                    lResult.Add(lGroupDn);
                }
            }
            return lResult;
        }

        /// <summary>
        /// True when aDn is a member of aGroupDn, directly or through nested groups.
        /// </summary>
        public bool IsMemberInChain(string aDn, string aGroupDn)
        {
            string lTarget = NormalizeDn(aGroupDn);
            var lVisited = new HashSet<string>();
            var lPending = new Queue<string>();
            lPending.Enqueue(aDn);

            while (lPending.Count > 0)
            {
                foreach (string lGroupDn in GetDirectGroups(lPending.Dequeue()))
                {
                    string lNormGroup = NormalizeDn(lGroupDn);
                    if (lNormGroup == lTarget)
                    {
                        return true;
                    }
                    if (lVisited.Add(lNormGroup))
                    {
                        lPending.Enqueue(lGroupDn);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// No user and no password: anonymous. Otherwise the user (sAMAccountName, DN, "DOMAIN\name",
        /// "name@domain" or userPrincipalName) must be one enabled entry whose userPassword matches.
        /// </summary>
        public void CheckCredentials(string aUserName, string aPassword)
        {
            if (string.IsNullOrEmpty(aUserName) && string.IsNullOrEmpty(aPassword))
            {
                return;
            }

            LdifEntry lAccount = string.IsNullOrEmpty(aUserName) ? null : FindAccount(aUserName);
            bool lValid = lAccount != null
                && !string.IsNullOrEmpty(aPassword)
                && GetValues(lAccount, cPasswordAttribute).Any(v => string.Equals(v.ToString(), aPassword, StringComparison.Ordinal))
                && (GetValues(lAccount, "userAccountControl").Select(Convert.ToInt32).FirstOrDefault() & cUacAccountDisable) == 0;

            if (!lValid)
            {
                throw new COMException("The user name or password is incorrect.", unchecked((int)0x8007052E));
            }
        }

        private LdifEntry FindAccount(string aUserName)
        {
            if (aUserName.Contains('='))
            {
                return FindEntry(aUserName);
            }

            string lName = aUserName.Substring(aUserName.IndexOf('\\') + 1);
            int lAt = lName.IndexOf('@');
            string lShortName = lAt >= 0 ? lName.Substring(0, lAt) : lName;

            List<LdifEntry> lMatches = mEntries.Where(e =>
                HasValue(e, "sAMAccountName", lShortName) || HasValue(e, "userPrincipalName", lName)).ToList();
            return lMatches.Count == 1 ? lMatches[0] : null;
        }

        private bool HasValue(LdifEntry aEntry, string aName, string aValue)
        {
            return GetValues(aEntry, aName).Any(v => string.Equals(v.ToString(), aValue, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Splits a DN into its RDNs at the commas that are not escaped.
        /// </summary>
        public static List<string> SplitDn(string aDn)
        {
            var lParts = new List<string>();
            if (string.IsNullOrWhiteSpace(aDn))
            {
                return lParts;
            }

            int lStart = 0;
            for (int i = 0; i < aDn.Length; i++)
            {
                if (aDn[i] == '\\')
                {
                    i++;
                }
                else if (aDn[i] == ',')
                {
                    lParts.Add(aDn.Substring(lStart, i - lStart));
                    lStart = i + 1;
                }
            }
            lParts.Add(aDn.Substring(lStart));
            return lParts;
        }

        /// <summary>
        /// For comparing DNs: spaces around ',' and '=' dropped, upper case.
        /// </summary>
        public static string NormalizeDn(string aDn)
        {
            IEnumerable<string> lRdns = SplitDn(aDn).Select(r =>
            {
                int lEquals = r.IndexOf('=');
                return lEquals < 0 ? r.Trim() : r.Substring(0, lEquals).Trim() + "=" + r.Substring(lEquals + 1).Trim();
            });
            return string.Join(",", lRdns).ToUpperInvariant();
        }

        public static string GetParentDn(string aDn)
        {
            return string.Join(",", SplitDn(aDn).Skip(1));
        }
    }
}
