/*
 * Extension helpers that read single attribute values from a directory SearchResult and escape
 * strings for LDAP search filters. GetValue returns the first value of a named property or null,
 * and the typed readers build on it, turning missing values into null or zero.
 */
using System;
using System.DirectoryServices;
using System.Text;

namespace Elravo.Server.Server
{
    internal static class LdapHelper
    {
        public static Object GetValue(this SearchResult aEntry, string aName)
        {
            try
            {
                if (aEntry.Properties.Contains(aName))
                {
                    // Only the first value of a multi-valued attribute is returned.
                    return aEntry.Properties[aName][0];
                }
                return null;
            }
            catch
            {
                // Any exception while reading is swallowed and treated as a missing attribute.
                return null;
            }
        }

        public static string GetString(this SearchResult aEntry, string aName)
        {
            Object lValue = aEntry.GetValue(aName);
            return lValue == null ? null : lValue.ToString();
        }

        public static string GetOctetString(this SearchResult aEntry, string aName)
        {
            // The cast throws if the attribute is present but is not a byte array.
            byte[] lValue = (byte[]) aEntry.GetValue(aName);

            if (lValue == null)
            {
                return null;
            }

            StringBuilder lResult = new StringBuilder();
            foreach (byte lByte in lValue)
            {
                // Each byte becomes two uppercase hex digits, so bytes 0x0A, 0xFF give "0AFF".
                lResult.AppendFormat("{0:X2}", lByte);
            }
            return lResult.ToString();
        }

        public static int GetInt(this SearchResult aEntry, string aName)
        {
            Object lValue = aEntry.GetValue(aName);
            // A missing attribute yields 0, the same as a stored zero.
            return lValue == null ? 0 : Convert.ToInt32(lValue);
        }

        public static string EscapeDistName(this string aDistName)
        {
            StringBuilder lEscaped = new StringBuilder(aDistName.Length * 10 / 3);

            foreach (char lCharacter in aDistName)
            {
                switch (lCharacter)
                {
                    case '\0':
                    case '(':
                    case ')':
                    case '*':
                    case '\\':
                        lEscaped.Append('\\');
                        // Each special character becomes a backslash plus its two-digit hex code,
                        // so '*' becomes \2A.
                        lEscaped.AppendFormat("{0:X2}", (int) lCharacter);
                        break;
                    default:
                        lEscaped.Append(lCharacter);
                        break;
                }
            }
            return lEscaped.ToString();
        }
    }
}
