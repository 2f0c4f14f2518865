using System;
using System.Collections.Generic;
using Elravo.Server.Shared.Rows;
using Elravo.Tools.Licensing;
using Elravo.Utils.StaticUtils;

namespace Elravo.Server.Server
{
    public static class AwsUtils
    {
        /// <summary>
        /// The login hash a client sends: SHA-256 (lower-case hex) of the UTF-8 text
        /// "loginname:storedpassword:salt", login name and stored password in lower case;
        /// without salt when aSalted is false.
        /// </summary>
        public static string GetPasswordHash(string aLoginName, string aStoredPassword, string aSalt, bool aSalted)
        {
            // Null inputs count as empty text, and only the name and stored password are
            // lower-cased. For example, ("Bob", "ABC", "s1") hashes the text "bob:abc:s1".
            string lText = (aLoginName ?? string.Empty).ToLowerInvariant() + ":" + (aStoredPassword ?? string.Empty).ToLowerInvariant();
            if (aSalted)
            {
                lText += ":" + aSalt;
            }
            return CryptoUtils.GetHashAsString(HashType.Sha256, lText);
        }

        /// <summary>
        /// The licence Guids of User.Licenses (see User.SetLicenseGuids).
        /// </summary>
        public static List<Guid> GetGuidsFromString(string aLicenses)
        {
            var lResult = new List<Guid>();
            // Both ';' and ',' separate entries. Blank, unparsable and repeated parts are skipped,
            // and first-seen order is kept.
            foreach (string lPart in (aLicenses ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Guid lGuid;
                if (Guid.TryParse(lPart.Trim(), out lGuid) && !lResult.Contains(lGuid))
                {
                    lResult.Add(lGuid);
                }
            }
            return lResult;
        }

        /// <summary>
        /// The highest project right the licences allow: viewer → ReadOnly, (floating) multi-user → Admin, none → NoAccess.
        /// </summary>
        public static RightLevel GetMaximumRightLevelForLicenses(string aLicenses)
        {
            RightLevel lResult = RightLevel.NoAccess;
            foreach (Guid lLicense in GetGuidsFromString(aLicenses))
            {
                // A multi-user licence returns Admin at once. A viewer licence only raises the
                // result to ReadOnly and never lowers an earlier result.
                if (lLicense == LicenseGlobals.DraftMultiUserGuid || lLicense == LicenseGlobals.DraftFloatingMultiUserGuid)
                {
                    return RightLevel.Admin;
                }
                if (lLicense == LicenseGlobals.DraftViewerGuid)
                {
                    lResult = RightLevel.ReadOnly;
                }
            }
            return lResult;
        }
    }
}
