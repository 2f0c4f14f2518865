/*
 * Tests the server's licence handling: licence service actions, the CAL overview, licence pushes,
 * server info fields, login checks and CAL checks on user updates. Each test gets a fresh
 * TestServer from the field initializer, which Dispose closes. The constructor captures Console
 * output into mLog, so WaitForLog can see messages that arrive after an RPC has already returned.
 * GrantLicenses returns the manifest that the server uses. Tests change its expiry or properties
 * in place and then watch the server react.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Elravo.Comm.Rpc;
using Elravo.Server.Server;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Messages;
using Elravo.Server.Shared.Rows;
using Elravo.Tools.Licensing;
using Elravo.Tools.ServiceDiscovery;
using Elravo.Utils.Qml;
using Xunit;

namespace AwsServer.Tests
{
    public class LicensingTests : IDisposable
    {
        private static readonly Guid Multi = LicenseGlobals.DraftMultiUserGuid;
        private static readonly Guid Floating = LicenseGlobals.DraftFloatingMultiUserGuid;
        private static readonly Guid Viewer = LicenseGlobals.DraftViewerGuid;

        /// <summary>
        /// Kept so Dispose can restore the console after the redirect.
        /// </summary>
        private readonly TextWriter mConsole = Console.Out;
        private readonly StringWriter mLog = new StringWriter();
        private readonly TestServer mServer = new TestServer();

        public LicensingTests()
        {
            // Wrapped in TextWriter.Synchronized because log lines are written while the test
            // thread reads mLog.
            Console.SetOut(TextWriter.Synchronized(mLog));
            // The discoverer is a process-wide instance, so it is started only by the first test
            // that finds none.
            if (ServiceDiscoverer.Instance == null)
            {
                // as AwsWorker.OnStart does in the program
                new ServiceDiscoverer().StartDiscovery(true);
            }
        }

        public void Dispose()
        {
            Console.SetOut(mConsole);
            mServer.Dispose();
        }

        private void WaitForLog(string aText)
        {
            // Polls up to 100 times, 50 ms apart, so about five seconds, then asserts. A message
            // that never arrives fails the test.
            for (int i = 0; i < 100 && !mLog.ToString().Contains(aText); i++)
            {
                Thread.Sleep(50);
            }
            Assert.Contains(aText, mLog.ToString());
        }

        private static Reply Licensing(TestClient aClient, LicenseAction aAction, string aKey)
        {
            return aClient.Call("LicensingAction", new LicensingActionMessage { Action = aAction, LicenseKey = aKey });
        }

        private static int[] Counts(QmlElementNode aOverview, Guid aCal)
        {
            // First throws if the overview has no element for this CAL. The result is [Purchased,
            // Used].
            var lLicense = aOverview.Elements.First(e => Guid.Parse(e.Attributes["Guid"]) == aCal);
            return new[] { int.Parse(lLicense.Element("Purchased").Attributes["Value"]), int.Parse(lLicense.Element("Used").Attributes["Value"]) };
        }

        private Reply UpdateUser(TestClient aAdmin, User aUser, string aLicenses, bool aCreate = false, bool aNoDowngrade = false)
        {
            // Changes the caller's User object before sending it.
            aUser.Licenses = aLicenses;
            return aAdmin.Call("UpdateUser", new UpdateUserMessage { User = aUser, CreateNew = aCreate, NoDowngradeAllowed = aNoDowngrade });
        }

        [Fact]
        public void ActivationIsRefusedByTheLicenceServiceAndTheServerStaysUnlicensed()
        {
            mServer.CreateUser("u1", Multi);
            using (var lAdmin = mServer.Login())
            {
                // The action is only accepted here. The licence service's answer shows up later,
                // and only in the log.
                Assert.Equal(RpcStatusCodes.NoError, Licensing(lAdmin, LicenseAction.Activate, "SOME-KEY").Status);
                WaitForLog("Licence activation refused by the licence service");
            }
            // After the refusal no manifest or version info is stored.
            Assert.Null(mServer.Aws.LicenseManifest);
            Assert.Null(mServer.Aws.LatestVersionInfo);
            using (var lClient = mServer.Connect())
            {
                Reply lInfo = lClient.GetServerInfo();
                Assert.Null(lInfo.Property("Key"));
                Assert.Null(lInfo.Property("Licensee"));
                // With no licence at all, even a known user with a CAL is refused.
                Assert.Equal(RpcStatusCodes.NoLicense, lClient.Login("u1", "u1").Status);
            }
        }

        [Fact]
        public void UpdateAndDeactivationNeedTheServersKey()
        {
            mServer.CreateUser("u1", Multi);
            using (var lAdmin = mServer.Login())
            {
                // Without a manifest there is no key to compare, so both actions give NoLicense.
                Assert.Equal(RpcStatusCodes.NoLicense, Licensing(lAdmin, LicenseAction.Update, "TEST-KEY").Status);
                Assert.Equal(RpcStatusCodes.NoLicense, Licensing(lAdmin, LicenseAction.Deactivate, "TEST-KEY").Status);

                LicenseManifest lManifest = mServer.GrantLicenses();
                // A key that differs from the manifest's key is rejected before any licence
                // service call.
                Assert.Equal(RpcStatusCodes.LicenseKeyMismatch, Licensing(lAdmin, LicenseAction.Update, "OTHER-KEY").Status);
                Assert.Equal(RpcStatusCodes.LicenseKeyMismatch, Licensing(lAdmin, LicenseAction.Deactivate, "OTHER-KEY").Status);

                // TEST-KEY is the key GrantLicenses puts into the manifest, as
                // ServerInfoCarriesTheLicenceFields confirms.
                Assert.Equal(RpcStatusCodes.NoError, Licensing(lAdmin, LicenseAction.Update, "TEST-KEY").Status);
                WaitForLog("Licence update refused by the licence service");
                Assert.Equal(RpcStatusCodes.NoError, Licensing(lAdmin, LicenseAction.Deactivate, "TEST-KEY").Status);
                WaitForLog("Licence deactivation refused by the licence service");
                // The refused update and deactivation leave the manifest object in place.
                Assert.Same(lManifest, mServer.Aws.LicenseManifest);

                using (var lUser = mServer.Login("u1", "u1"))
                {
                    // A user who is not an admin may not run licensing actions.
                    Assert.Equal(RpcStatusCodes.AccessDenied, Licensing(lUser, LicenseAction.Update, "TEST-KEY").Status);
                }
            }
        }

        [Fact]
        public void LicenseOverviewCountsAssignedAndLoggedInFloatingUsers()
        {
            // The counts are given in Multi, Floating, Viewer order, as the purchased values
            // asserted below show.
            mServer.GrantLicenses(3, 2, 4, LicenseGlobals.LDAPConnector);
            mServer.CreateUser("m1", Multi);
            mServer.CreateUser("m2", Multi);
            mServer.CreateUser("f1", Floating);
            mServer.CreateUser("f2", Floating);
            using (var lAdmin = mServer.Login())
            using (var lF1 = mServer.Login("f1", "f1"))
            {
                Reply lReply = lAdmin.Call("GetLicenseOverview");
                QmlElementNode lCals = lReply.Fragment("LicenseOverview");
                // Multi seats count as used once assigned: m1 and m2 give 2.
                Assert.Equal(new[] { 3, 2 }, Counts(lCals, Multi));
                // Floating seats count only logged-in users: f2 holds the CAL but is not logged
                // in, so only f1 counts.
                Assert.Equal(new[] { 2, 1 }, Counts(lCals, Floating));
                Assert.Equal(new[] { 4, 0 }, Counts(lCals, Viewer));
                QmlElementNode lComponent = lReply.Fragment("ComponentOverview").Elements.Single();
                Assert.Equal(LicenseGlobals.LDAPConnector, Guid.Parse(lComponent.Attributes["Guid"]));
                // A user who is not an admin gets InvalidState for the overview.
                Assert.Equal(RpcStatusCodes.InvalidState, lF1.Call("GetLicenseOverview").Status);
            }
        }

        [Fact]
        public void AdminLoginAndEachLoginPushTheLicenceInfo()
        {
            mServer.GrantLicenses(3, 2, 4);
            mServer.CreateUser("f1", Floating);
            using (var lAdmin = mServer.Login())
            {
                // Logging in as admin pushes the licence info on its own. No floating user is
                // logged in yet, so Used is 0.
                QmlElementNode lPush = lAdmin.WaitForPush("LicenseInfoMessage");
                Assert.Equal(new[] { 2, 0 }, Counts(lPush.Element("LicenseOverview"), Floating));
                Assert.NotNull(lPush.Element("ComponentOverview"));
                using (mServer.Login("f1", "f1"))
                {
                    // Skips pushes that still show 0 floating seats in use. The loop ends on the
                    // first push with a seat in use, or on null when no further push comes, which
                    // the assert then catches.
                    while ((lPush = lAdmin.WaitForPush("LicenseInfoMessage")) != null && Counts(lPush.Element("LicenseOverview"), Floating)[1] == 0)
                    {
                    }
                    Assert.NotNull(lPush);
                }
            }
        }

        [Fact]
        public void ServerInfoCarriesTheLicenceFields()
        {
            using (var lClient = mServer.Connect())
            {
                Reply lInfo = lClient.GetServerInfo();
                // Without a manifest, the licence fields are missing from the server info.
                Assert.Null(lInfo.Property("ExpDate"));
                Assert.Null(lInfo.Property("ldap"));

                LicenseManifest lManifest = mServer.GrantLicenses(1, 1, 1, LicenseGlobals.LDAPConnector);
                // The change is visible to the server because it holds this same manifest object.
                lManifest.Properties["ServerEdition"] = "Enterprise";
                var lMessage = new GetServerInfoMessage();
                lMessage.Properties["CltVers"] = "2.4.0";
                lMessage.Properties["Ext"] = "1";
                lInfo = lClient.Call("GetServerInfo", lMessage);
                Assert.Equal("Test Licensee", lInfo.Property("Licensee").Attributes["ValueText"]);
                Assert.Equal("TEST-KEY", lInfo.Property("Key").Attributes["ValueText"]);
                // ExpDate is the expiry in ticks, written as a decimal string.
                Assert.Equal(lManifest.ProductLicense.Expiry.ToString(), lInfo.Property("ExpDate").Attributes["ValueInteger"]);
                Assert.Equal("1", lInfo.Property("ldap").Attributes["ValueInteger"]);
                // The edition is reported in answer to this message with the client properties.
                // The plain GetServerInfo after it leaves it out.
                Assert.Equal("Enterprise", lInfo.Property("SrvEdt").Attributes["ValueText"]);
                Assert.Null(lClient.GetServerInfo().Property("SrvEdt"));

                // Setting the expiry to yesterday drops the ldap component from the server info.
                lManifest.ProductLicense.Expiry = DateTime.UtcNow.AddDays(-1).Ticks;
                Assert.Null(lClient.GetServerInfo().Property("ldap"));
            }
        }

        [Fact]
        public void LoginChecksManifestCalsAndFloatingSeats()
        {
            mServer.CreateUser("none");
            mServer.CreateUser("m1", Multi);
            mServer.CreateUser("m2", Multi);
            mServer.CreateUser("f1", Floating);
            mServer.CreateUser("f2", Floating);
            using (var lClient = mServer.Connect())
            {
                Assert.Equal(RpcStatusCodes.NoLicense, lClient.Login("m1", "m1").Status);
                // An unknown user also gets NoLicense, so the licence check comes before the user
                // lookup.
                Assert.Equal(RpcStatusCodes.NoLicense, lClient.Login("nobody", "x").Status);

                LicenseManifest lManifest = mServer.GrantLicenses(2, 1, 1);
                Assert.Equal(RpcStatusCodes.NoCAL, lClient.Login("none", "none").Status);
                // The API login sends a salted password hash and sets AsApiUser. It is refused
                // until the ElravoApi component is licensed.
                var lApi = new LoginMessage { UserName = "m1", PasswordHash = AwsUtils.GetPasswordHash("m1", "m1", lClient.Salt, true), MachineName = "M", AsApiUser = true };
                Assert.Equal(RpcStatusCodes.NoApiLicense, lClient.Call("Login", lApi).Status);
                // With the manifest expired, a user with a valid CAL gets LicenseExpired.
                lManifest.ProductLicense.Expiry = DateTime.UtcNow.AddDays(-1).Ticks;
                Assert.Equal(RpcStatusCodes.LicenseExpired, lClient.Login("m1", "m1").Status);

                lManifest = mServer.GrantLicenses(1, 1, 1, LicenseGlobals.ElravoApi);
                Reply lReply = lClient.Login("m1", "m1");
                // Two users hold Multi CALs but only one is purchased, so the login is refused
                // with no Reason tag.
                Assert.Equal(RpcStatusCodes.Underlicensed, lReply.Status);
                Assert.Null(lReply.Tag("Reason"));
                mServer.GrantLicenses(2, 1, 1, LicenseGlobals.ElravoApi);
                lReply = lClient.Call("Login", lApi);
                Assert.Equal(RpcStatusCodes.NoError, lReply.Status);
                Assert.NotNull(lReply.Property("ClientId"));
            }
            using (var lF1 = mServer.Login("f1", "f1"))
            using (var lF2 = mServer.Connect())
            {
                // f1 holds the only floating seat, so f2 is refused with the reason rc_fmu until
                // f1 logs out.
                Reply lReply = lF2.Login("f2", "f2");
                Assert.Equal(RpcStatusCodes.Underlicensed, lReply.Status);
                Assert.Equal("rc_fmu", lReply.Tag("Reason"));
                lF1.Call("Logout");
                Assert.Equal(RpcStatusCodes.NoError, lF2.Login("f2", "f2").Status);
            }
        }

        [Fact]
        public void UpdateUserNeedsAFreeCalAndDowngradesProjectRights()
        {
            mServer.GrantLicenses(2, 1, 1);
            User lMember = mServer.CreateUser("member", Multi);
            using (var lAdmin = mServer.Login())
            using (var lMemberClient = mServer.Login("member", "member"))
            {
                // This uses the second of the two Multi CALs, so the next creation must fail with
                // rc_nmul.
                Reply lReply = UpdateUser(lAdmin, new User { LoginName = "second", DisplayName = "second", Password = "second", Active = true }, Multi.ToString(), true);
                Assert.Equal(RpcStatusCodes.NoError, lReply.Status);
                lReply = UpdateUser(lAdmin, new User { LoginName = "third", DisplayName = "third", Password = "third", Active = true }, Multi.ToString(), true);
                Assert.Equal(RpcStatusCodes.CantCreateUser, lReply.Status);
                Assert.Equal("rc_nmul", lReply.Tag("Reason"));

                var lProject = new Project { DisplayName = "Tower", Active = true };
                // As asserted below, the user who creates the project gets Admin rights on it.
                Assert.Equal(RpcStatusCodes.NoError, lMemberClient.Call("UpdateProject", new UpdateProjectMessage { Project = lProject, CreateNew = true }).Status);

                // The user is read again from the database before each update. NoDowngradeAllowed
                // makes the server report the needed downgrade, with rights left at Admin.
                lReply = UpdateUser(lAdmin, mServer.Aws.Database.FindUser(lMember.Guid, true), Viewer.ToString(), false, true);
                Assert.Equal(RpcStatusCodes.DowngradeRequired, lReply.Status);
                Assert.Equal("DowngradeRequired", lReply.Fragment("ActionLogInfos").Elements.Single().Attributes["Action"]);
                Assert.Equal(RightLevel.Admin, mServer.Aws.Database.FindPrimaryRightsForUser(lMember).Single().RightLevel);

                // Without the flag, the change to a viewer CAL lowers the project rights to
                // ReadOnly and logs the project name. The reply's overview shows one Multi CAL
                // freed: [2, 1].
                lReply = UpdateUser(lAdmin, mServer.Aws.Database.FindUser(lMember.Guid, true), Viewer.ToString());
                Assert.Equal(RpcStatusCodes.NoError, lReply.Status);
                QmlElementNode lLog = lReply.Fragment("ActionLogInfos").Elements.Single();
                Assert.Equal("Downgraded", lLog.Attributes["Action"]);
                Assert.Equal("Tower", lLog.Attributes["Project"]);
                Assert.Equal(RightLevel.ReadOnly, mServer.Aws.Database.FindPrimaryRightsForUser(lMember).Single().RightLevel);
                Assert.Equal(new[] { 2, 1 }, Counts(lReply.Fragment("LicenseOverview"), Multi));
            }
        }
    }
}
