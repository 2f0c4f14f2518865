/*
 * Represents a user account row plus two calculated values: whether the user is online and a
 * semicolon-joined list of the user's licence Guids. The licence checks work on that joined string
 * only, so SetLicenseGuids, or whatever fills the calculated Licenses column, must run before
 * HasWriteLicense or HasValidLicenses gives a meaningful answer. A per-instance visibility mode,
 * set through SetPropertyVisibility, decides in IsHidden whether the Password column is withheld.
 */
using System;
using System.Collections.Generic;
using Elravo.Tools.Licensing;

namespace Elravo.Server.Shared.Rows
{
    public class User : Row<User>
    {
        public enum UserVisibilityMode
        {
            SendByServer,
            IsOwner,
            FilterForClient
        }

        /// <summary>
        /// The built-in server administrator.
        /// </summary>
        public static readonly Guid ServerAdminGuid = new Guid("{19774E60-1D26-4c8e-9011-10C90DEB32BA}");

        /// <summary>
        /// Null until SetPropertyVisibility is called; while null, IsHidden hides nothing.
        /// </summary>
        private UserVisibilityMode? mVisibility;

        public string LoginName { get; set; }
        public string DisplayName { get; set; }
        public string Password { get; set; }
        public string EMail { get; set; }
        public bool Active { get; set; }
        public AccountType AccountType { get; set; }
        public string ExternalReference { get; set; }
        public int Id { get; set; }
        public DateTime CreationTimestamp { get; set; }
        public bool CanChangePassword { get; set; }
        public bool MustChangePassword { get; set; }
        public DateTime LastLoginTimestamp { get; set; }

        /// <summary>
        /// Calculated: filled when read, never written.
        /// </summary>
        [Calculated]
        public bool IsOnline { get; set; }

        /// <summary>
        /// The licence (CAL) Guids of the user, separated by ';'.
        /// </summary>
        [Calculated]
        public string Licenses { get; set; }

        public static PropertyInfoEx LoginNameProperty { get { return Properties["LoginName"]; } }
        public static PropertyInfoEx DisplayNameProperty { get { return Properties["DisplayName"]; } }
        public static PropertyInfoEx PasswordProperty { get { return Properties["Password"]; } }
        public static PropertyInfoEx EMailProperty { get { return Properties["EMail"]; } }
        public static PropertyInfoEx ActiveProperty { get { return Properties["Active"]; } }
        public static PropertyInfoEx AccountTypeProperty { get { return Properties["AccountType"]; } }
        public static PropertyInfoEx ExternalReferenceProperty { get { return Properties["ExternalReference"]; } }
        public static PropertyInfoEx CanChangePasswordProperty { get { return Properties["CanChangePassword"]; } }
        public static PropertyInfoEx MustChangePasswordProperty { get { return Properties["MustChangePassword"]; } }
        public static PropertyInfoEx LastLoginTimestampProperty { get { return Properties["LastLoginTimestamp"]; } }

        public bool IsServerAdmin()
        {
            // Identifies the built-in administrator purely by its fixed Guid, regardless of login
            // name or account type.
            return Guid == ServerAdminGuid;
        }

        /// <summary>
        /// True when one of the user's CALs allows to work on (and create) projects.
        /// </summary>
        public bool HasWriteLicense()
        {
            // Does a case-insensitive substring search for either multi-user CAL Guid inside the
            // joined list, without splitting it on ';'. A null or empty list returns false before
            // any search.
            return !string.IsNullOrEmpty(Licenses)
                   && (Licenses.IndexOf(LicenseGlobals.DraftMultiUserGuid.ToString(), StringComparison.OrdinalIgnoreCase) >= 0
                       || Licenses.IndexOf(LicenseGlobals.DraftFloatingMultiUserGuid.ToString(), StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public bool HasValidLicenses()
        {
            // Any non-empty list counts, whatever Guids it holds.
            return !string.IsNullOrEmpty(Licenses);
        }

        public void SetLicenseGuids(IEnumerable<Guid> aLicenses)
        {
            // For example, two Guids give "g1;g2" in lowercase hyphenated form. An empty sequence
            // gives "", which HasValidLicenses then reports as false.
            Licenses = string.Join(";", aLicenses);
        }

        public void SetPropertyVisibility(UserVisibilityMode aMode)
        {
            mVisibility = aMode;
        }

        /// <summary>
        /// The stored password hash is not sent to clients, but to the owner at login.
        /// </summary>
        internal bool IsHidden(string aPropertyName)
        {
            // Only the exact, case-sensitive name "Password" can be hidden, and only when a mode
            // is set other than IsOwner: SendByServer and FilterForClient both hide it.
            return aPropertyName == "Password" && mVisibility.HasValue && mVisibility != UserVisibilityMode.IsOwner;
        }

        public override string ToString()
        {
            // Falls back to LoginName only when DisplayName is null. An empty DisplayName is
            // returned as it is.
            return DisplayName ?? LoginName;
        }
    }
}
