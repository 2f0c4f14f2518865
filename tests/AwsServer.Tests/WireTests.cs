/*
 * Checks the server's session-level RPCs against a TestServer. Covered are server info for basic
 * and extended clients, ServerAdmin login and logout, user administration, licence counts, the
 * debug switch, rights checks, server-to-client requests, broadcasts and disconnects. Each test
 * owns its server in a using block, so no state carries over between tests. lServer.Login()
 * without arguments yields a ServerAdmin session, as the DebugInfo test shows. One test runs
 * RpcImplementation subclasses directly, with no server, to see how a nested implementation's
 * payload, error tags and abort reach the outer reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Elravo.Comm.Message;
using Elravo.Comm.Message.Headers;
using Elravo.Comm.Rpc;
using Elravo.Server.Server;
using Elravo.Server.Shared.Messages;
using Elravo.Server.Shared.Qml;
using Elravo.Server.Shared.Rows;
using Elravo.Tools.Licensing;
using Elravo.Utils.Qml;
using Xunit;

namespace AwsServer.Tests
{
    public class WireTests
    {
        /// <summary>
        /// The licence Guid as text, because replies carry Guids as attribute strings.
        /// </summary>
        private static readonly string sMultiUser = LicenseGlobals.DraftMultiUserGuid.ToString();

        /// <summary>
        /// Properties carry either ValueText or ValueInteger; text wins, and a missing property
        /// yields null rather than throwing.
        /// </summary>
        private static string Value(Reply aReply, string aName)
        {
            QmlElementNode lProperty = aReply.Property(aName);
            return lProperty == null ? null : lProperty.Attributes["ValueText"] ?? lProperty.Attributes["ValueInteger"];
        }

        /// <summary>
        /// Reads one counter, such as Purchased or Used, of the multi-user licence entry; First
        /// throws if the overview has no such entry.
        /// </summary>
        private static string MultiUserCount(Reply aReply, string aCount)
        {
            QmlElementNode lLicense = aReply.Fragment("LicenseOverview").Elements.First(l => l.Attributes["Guid"] == sMultiUser);
            return lLicense.Element(aCount).Attributes["Value"];
        }

        /// <summary>
        /// Waits only for ClientNotifyEventMessage pushes, discarding other event types. A zero
        /// timeout checks for a push already waiting, and null means none matched in time.
        /// </summary>
        private static QmlElementNode WaitForEvent(TestClient aClient, string aEventType, int aTimeoutMs = 5000)
        {
            QmlElementNode lPush;
            while ((lPush = aClient.WaitForPush("ClientNotifyEventMessage", aTimeoutMs)) != null && lPush.Attributes["EventType"] != aEventType)
            {
            }
            return lPush;
        }

        /// <summary>
        /// Wraps a user Guid in the GuidReferenceMessage that the user-administration RPCs take.
        /// </summary>
        private static Reply Call(TestClient aClient, string aRpc, Guid aUser)
        {
            return aClient.Call(aRpc, new GuidReferenceMessage { GuidRef = aUser });
        }

        [Fact]
        public void GetServerInfoAnswersBasicAndAdvancedClients()
        {
            using (var lServer = new TestServer())
            {
                // Connect gives a client with no login; GetServerInfo needs none.
                TestClient lClient = lServer.Connect();
                Reply lInfo = lClient.GetServerInfo();
                Assert.Equal(RpcStatusCodes.NoError, lInfo.Status);
                // A basic client gets the schema version, the minimum client version, the server
                // version and a 2048-bit RSA key in SubjectPublicKeyInfo form, but no database
                // path and no components.
                Assert.Equal("19", lInfo.Fragment("ServerInfo").Attributes["DbSchemaVersion"]);
                Assert.Equal("2.4.0", Value(lInfo, "MinVers"));
                Assert.False(string.IsNullOrEmpty(Value(lInfo, "SrvVers")));
                Assert.Equal("0", Value(lInfo, "SvnAvail"));
                Assert.Equal("1", Value(lInfo, "fmu"));
                using (RSA lKey = RSA.Create())
                {
                    lKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Value(lInfo, "PubKey")), out _);
                    Assert.Equal(2048, lKey.KeySize);
                }
                Assert.Null(lInfo.Property("DbPath"));
                Assert.Empty(lInfo.Fragment("ComponentOverview").Elements);

                // Called with null, the reply reports schema version 0.
                Assert.Equal("0", lClient.GetServerInfo(null).Fragment("ServerInfo").Attributes["DbSchemaVersion"]);

                Guid lComponent = Guid.NewGuid();
                lServer.GrantLicenses(1, 1, 1, lComponent);
                // The extended form, chosen by the CltVers and Ext properties, adds database path,
                // bitness, size, project and user counts and licensee. No user was created by the
                // test, yet one is counted.
                var lMessage = new GetServerInfoMessage();
                lMessage.Properties["CltVers"] = "2.4.0";
                lMessage.Properties["Ext"] = "1";
                Reply lAdvanced = lClient.Call("GetServerInfo", lMessage);
                Assert.Equal("19", lAdvanced.Fragment("ServerInfo").Attributes["DbSchemaVersion"]);
                Assert.Equal(lServer.DataPath, Value(lAdvanced, "DbPath"));
                Assert.Equal("64", Value(lAdvanced, "SrvBits"));
                Assert.True(long.Parse(Value(lAdvanced, "DbSize")) > 0);
                Assert.Equal(new[] { "0", "0", "1", "1" }, new[] { "ActPrj", "TotPrj", "ActUsers", "TotUsers" }.Select(n => Value(lAdvanced, n)));
                Assert.Equal("Test Licensee", Value(lAdvanced, "Licensee"));
                // The component Guid passed to GrantLicenses shows up in the component overview.
                Assert.Equal(lComponent.ToString(), lAdvanced.Fragment("ComponentOverview").Element("License").Attributes["Guid"]);

                // With the database closed, the same request answers ServerDbUnavailable.
                lServer.Aws.Database.Close();
                Assert.Equal(RpcStatusCodes.ServerDbUnavailable, lClient.GetServerInfo().Status);
            }
        }

        [Fact]
        public void ServerAdminLogsInAndOutAndTheOthersAreTold()
        {
            using (var lServer = new TestServer())
            {
                // A second ServerAdmin session under another machine name, used only to receive
                // UserJoined and UserLeft.
                TestClient lObserver = lServer.Login("ServerAdmin", TestServer.AdminPassword, "Observer");
                TestClient lClient = lServer.Connect();
                // After announcing version 2.3.8, below the MinVers 2.4.0 reported above, a
                // correct admin login is refused with AccessDenied. A fresh GetServerInfo then
                // lets the next login be judged on its password.
                lClient.GetServerInfo("2.3.8");
                Assert.Equal(RpcStatusCodes.AccessDenied, lClient.Login("ServerAdmin", TestServer.AdminPassword).Status);
                lClient.GetServerInfo();
                Assert.Equal(RpcStatusCodes.InvalidPassword, lClient.Login("ServerAdmin", "wrong").Status);

                Reply lLogin = lClient.Login("ServerAdmin", TestServer.AdminPassword);
                Assert.Equal(RpcStatusCodes.NoError, lLogin.Status);
                Assert.Equal(User.ServerAdminGuid.ToString(), lLogin.Fragment("User").Attributes["Guid"]);
                // A successful login is followed by a LicenseInfoMessage push listing three
                // licences, although none were granted yet.
                QmlElementNode lLicenseInfo = lClient.WaitForPush("LicenseInfoMessage");
                Assert.Equal(3, lLicenseInfo.Element("LicenseOverview").Elements.Count());
                Assert.NotNull(lLicenseInfo.Element("ComponentOverview"));
                Assert.Equal("ServerAdmin", WaitForEvent(lObserver, "UserJoined").Attributes["UserName"]);

                // Logout is announced to the observer and leaves only its session. The connection
                // returns to the logged-out state, where requests answer InvalidState.
                Assert.Equal(RpcStatusCodes.NoError, lClient.Call("Logout", new LogoutMessage()).Status);
                Assert.NotNull(WaitForEvent(lObserver, "UserLeft"));
                Assert.Single(lServer.Aws.GetSessions(true));
                Assert.Equal(RpcStatusCodes.InvalidState, lClient.Call("GetUserList").Status);

                // An unknown user gets NoLicense until licences exist, then UserNotFound; the same
                // connection can afterwards log in again.
                Assert.Equal(RpcStatusCodes.NoLicense, lClient.Login("Nobody", "x").Status);
                lServer.GrantLicenses();
                Assert.Equal(RpcStatusCodes.UserNotFound, lClient.Login("Nobody", "x").Status);
                Assert.Equal(RpcStatusCodes.NoError, lClient.Login("ServerAdmin", TestServer.AdminPassword).Status);
            }
        }

        [Fact]
        public void GetUserListFlagsTheUsersOnline()
        {
            using (var lServer = new TestServer())
            {
                lServer.GrantLicenses();
                lServer.CreateUser("Alice", LicenseGlobals.DraftMultiUserGuid);
                lServer.CreateUser("Bob", LicenseGlobals.DraftMultiUserGuid);
                lServer.Login("Alice", "Alice");
                // Alice has a session and Bob has none. Used is 2 because both hold the licence,
                // online or not.
                Reply lList = lServer.Login().Call("GetUserList");
                Dictionary<string, string> lOnline = lList.Fragment("Users").Elements.ToDictionary(u => u.Attributes["LoginName"], u => u.Attributes["IsOnline"]);
                Assert.Equal(new Dictionary<string, string> { { "Alice", "true" }, { "Bob", "false" } }, lOnline);
                Assert.Equal("2", MultiUserCount(lList, "Used"));
            }
        }

        [Fact]
        public void UpdateUserCreatesAndUpdatesUsers()
        {
            using (var lServer = new TestServer())
            {
                lServer.GrantLicenses();
                TestClient lAdmin = lServer.Login();
                // No login name is given; the reply shows Carol as login name.
                var lNew = new User { DisplayName = "Carol", Password = "Carol", Active = true, Licenses = sMultiUser };
                Reply lCreated = lAdmin.Call("UpdateUser", new UpdateUserMessage { User = lNew, CreateNew = true });
                Assert.Equal(RpcStatusCodes.NoError, lCreated.Status);
                Assert.Equal("Carol", lCreated.Fragment("User").Attributes["LoginName"]);
                Assert.Equal(sMultiUser, lCreated.Fragment("User").Attributes["Licenses"]);
                lServer.Login("Carol", "Carol");

                // Creating the same user again is refused with a Reason tag.
                Reply lTaken = lAdmin.Call("UpdateUser", new UpdateUserMessage { User = lNew, CreateNew = true });
                Assert.Equal(RpcStatusCodes.CantCreateUser, lTaken.Status);
                Assert.Equal("rc_uau", lTaken.Tag("Reason"));
                // The trigger makes every insert into UserLicenses fail, so creating a licensed
                // user answers DatabaseException; the trigger is left in place.
                lServer.Aws.Database.ExecuteBatch("CREATE TRIGGER Failing BEFORE INSERT ON UserLicenses BEGIN SELECT RAISE(ABORT, 'disk full'); END;");
                lTaken = lAdmin.Call("UpdateUser", new UpdateUserMessage { User = new User { DisplayName = "Erin", Active = true, Licenses = sMultiUser }, CreateNew = true });
                Assert.Equal(RpcStatusCodes.DatabaseException, lTaken.Status);

                var lGuid = new Guid(lCreated.Fragment("User").Attributes["Guid"]);
                var lChange = new User { Guid = lGuid, LoginName = "Caroline", DisplayName = "Caroline", EMail = "carol@example.org" };
                // An update by Guid changes login, display name and e-mail; IsOnline is true
                // because Carol logged in above.
                Reply lUpdated = lAdmin.Call("UpdateUser", new UpdateUserMessage { User = lChange });
                Assert.Equal(RpcStatusCodes.NoError, lUpdated.Status);
                Assert.Equal("true", lUpdated.Fragment("User").Attributes["IsOnline"]);
                User lStored = lServer.Aws.Database.FindUser(lGuid);
                Assert.Equal(new[] { "Caroline", "Caroline", "carol@example.org" }, new[] { lStored.LoginName, lStored.DisplayName, lStored.EMail });

                // Another user named Dave exists, so taking Dave as display name is refused, and
                // the stored login name is still Caroline.
                lServer.CreateUser("Dave");
                lUpdated = lAdmin.Call("UpdateUser", new UpdateUserMessage { User = new User { Guid = lGuid, LoginName = "Caroline", DisplayName = "Dave" } });
                Assert.Equal(RpcStatusCodes.CantUpdateUser, lUpdated.Status);
                Assert.Equal("rc_uau", lUpdated.Tag("Reason"));
                Assert.Equal("Caroline", lServer.Aws.Database.FindUser(lGuid).LoginName);
            }
        }

        [Fact]
        public void DeactivatedUserIsToldAndCanLogInOnlyAfterActivation()
        {
            using (var lServer = new TestServer())
            {
                lServer.GrantLicenses();
                User lDave = lServer.CreateUser("Dave", LicenseGlobals.DraftMultiUserGuid);
                TestClient lDaveClient = lServer.Login("Dave", "Dave");
                TestClient lAdmin = lServer.Login();
                // Deactivation is pushed to Dave's open session. A new login then answers
                // UserNotFound until activation lets the same connection log in.
                Assert.Equal(RpcStatusCodes.NoError, Call(lAdmin, "DeactivateUser", lDave.Guid).Status);
                Assert.NotNull(WaitForEvent(lDaveClient, "UserDeactivated"));
                TestClient lAgain = lServer.Connect();
                lAgain.GetServerInfo();
                Assert.Equal(RpcStatusCodes.UserNotFound, lAgain.Login("Dave", "Dave").Status);

                Assert.Equal(RpcStatusCodes.NoError, Call(lAdmin, "ActivateUser", lDave.Guid).Status);
                Assert.Equal(RpcStatusCodes.NoError, lAgain.Login("Dave", "Dave").Status);
            }
        }

        [Fact]
        public void DeleteUserRemovesTheUserAndItsLicence()
        {
            using (var lServer = new TestServer())
            {
                lServer.GrantLicenses();
                User lEve = lServer.CreateUser("Eve", LicenseGlobals.DraftMultiUserGuid);
                // The DeleteUser reply itself carries the licence overview, now counting 0 used.
                Reply lReply = Call(lServer.Login(), "DeleteUser", lEve.Guid);
                Assert.Equal(RpcStatusCodes.NoError, lReply.Status);
                Assert.Null(lServer.Aws.Database.FindUser("Eve", false));
                Assert.Equal("0", MultiUserCount(lReply, "Used"));
            }
        }

        [Fact]
        public void KickedUserIsTold()
        {
            using (var lServer = new TestServer())
            {
                lServer.GrantLicenses();
                User lFred = lServer.CreateUser("Fred", LicenseGlobals.DraftMultiUserGuid);
                TestClient lFredClient = lServer.Login("Fred", "Fred");
                // The kicked session receives UserLogoutKicked with the user's name.
                Assert.Equal(RpcStatusCodes.NoError, Call(lServer.Login(), "KickUser", lFred.Guid).Status);
                Assert.Equal("Fred", WaitForEvent(lFredClient, "UserLogoutKicked").Attributes["UserName"]);
            }
        }

        [Fact]
        public void ChangePasswordByTheAdminAndByTheUserItself()
        {
            using (var lServer = new TestServer())
            {
                lServer.GrantLicenses();
                User lGina = lServer.CreateUser("Gina", LicenseGlobals.DraftMultiUserGuid);
                TestClient lAdmin = lServer.Login();
                // The admin sets a password without sending the old one, and the stored user is
                // then flagged MustChangePassword.
                Assert.Equal(RpcStatusCodes.NoError, lAdmin.Call("ChangePassword", new ChangePasswordMessage { UserGuid = lGina.Guid.ToString(), NewPasswordHash = "gina2" }).Status);
                Assert.True(lServer.Aws.Database.FindUser(lGina.Guid).MustChangePassword);

                TestClient lClient = lServer.Login("Gina", "gina2");
                // A user changing his own password must send the old one hashed by
                // AwsUtils.GetPasswordHash over login name, password and the session's salt; a
                // wrong old password answers InvalidPassword.
                var lWrong = new ChangePasswordMessage { UserGuid = lGina.Guid.ToString(), OldPasswordHash = AwsUtils.GetPasswordHash("Gina", "wrong", lClient.Salt, true), NewPasswordHash = "gina3" };
                Assert.Equal(RpcStatusCodes.InvalidPassword, lClient.Call("ChangePassword", lWrong).Status);
                lWrong.OldPasswordHash = AwsUtils.GetPasswordHash("Gina", "gina2", lClient.Salt, true);
                Assert.Equal(RpcStatusCodes.NoError, lClient.Call("ChangePassword", lWrong).Status);
                // NewPasswordHash is stored exactly as sent.
                Assert.Equal("gina3", lServer.Aws.Database.FindUser(lGina.Guid).Password);
            }
        }

        [Fact]
        public void GetLicenseOverviewCountsPurchasedAndUsedLicences()
        {
            using (var lServer = new TestServer())
            {
                // GrantLicenses(3) shows as 3 purchased multi-user licences, and the one created
                // user as 1 used.
                lServer.GrantLicenses(3);
                lServer.CreateUser("Hal", LicenseGlobals.DraftMultiUserGuid);
                Reply lReply = lServer.Login().Call("GetLicenseOverview");
                Assert.Equal(new[] { "3", "1" }, new[] { MultiUserCount(lReply, "Purchased"), MultiUserCount(lReply, "Used") });
                Assert.NotNull(lReply.Fragment("ComponentOverview"));
            }
        }

        [Fact]
        public void DebugInfoOnlyWithItsSwitch()
        {
            using (var lServer = new TestServer())
            {
                // DebugInfo is refused unless the server is started with -awsd; with it, the
                // session list names ServerAdmin.
                Assert.Equal(RpcStatusCodes.AccessDenied, lServer.Login().Call("DebugInfo", new DebugMessage()).Status);
            }
            using (var lServer = new TestServer("-awsd"))
            {
                Reply lReply = lServer.Login().Call("DebugInfo", new DebugMessage());
                Assert.Equal("ServerAdmin", lReply.Fragment("Sessions").Element("Session").Attributes["User"]);
            }
        }

        [Fact]
        public void GetProjectListOfAFreshServerIsEmpty()
        {
            using (var lServer = new TestServer())
            {
                // Works with no licence granted and answers an empty Projects fragment.
                Reply lReply = lServer.Login().Call("GetProjectList", new GetProjectListMessage());
                Assert.Equal(RpcStatusCodes.NoError, lReply.Status);
                Assert.Empty(lReply.Fragment("Projects").Elements);
            }
        }

        [Fact]
        public void WithoutLicenceUserLoginAndProjectWorkAnswerNoLicense()
        {
            using (var lServer = new TestServer())
            {
                lServer.CreateUser("Ivy", LicenseGlobals.DraftMultiUserGuid);
                TestClient lClient = lServer.Connect();
                lClient.GetServerInfo();
                // Without licences even the admin gets NoLicense for project and lock requests,
                // rather than a not-found answer for the random project Guid.
                Assert.Equal(RpcStatusCodes.NoLicense, lClient.Login("Ivy", "Ivy").Status);
                TestClient lAdmin = lServer.Login();
                Assert.Equal(RpcStatusCodes.NoLicense, lAdmin.Call("OpenProject", new OpenProjectMessage { ProjectGuid = Guid.NewGuid() }).Status);
                Assert.Equal(RpcStatusCodes.NoLicense, lAdmin.Call("BeginPartitionLock", new BeginPartitionLockMessage { ProjectId = Guid.NewGuid() }).Status);
            }
        }

        [Fact]
        public void RequestsNeedALoginAndAdministrationNeedsTheAdmin()
        {
            using (var lServer = new TestServer())
            {
                // Before login every request answers InvalidState. A logged-in non-admin gets
                // AccessDenied for user administration, including the admin's password, which
                // stays unchanged.
                TestClient lAnonymous = lServer.Connect();
                Assert.Equal(RpcStatusCodes.InvalidState, lAnonymous.Call("GetUserList").Status);
                Assert.Equal(RpcStatusCodes.InvalidState, Call(lAnonymous, "DeleteUser", User.ServerAdminGuid).Status);

                lServer.GrantLicenses();
                User lJoe = lServer.CreateUser("Joe", LicenseGlobals.DraftMultiUserGuid);
                TestClient lClient = lServer.Login("Joe", "Joe");
                Assert.Equal(RpcStatusCodes.AccessDenied, lClient.Call("GetUserList").Status);
                Assert.Equal(RpcStatusCodes.AccessDenied, Call(lClient, "DeactivateUser", lJoe.Guid).Status);
                Assert.Equal(RpcStatusCodes.AccessDenied, lClient.Call("UpdateUser", new UpdateUserMessage { User = new User { Guid = User.ServerAdminGuid, LoginName = "ServerAdmin" } }).Status);
                Assert.Equal(RpcStatusCodes.AccessDenied, lClient.Call("ChangePassword", new ChangePasswordMessage { UserGuid = User.ServerAdminGuid.ToString(), NewPasswordHash = "x" }).Status);
                Assert.Equal(TestServer.AdminPassword, lServer.Aws.Database.FindUser(User.ServerAdminGuid).Password);
            }
        }

        /// <summary>
        /// Built from another implementation and run through IncludePayload. It adds a Nested
        /// element and a Reason tag, then aborts with ProjectNotFound when the request is a
        /// LogoutMessage.
        /// </summary>
        private class NestedImpl : RpcImplementation
        {
            public NestedImpl(RpcImplementation aOther) : base(aOther) { }

            protected override MessageBase DoWork()
            {
                mPayload.ContentFrags.Add(new QmlElementNode("Nested"));
                mEnvelope.ErrorTags["Reason"] = "nested";
                if (Context.CommandMessage is LogoutMessage)
                {
                    throw new AbortProcessingException(RpcStatusCodes.ProjectNotFound);
                }
                return null;
            }
        }

        /// <summary>
        /// Adds Outer, runs NestedImpl, then adds After; After is reached only if the nested run
        /// did not abort.
        /// </summary>
        private class OuterImpl : RpcImplementation
        {
            public OuterImpl(RequestContext aContext) : base(aContext) { }

            protected override MessageBase DoWork()
            {
                mPayload.ContentFrags.Add(new QmlElementNode("Outer"));
                new NestedImpl(this).IncludePayload();
                mPayload.ContentFrags.Add(new QmlElementNode("After"));
                return null;
            }
        }

        [Fact]
        public void ReplyKeepsNestedPayloadAndTagsSetBeforeAnAbort()
        {
            // Runs once with a LogoutMessage, which makes the nested step abort, and once with no
            // message, which lets it finish.
            foreach (MessageBase lMessage in new MessageBase[] { new LogoutMessage(), null })
            {
                MessageBase lAnswer = new OuterImpl(new RequestContext(null, null, lMessage, 1)).Run();
                // Even on abort, the reply keeps the status from the exception, the nested Reason
                // tag and the payload added before the abort; only After is missing.
                QmlElementNode lReply = QmlConverter.ToReply("C1", lAnswer);
                bool lAborted = lMessage != null;
                Assert.Equal(lAborted ? "ProjectNotFound" : "NoError", lReply.Attributes["Status"]);
                Assert.Equal("nested", lReply.Element("ErrorTags").Attributes["Reason"]);
                Assert.Equal(lAborted ? new[] { "Outer", "Nested" } : new[] { "Outer", "Nested", "After" }, lReply.Element("Payload").Elements.Select(e => e.TagName));
            }
        }

        [Fact]
        public void BroadcastReachesTheOthersButNotTheSender()
        {
            using (var lServer = new TestServer())
            {
                // Two ServerAdmin sessions under different machine names. The relay reaches the
                // other one as Refresh and, checked with a zero timeout, not the sender.
                TestClient lOther = lServer.Login("ServerAdmin", TestServer.AdminPassword, "Other");
                TestClient lSender = lServer.Login("ServerAdmin", TestServer.AdminPassword, "Sender");
                var lNotification = new ClientNotifyEventMessage { EventType = ClientNotificationEventType.BuildStructureAvailable };
                Assert.Equal(RpcStatusCodes.NoError, lSender.Call("RelayClientNotification", lNotification).Status);
                Assert.NotNull(WaitForEvent(lOther, "Refresh"));
                Assert.Null(WaitForEvent(lSender, "Refresh", 0));
            }
        }

        [Fact]
        public void ServerRequestGetsTheClientsReplyOrTimesOut()
        {
            using (var lServer = new TestServer())
            {
                TestClient lClient = lServer.Login();
                // The connection id from the greeting addresses the client. The handler's return
                // value becomes the status text of its reply, and null means no reply at all.
                int lConnectionId = int.Parse(lClient.Greeting.Attributes["ConnectionId"]);
                lClient.RequestHandler = r => r.Attributes["Rpc"] == "ClientTerminateClaim" ? "NoLockPresent" : null;
                var lAnswer = (RpcMessage)lServer.Aws.MessageSender.Request(new ClientTerminateClaimMessage(), lConnectionId, 5000);
                Assert.Equal(RpcStatusCodes.NoLockPresent, lAnswer.StatusCode);

                lClient.RequestHandler = r => null;
                // Without a reply, Request returns null once its 300 ms timeout has passed.
                Assert.Null(lServer.Aws.MessageSender.Request(new ClientTerminateClaimMessage(), lConnectionId, 300));
            }
        }

        [Fact]
        public void DisconnectDropsTheSession()
        {
            using (var lServer = new TestServer())
            {
                TestClient lOther = lServer.Login("ServerAdmin", TestServer.AdminPassword, "Other");
                TestClient lLeaving = lServer.Login("ServerAdmin", TestServer.AdminPassword, "Leaving");
                int lConnectionId = int.Parse(lLeaving.Greeting.Attributes["ConnectionId"]);
                // Dropping the connection without a logout still announces UserLeft and removes
                // the session.
                lLeaving.Dispose();
                Assert.NotNull(WaitForEvent(lOther, "UserLeft"));
                Assert.DoesNotContain(lServer.Aws.GetSessions(false), s => s.ConnectionId == lConnectionId);
            }
        }
    }
}
