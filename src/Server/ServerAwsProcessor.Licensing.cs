using System;
using Elravo.Comm;
using Elravo.Comm.Rpc;
using Elravo.Server.Shared.Messages;
using Elravo.Services.Licensing;
using Elravo.Tools.Licensing;
using Elravo.Tools.ServiceDiscovery;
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

        /// <summary>
        /// Lock object for licence work, set once in the constructor.
        /// </summary>
        public object LicenseLock { get; private set; }

        /// <summary>
        /// The number of licences of that kind the manifest grants.
        /// </summary>
        public int GetCurrentNumberOfLicenses(Guid aLicenseGuid)
        {
            // Read once into a local so that a manifest replaced meanwhile cannot change between
            // the null check and the loop.
            LicenseManifest lManifest = LicenseManifest;
            if (lManifest == null)
            {
                return 0;
            }
            int lCount = 0;
            // Entries with the same Id add up: entries of 5 and 3 give 8.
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
        /// Assigned users; for the floating CAL the logged-in sessions holding it (not those leaving: Logout).
        /// </summary>
        public int GetNumberOfUsedLicenses(Guid aLicenseGuid)
        {
            // Assigned CALs are counted in the database. The floating one is counted from the live
            // sessions.
            if (aLicenseGuid != LicenseGlobals.DraftFloatingMultiUserGuid)
            {
                return Database.CountLicenses(aLicenseGuid);
            }
            // Only Active sessions whose user's licence list holds the Guid count.
            // GetSessions(true) has already dropped the unauthenticated and Leaving ones.
            return GetSessions(true).FindAll(s => s.State == SessionState.Active && s.User != null
                                                  && AwsUtils.GetGuidsFromString(s.User.Licenses).Contains(aLicenseGuid)).Count;
        }

        public bool LicenseAvailable(Guid aLicenseGuid)
        {
            // Strictly below: 4 used of 5 granted is available, 5 of 5 is not. Without a manifest
            // 0 are granted, so none is available.
            return GetNumberOfUsedLicenses(aLicenseGuid) < GetCurrentNumberOfLicenses(aLicenseGuid);
        }

        /// <summary>
        /// Whether the counts stay valid with the user who is logging in: an assigned CAL already counts that
        /// user (used &lt;= granted); a floating CAL counts only the sessions logged in so far, so one seat must be free.
        /// </summary>
        public bool LicenseCountsValid(Guid aLicenseGuid)
        {
            if (aLicenseGuid == LicenseGlobals.DraftFloatingMultiUserGuid)
            {
                return LicenseAvailable(aLicenseGuid);
            }
            // With 5 granted, 5 assigned passes and 6 fails.
            return GetNumberOfUsedLicenses(aLicenseGuid) <= GetCurrentNumberOfLicenses(aLicenseGuid);
        }

        private LicenseInfoMessage CreateLicenseInfo()
        {
            // The context has no session and no message, and the connection id is -1.
            var lOverview = new LicenseOverview(new RequestContext(this, null, null, -1));
            return new LicenseInfoMessage(this) { LicenseOverview = lOverview.CreateCalInfo(), ComponentOverview = lOverview.CreateCompInfo() };
        }

        public void PushLicenseInfo(int[] aConnectionIds)
        {
            // Only the given connections receive it.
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
            AskLicenseService("activation", lService => lService.Activate(aLicenseKey));
        }

        public void UpdateLicense(string aLicenseKey)
        {
            AskLicenseService("update", lService => lService.Update(aLicenseKey));
        }

        public void DeactivateLicense(string aLicenseKey)
        {
            AskLicenseService("deactivation", lService => lService.Deactivate(aLicenseKey));
        }

        /// <summary>
        /// Sends a request to the licence service that the ServiceDiscoverer located. Its answer is the refusal:
        /// it is logged and the server keeps the licence it had.
        /// </summary>
        private void AskLicenseService(string aAction, Func<LicenseService, string> aRequest)
        {
            // Instance may be null. A missing discoverer and a missing service end in the same
            // warning, with no request sent.
            ServiceDiscoverer lDiscoverer = ServiceDiscoverer.Instance;
            LicenseService lService = lDiscoverer != null ? lDiscoverer.LicenseService : null;
            if (lService == null)
            {
                Logger.Warning("Licence {0}: the licence service was not located", aAction);
                return;
            }
            // The request runs inside the logging call, so it is made only once a service was
            // located.
            Logger.Warning("Licence {0} refused by the licence service: {1}", aAction, aRequest(lService));
        }
    }
}
