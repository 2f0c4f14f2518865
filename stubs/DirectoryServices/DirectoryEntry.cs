// Stand-in for Active Directory / System.DirectoryServices: the directory is read from an LDIF file
// named by the environment variable ELRAVO_LDAP_LDIF (no Active Directory can be had on this Linux host).

using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    /// <summary>
    /// A path into the directory ("LDAP://server/DC=example,DC=com") plus the credentials to bind with.
    /// </summary>
    public class DirectoryEntry : IDisposable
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
                // Returns this entry; the real class returns the underlying ADSI COM object.
                return this;
            }
        }

        public void Close()
        {
            // nothing is held open: each bind reads the LDIF file anew
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// The DN after the host ("" for none).
        /// </summary>
        internal string BaseDn
        {
            get
            {
                string lRest = mPath.Substring(mPath.IndexOf("://", StringComparison.Ordinal) + 3);
                int lSlash = lRest.IndexOf('/');
                return lSlash < 0 ? string.Empty : lRest.Substring(lSlash + 1);
            }
        }

        internal LdifDirectory Bind()
        {
            LdifDirectory lDirectory = LdifDirectory.Load();
            lDirectory.CheckCredentials(mUserName, mPassword);
            if (BaseDn.Length > 0 && lDirectory.Find(BaseDn) == null)
            {
                throw new COMException("There is no such object on the server.");
            }
            return lDirectory;
        }
    }
}
