// Stand-in for Active Directory / System.DirectoryServices: the directory is read from an LDIF file
// named by the environment variable ELRAVO_LDAP_LDIF (no Active Directory can be had on this Linux host).

using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    /// <summary>
    /// A path into the directory ("LDAP://server/DC=example,DC=com") plus the credentials to bind with.
    /// Every bind reads the LDIF file anew, so edits to it are seen at once.
    /// </summary>
    public class DirectoryEntry
    {
        private readonly string mPath;
        private readonly string mUserName;
        private readonly string mPassword;

        public DirectoryEntry(string aPath)
            : this(aPath, null, null)
        {
        }

        public DirectoryEntry(string aPath, string aUserName, string aPassword)
        {
            mPath = aPath;
            mUserName = aUserName;
            mPassword = aPassword;
        }

        /// <summary>
        /// Binds: throws when the credentials are wrong or the path's DN is not in the directory.
        /// </summary>
        public object NativeObject
        {
            get
            {
                Bind();
                return this;
            }
        }

        public void Close()
        {
            // Nothing is held open: each bind reads the LDIF file anew.
        }

        /// <summary>
        /// The base DN of the path: the part after the host ("" for the root).
        /// </summary>
        internal string BaseDn
        {
            get
            {
                int lScheme = mPath == null ? -1 : mPath.IndexOf("://", StringComparison.Ordinal);
                string lSchemeName = lScheme < 0 ? string.Empty : mPath.Substring(0, lScheme).ToUpperInvariant();
                if (lSchemeName != "LDAP" && lSchemeName != "LDAPS" && lSchemeName != "GC")
                {
                    throw new COMException("Unknown error (0x80005000)", unchecked((int)0x80005000));
                }

                string lRest = mPath.Substring(lScheme + 3);
                int lSlash = lRest.IndexOf('/');
                if (lSlash >= 0)
                {
                    return lRest.Substring(lSlash + 1).Trim();
                }

                // "LDAP://DC=example,DC=com" (no server) or "LDAP://server" (no DN)
                return lRest.Contains('=') ? lRest.Trim() : string.Empty;
            }
        }

        internal LdifDirectory Bind()
        {
            string lBaseDn = BaseDn;
            LdifDirectory lDirectory = LdifDirectory.Load();
            lDirectory.CheckCredentials(mUserName, mPassword);

            if (lBaseDn.Length > 0 && lDirectory.FindEntry(lBaseDn) == null)
            {
                throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
            }
            return lDirectory;
        }
    }
}
