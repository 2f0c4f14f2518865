// Stand-in for Active Directory / System.DirectoryServices: the directory is read from an LDIF file
// named by the environment variable ELRAVO_LDAP_LDIF (no Active Directory can be had on this Linux host).

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    /// <summary>
    /// Parses an LDAP filter (RFC 4515 subset: &amp;, |, !, =, =* presence, substrings, and the extensible
    /// match memberOf:1.2.840.113556.1.4.1941:= (member through nested groups; member:...:= the other way round))
    /// into a predicate over the entries.
    /// </summary>
    internal sealed class LdapFilter
    {
        private const string cRuleInChain = "1.2.840.113556.1.4.1941";

        // attributes whose values are DNs: compared with spaces after ',' and '=' ignored
        private static readonly HashSet<string> cDnAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "distinguishedName", "member", "memberOf", "manager", "objectCategory"
        };

        private readonly string mText;
        private readonly LdifDirectory mDirectory;
        private int mPos;

        private LdapFilter(string aText, LdifDirectory aDirectory)
        {
            mText = aText;
            mDirectory = aDirectory;
        }

        public static Func<LdifEntry, bool> Parse(string aFilter, LdifDirectory aDirectory)
        {
            string lText = aFilter.Trim();
            if (!lText.StartsWith("(", StringComparison.Ordinal))
            {
                lText = "(" + lText + ")";
            }

            var lParser = new LdapFilter(lText, aDirectory);
            Func<LdifEntry, bool> lResult = lParser.ParseFilter();
            if (lParser.mPos != lText.Length)
            {
                throw lParser.Invalid();
            }
            return lResult;
        }

        private Exception Invalid()
        {
            return new ArgumentException(string.Format("The {0} search filter is invalid.", mText));
        }

        private char Peek()
        {
            while (mPos < mText.Length && mText[mPos] == ' ')
            {
                mPos++;
            }
            if (mPos >= mText.Length)
            {
                throw Invalid();
            }
            return mText[mPos];
        }

        private void Expect(char aChar)
        {
            if (Peek() != aChar)
            {
                throw Invalid();
            }
            mPos++;
        }

        private Func<LdifEntry, bool> ParseFilter()
        {
            Expect('(');
            Func<LdifEntry, bool> lResult;
            switch (Peek())
            {
                case '&':
                    mPos++;
                    List<Func<LdifEntry, bool>> lAll = ParseList();
                    lResult = e => lAll.All(f => f(e));
                    break;
                case '|':
                    mPos++;
                    List<Func<LdifEntry, bool>> lAny = ParseList();
                    lResult = e => lAny.Any(f => f(e));
                    break;
                case '!':
                    mPos++;
                    Func<LdifEntry, bool> lInner = ParseFilter();
                    lResult = e => !lInner(e);
                    break;
                default:
                    lResult = ParseItem();
                    break;
            }
            Expect(')');
            return lResult;
        }

        private List<Func<LdifEntry, bool>> ParseList()
        {
            var lFilters = new List<Func<LdifEntry, bool>>();
            while (Peek() == '(')
            {
                lFilters.Add(ParseFilter());
            }
            if (lFilters.Count == 0)
            {
                throw Invalid();
            }
            return lFilters;
        }

        private Func<LdifEntry, bool> ParseItem()
        {
            int lEnd = mText.IndexOf(')', mPos);
            if (lEnd < 0)
            {
                throw Invalid();
            }
            string lItem = mText.Substring(mPos, lEnd - mPos);
            mPos = lEnd;

            int lEquals = lItem.IndexOf('=');
            if (lEquals <= 0)
            {
                throw Invalid();
            }
            char lOperator = "~<>:".IndexOf(lItem[lEquals - 1]) >= 0 ? lItem[lEquals - 1] : '=';
            string lAttribute = lItem.Substring(0, lOperator == '=' ? lEquals : lEquals - 1).Trim();
            string lRawValue = lItem.Substring(lEquals + 1);
            if (lAttribute.Length == 0)
            {
                throw Invalid();
            }

            switch (lOperator)
            {
                case ':':
                    return ParseExtensible(lAttribute, Unescape(lRawValue));
                case '~':
                case '<':
                case '>':
                    throw new NotSupportedException(string.Format("The directory stand-in does not evaluate '{0}='.", lOperator));
            }

            if (lRawValue == "*")
            {
                return e => mDirectory.GetValues(e, lAttribute).Count > 0;
            }
            if (lRawValue.Contains('*'))
            {
                string lPattern = "^" + string.Join(".*", lRawValue.Split('*').Select(p => Regex.Escape(Unescape(p)))) + "$";
                var lRegex = new Regex(lPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
                return e => Values(e, lAttribute).Any(v => lRegex.IsMatch(v));
            }

            byte[] lBytes = UnescapeBytes(lRawValue);
            return e => IsEqual(e, lAttribute, lBytes);
        }

        private Func<LdifEntry, bool> ParseExtensible(string aAttribute, string aValue)
        {
            // attr[:dn][:rule]
            List<string> lParts = aAttribute.Split(':').Where(p => !p.Equals("dn", StringComparison.OrdinalIgnoreCase)).ToList();
            string lName = lParts[0];
            string lRule = lParts.Count > 1 ? lParts[lParts.Count - 1] : null;
            if (lName.Length == 0 || lParts.Count > 2)
            {
                throw Invalid();
            }

            if (lRule == null)
            {
                byte[] lBytes = Encoding.UTF8.GetBytes(aValue);
                return e => IsEqual(e, lName, lBytes);
            }
            if (lRule == cRuleInChain && lName.Equals("memberOf", StringComparison.OrdinalIgnoreCase))
            {
                return e => mDirectory.IsMemberInChain(e.Dn, aValue);
            }
            if (lRule == cRuleInChain && lName.Equals("member", StringComparison.OrdinalIgnoreCase))
            {
                return e => mDirectory.IsMemberInChain(aValue, e.Dn);
            }
            throw new NotSupportedException(string.Format("The directory stand-in does not know the matching rule '{0}' for '{1}'.", lRule, lName));
        }

        /// <summary>
        /// Equality, case-insensitive, "any value equals". objectCategory=X also matches objectClass X
        /// and an objectCategory DN whose first RDN is CN=X.
        /// </summary>
        private bool IsEqual(LdifEntry aEntry, string aAttribute, byte[] aValue)
        {
            string lText = Encoding.UTF8.GetString(aValue);
            foreach (object lValue in mDirectory.GetValues(aEntry, aAttribute))
            {
                byte[] lBinary = lValue as byte[];
                if (lBinary != null ? lBinary.AsSpan().SequenceEqual(aValue) : TextEquals(aAttribute, ToText(lValue), lText))
                {
                    return true;
                }
            }

            if (aAttribute.Equals("objectCategory", StringComparison.OrdinalIgnoreCase))
            {
                string lFirstRdn = "CN=" + lText;
                return Values(aEntry, "objectClass").Any(v => string.Equals(v, lText, StringComparison.OrdinalIgnoreCase))
                    || Values(aEntry, aAttribute).Any(v => TextEquals(aAttribute, LdifDirectory.SplitDn(v).FirstOrDefault(), lFirstRdn));
            }
            return false;
        }

        private static bool TextEquals(string aAttribute, string aLeft, string aRight)
        {
            if (cDnAttributes.Contains(aAttribute))
            {
                return LdifDirectory.NormalizeDn(aLeft) == LdifDirectory.NormalizeDn(aRight);
            }
            return string.Equals(aLeft, aRight, StringComparison.OrdinalIgnoreCase);
        }

        private IEnumerable<string> Values(LdifEntry aEntry, string aAttribute)
        {
            return mDirectory.GetValues(aEntry, aAttribute).Select(ToText);
        }

        private static string ToText(object aValue)
        {
            byte[] lBinary = aValue as byte[];
            return lBinary != null ? Convert.ToHexString(lBinary) : Convert.ToString(aValue, CultureInfo.InvariantCulture);
        }

        private string Unescape(string aValue)
        {
            return Encoding.UTF8.GetString(UnescapeBytes(aValue));
        }

        /// <summary>
        /// Resolves the "\XX" hex escapes of a filter value (RFC 4515) into the bytes they stand for.
        /// </summary>
        private byte[] UnescapeBytes(string aValue)
        {
            byte[] lInput = Encoding.UTF8.GetBytes(aValue);
            var lOutput = new List<byte>(lInput.Length);
            for (int i = 0; i < lInput.Length; i++)
            {
                if (lInput[i] != '\\')
                {
                    lOutput.Add(lInput[i]);
                    continue;
                }
                if (i + 2 >= lInput.Length || !Uri.IsHexDigit((char)lInput[i + 1]) || !Uri.IsHexDigit((char)lInput[i + 2]))
                {
                    throw Invalid();
                }
                lOutput.Add(Convert.ToByte(Encoding.ASCII.GetString(lInput, i + 1, 2), 16));
                i += 2;
            }
            return lOutput.ToArray();
        }
    }
}
