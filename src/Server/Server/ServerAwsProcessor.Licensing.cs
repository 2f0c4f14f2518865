using System;
using Elravo.Comm.Rpc;
using Elravo.Server.Shared.Messages;
using Elravo.Tools.Licensing;
using Elravo.Tools.VersionInfo;

namespace Elravo.Server.Server
{
    public partial class ServerAwsProcessor
    {
        /// <summary>
        /// The licence of this server, as the vendor's licence service issued it; null while unlicensed.
        /// </summary>
        public LicenseManifest LicenseManifest { get; internal set; }

        /// <summary>
        /// The latest product versions the vendor's service reported alongside the licence.
        /// </summary>
        public VersionInfo LatestVersionInfo { get; internal set; }

        public object LicenseLock { get; private set; }

        /// <summary>
        /// The number of licences of that kind the manifest grants.
        /// </summary>
        public int GetCurrentNumberOfLicenses(Guid aLicenseGuid)
        {
            LicenseManifest lManifest = LicenseManifest;
            if (lManifest == null)
            {
                return 0;
            }
            int lCount = 0;
            foreach (var lLicense in lManifest.Licenses)
            {
                if (lLicense.Id == aLicenseGuid)
                {
                    lCount += lLicense.Count;
                }
            }
            return lCount;
        }

        /// <summary>
        /// Assigned users; for the floating CAL the logged-in users holding it.
        /// </summary>
        public int GetNumberOfUsedLicenses(Guid aLicenseGuid)
        {
            if (aLicenseGuid != LicenseGlobals.DraftFloatingMultiUserGuid)
            {
                return Database.CountLicenses(aLicenseGuid);
            }
            return GetSessions(true).FindAll(s => s.User != null && AwsUtils.GetGuidsFromString(s.User.Licenses).Contains(aLicenseGuid)).Count;
        }

        public bool LicenseAvailable(Guid aLicenseGuid)
        {
            return GetNumberOfUsedLicenses(aLicenseGuid) < GetCurrentNumberOfLicenses(aLicenseGuid);
        }

        public bool LicenseCountsValid(Guid aLicenseGuid)
        {
            return GetNumberOfUsedLicenses(aLicenseGuid) <= GetCurrentNumberOfLicenses(aLicenseGuid);
        }

        private LicenseInfoMessage CreateLicenseInfo()
        {
            var lOverview = new LicenseOverview(new RequestContext(this, null, null, -1));
            return new LicenseInfoMessage(this) { LicenseOverview = lOverview.CreateCalInfo(), ComponentOverview = lOverview.CreateCompInfo() };
        }

        public void PushLicenseInfo(int[] aConnectionIds)
        {
            MessageSender.BroadcastMessage(CreateLicenseInfo(), new System.Collections.Generic.List<int>(aConnectionIds));
        }

        /// <summary>
        /// Tells every logged-in client the licence counts, after logins and logouts changed the floating ones.
        /// </summary>
        public void BroadcastFloatingLicenseInfo()
        {
            PostToSessions(CreateLicenseInfo(), GetSessions(true));
        }

        public void ActivateLicense(string aLicenseKey)
        {
            Logger.Warning("Licence activation: the licence service is not available");
        }

        public void UpdateLicense(string aLicenseKey)
        {
            Logger.Warning("Licence update: the licence service is not available");
        }

        public void DeactivateLicense(string aLicenseKey)
        {
            Logger.Warning("Licence deactivation: the licence service is not available");
        }
    }
}
