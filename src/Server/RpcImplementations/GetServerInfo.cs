/*
 * Answers the client's server info request. It records the client version on the session and
 * refuses service when the database is closed or its schema version differs from the expected one.
 * Otherwise it returns the ServerInfo row, a property dictionary, optional update info and a
 * license overview. The presence of "CltVers" and "Ext" in the request decides how much is sent:
 * basic clients get a zeroed schema version, while advanced ones also get edition, host and
 * database statistics and update details. Compression is turned off for the reply, and the
 * MaintenanceMonitor is told a connect response is expected.
 */
using System;

using Elravo.Utils;
using Elravo.Comm;
using Elravo.Comm.Message;
using Elravo.Comm.Rpc;
using Elravo.Utils.Manifests;
using Elravo.Tools.VersionInfo;
using Elravo.Utils.StaticUtils;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Messages;
using Elravo.Server.Shared.Rows;
using Elravo.Tools.Licensing;

namespace Elravo.Server.Server.RpcImplementations
{
    public class GetServerInfoImpl : ServerRpcImplementation
    {
        #region Constructors ==========================================================================================

        public GetServerInfoImpl(RpcImplementation aOther)
            : base (aOther)
        {
        }

        public GetServerInfoImpl(RequestContext aContext)
            : base (aContext)
        {
        }

        #endregion

        #region Implementation of abstract methods ====================================================================

        protected override Elravo.Comm.Message.MessageBase DoWork()
        {
            ApplicationManifest lAppInfo = ApplicationManifest.Instance;

            GetServerInfoMessage lInMsg = mContext.CommandMessage as GetServerInfoMessage;
            if (lInMsg == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);
            }

            // A request without "CltVers" counts as basic and one with "Ext" as advanced; the two
            // flags are independent, so a request may carry neither.
            bool lIsBasicClientRequest = !lInMsg.Properties.ContainsKey ("CltVers");
            bool lIsAdvancedClientRequest = lInMsg.Properties.ContainsKey("Ext");
            Session.ClientVersion = lInMsg.Properties["CltVers", "0.0.0.0"];

            /* validate the database availability to prevent the flooding of surprise error messages on the client side */
            if (!Aws.Database.IsOpen)
            {
                throw new AbortProcessingException(RpcStatusCodes.ServerDbUnavailable);
            }
            ServerInfo lInfo = Aws.Database.FindRowByPrimaryKey<ServerInfo>(
                "ServerInfo", ServerInfo.ServerInfoGuid);

            if (lInfo.DbSchemaVersion != ServerInfo.CurrentDbSchemaVersion)
            {
                // This state/error is not expected and points to a server problem
                throw new AbortProcessingException(RpcStatusCodes.ServerFail);
            }

            // The schema check above ran on the real value, so zeroing here only changes what
            // basic clients are shown.
            if (lIsBasicClientRequest)
            {
                lInfo.DbSchemaVersion = 0;
            }
            mPayload.ContentFrags.Add(lInfo);

            AwsPropertyDictionary lProperties = new AwsPropertyDictionary();

            PropertyValue lGuidProp = Aws.Database.GetPropertyValue(ServerConsts.ServerGuidPropGuid, false);
            if (lGuidProp != null)
            {
                lProperties.Add(lGuidProp);
            }

            LicenseManifest lManifest = Aws.LicenseManifest;
            if (lManifest != null)
            {
                lProperties.Add(new PropertyValue("Licensee", lManifest.Licensee != null ? lManifest.Licensee.DisplayName : string.Empty));
                lProperties.Add(new PropertyValue("Key", lManifest.Key ?? string.Empty));
                // Without a product license, ExpDate is a tick value one below the current time.
                lProperties.Add(new PropertyValue("ExpDate", lManifest.ProductLicense != null ? lManifest.ProductLicense.Expiry : DateTime.Now.Ticks - 1));
                if (lIsAdvancedClientRequest)
                {
                    string lServerEdition = lManifest.Properties["ServerEdition", string.Empty];
                    lProperties.Add(new PropertyValue("SrvEdt", lServerEdition));
                }
            }

            lProperties.Add(new PropertyValue("MinVers", "2.4.0"));

            // The third argument is 3, or 4 for development builds, and the version is read from
            // the entry assembly's module file.
            lProperties.Add(new PropertyValue("SrvVers", FileUtils.GetVersionString(
                lAppInfo.EntryAssembly.ManifestModule.FullyQualifiedName, false,
                3 + (lAppInfo.IsDevelopment ? 1 : 0))));

            lProperties.Add(new PropertyValue("SvnAvail", Aws.InternalSvnAvailable));
            if (Aws.InternalSvnAvailable)
            {
                lProperties.Add(new PropertyValue("SvnUrl", Aws.InternalSvnUrl));
                lProperties.Add(new PropertyValue("SvnRealm", Aws.InternalSvnRealm));
            }

            // The session's public key is sent in Base64; Login decrypts the encrypted password of
            // AD accounts with the same session's private key.
            lProperties.Add(new PropertyValue("PubKey", Convert.ToBase64String(CryptoUtils.GetRawPublicKey(Session.SessionKeySet))));

            lProperties.Add(new PropertyValue("fmu", true));

            LicenseManifest lLManifest = Aws.LicenseManifest;
            // "ldap" is set only when a manifest exists, its product license is not expired and it
            // holds the LDAP connector license; otherwise the key is absent rather than false.
            if (lLManifest != null && !lLManifest.ProductLicense.IsExpired && lLManifest.HasLicense(LicenseGlobals.LDAPConnector))
            {
                lProperties.Add(new PropertyValue("ldap", true));
            }


            /* add forced settings, e.g. ip, ports etc. */
            AddClientSettings();

            /* add private infos for the administrators */
            if (lIsAdvancedClientRequest)
            {
                // The database statistics are read while holding the database lock; each Act and
                // Tot pair differs only in the boolean passed to CountEntries.
                lock (Aws.Database.GetLockObject())
                {
                    // IntPtr.Size is 8 in a 64-bit process, giving 64, otherwise 32.
                    lProperties.Add(new PropertyValue("SrvBits", IntPtr.Size == 8 ? 64 : 32));
                    lProperties.Add(new PropertyValue("DbPath", Aws.Database.DataBasePath));
                    lProperties.Add(new PropertyValue("DbSize", Aws.Database.GetDataBaseSize()));
                    lProperties.Add(new PropertyValue("ActPrj", Aws.Database.CountEntries("Projects", true)));
                    lProperties.Add(new PropertyValue("TotPrj", Aws.Database.CountEntries("Projects", false)));
                    lProperties.Add(new PropertyValue("ActUsers", Aws.Database.CountEntries("Users", true)));
                    lProperties.Add(new PropertyValue("TotUsers", Aws.Database.CountEntries("Users", false)));
                }

                // add update information, if any
                if (Aws.LatestVersionInfo != null)
                {
                    // Works on a clone and keeps only items for this product's Guid, walking
                    // backwards so RemoveAt does not skip the item after each removal; the clone
                    // is sent only if any item remains.
                    VersionInfo lAwsVersionInfo = Aws.LatestVersionInfo.Clone() as VersionInfo;
                    for (int i = lAwsVersionInfo.Items.Count - 1; i >= 0; --i)
                    {
                        if (lAwsVersionInfo.Items[i].ProductGuid != LicenseGlobals.AwsGuid)
                        {
                            lAwsVersionInfo.Items.RemoveAt(i);
                        }
                    }
                    if (lAwsVersionInfo.Items.Count > 0)
                    {
                        mPayload.ContentFrags.Add(lAwsVersionInfo);
                    }
                }
            }

            // Payload order is ServerInfo, then update info if any, then these properties, then
            // the component license info.
            mPayload.ContentFrags.Add(lProperties);

            LicenseOverview lLicenseInfo = new LicenseOverview(mContext);
            mPayload.ContentFrags.Add(lLicenseInfo.CreateCompInfo());

            AllowCompression = false;

            // signal the MaintenanceMonitor that the client expects a response
            Aws.MaintenanceMonitor.SendConnectMessage(mContext.SenderId);

            return null;
        }

        #endregion
    }
}
