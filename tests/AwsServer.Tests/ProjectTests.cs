/*
 * Exercises the project and partition-lock RPCs of a test server end to end, using three logged-in
 * clients whose project rights and licences differ. Most tests start from CreateProject or
 * OpenForAll, then drive requests through thin helpers that each wrap one RPC. They check both the
 * reply status and the server's in-memory locks and database rows, read directly through
 * mServer.Aws. Pushes are consumed in order by Event, so waiting for one event discards any
 * earlier pushes with the same tag. Every helper that addresses a project uses mP, so a project
 * must be created before any of them runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Elravo.Comm.Rpc;
using Elravo.Server.Server.Content;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Messages;
using Elravo.Server.Shared.Rows;
using Elravo.Tools.Licensing;
using Elravo.Utils.Qml;
using Xunit;

namespace AwsServer.Tests
{
    /// <summary>
    /// xUnit builds a fresh instance, and so a fresh TestServer, for each test and calls Dispose
    /// after it; only the static partition Guids are shared across the tests of a run.
    /// </summary>
    public class ProjectTests : IDisposable
    {
        /// <summary>
        /// Random partition ids for the whole run: A and B form the initial partition set, and C
        /// serves as a partition outside it.
        /// </summary>
        private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid();
        /// <summary>
        /// Hash of the initial set, computed once. Begin sends it unless another hash is given;
        /// after repartitioning it no longer matches, and the server answers NeedsFullUpdate.
        /// </summary>
        private static readonly string AB = Hash(A, B);
        private readonly TestServer mServer = new TestServer();
        /// <summary>
        /// Kept to address these users in rights calls; alice needs none, because she creates every
        /// project and is its Admin.
        /// </summary>
        private readonly User mBobUser, mVeraUser;
        private readonly TestClient mAlice, mBob, mVera;
        private Guid mP;

        /// <summary>
        /// Licences are granted before the users are created. vera gets the viewer licence, which
        /// is why she can only be given ReadOnly; a User right answers NoCAL for her.
        /// </summary>
        public ProjectTests()
        {
            mServer.GrantLicenses();
            mServer.CreateUser("alice", LicenseGlobals.DraftMultiUserGuid);
            mBobUser = mServer.CreateUser("bob", LicenseGlobals.DraftMultiUserGuid);
            mVeraUser = mServer.CreateUser("vera", LicenseGlobals.DraftViewerGuid);
            mAlice = mServer.Login("alice", "alice");
            mBob = mServer.Login("bob", "bob");
            mVera = mServer.Login("vera", "vera");
        }

        public void Dispose()
        {
            mServer.Dispose();
        }

        /// <summary>
        /// PartData as the README describes it: "AWPI", version 1, Int32 LE count, the Guids' 16 bytes in ascending byte order.
        /// </summary>
        private static byte[] PartData(params Guid[] aPartitions)
        {
            // Worked size for two Guids: 4 magic bytes + 1 version byte + 4-byte count + 2 × 16 =
            // 41 bytes.
            var lStream = new MemoryStream();
            var lWriter = new BinaryWriter(lStream);
            lWriter.Write("AWPI".ToCharArray());
            lWriter.Write((byte)1);
            lWriter.Write(aPartitions.Length);
            // Sorting by the fixed-width hex of ToByteArray follows byte order, so PartData(A, B)
            // and PartData(B, A) give identical bytes and the same Hash.
            foreach (Guid lPartition in aPartitions.OrderBy(g => Convert.ToHexString(g.ToByteArray())))
            {
                lWriter.Write(lPartition.ToByteArray());
            }
            return lStream.ToArray();
        }

        /// <summary>
        /// SHA-1 of the encoded set as 40 lowercase hex characters; tests compare it by plain
        /// string equality with the stored PartitionHash.
        /// </summary>
        private static string Hash(params Guid[] aPartitions) => Convert.ToHexString(SHA1.HashData(PartData(aPartitions))).ToLowerInvariant();

        /// <summary>
        /// Asserts the status and hands the reply back, so a check can be chained onto a call.
        /// </summary>
        private static Reply Ok(Reply aReply) => Is(RpcStatusCodes.NoError, aReply);

        private static Reply Is(RpcStatusCodes aStatus, Reply aReply)
        {
            Assert.Equal(aStatus, aReply.Status);
            return aReply;
        }

        /// <summary>
        /// Pops pushes with the given tag until one carries the wanted EventType. Non-matching
        /// pushes are discarded, and a null from WaitForPush ends the loop and is returned. Passing
        /// null as the type stops at the first push whose EventType reads as null.
        /// </summary>
        private static QmlElementNode Event(TestClient aClient, string aTag, string aEventType)
        {
            QmlElementNode lPush;
            while ((lPush = aClient.WaitForPush(aTag)) != null && lPush.Attributes["EventType"] != aEventType)
            {
            }
            return lPush;
        }

        /// <summary>
        /// First Project element of the caller's project list; the tests expect null for a user who
        /// has no right on any project.
        /// </summary>
        private static QmlElementNode Listed(TestClient aClient) => aClient.Call("GetProjectList", new GetProjectListMessage()).Fragment("Projects").Element("Project");

        /// <summary>
        /// Reads the project row straight from the database with no rights check; it is null once
        /// the project is deleted.
        /// </summary>
        private Project Row() => mServer.Aws.Database.FindRowByPrimaryKey<Project>(mP);

        /// <summary>
        /// The lock the lock manager holds for a partition of mP, checked without any RPC.
        /// </summary>
        private Lock LockOf(Guid aPartition) => mServer.Aws.LockManager.FindLockForPartition(mP, aPartition);

        private Reply Update(TestClient aClient, Project aProject, ProjectUpdateMode aMode) => aClient.Call("UpdateProject", new UpdateProjectMessage { Project = aProject, Mode = aMode });

        private Reply SetMode(TestClient aClient, PartitioningMode aMode, byte[] aData = null) => aClient.Call("SetPartitioningMode", new SetPartitioningModeMessage { ProjectId = mP, Mode = aMode, PartData = aData });

        private Reply Open(TestClient aClient, bool aExclusive = false) => aClient.Call("OpenProject", new OpenProjectMessage { ProjectGuid = mP, OpenExclusive = aExclusive });

        /// <summary>
        /// Sending a hash also asks to leave exclusive mode, so CreateProject(false) passes
        /// string.Empty rather than null to still leave it.
        /// </summary>
        private Reply Close(TestClient aClient, string aHash = null) => aClient.Call("CloseProject", new CloseProjectMessage { ProjectGuid = mP, LeaveExclusiveMode = aHash != null, PartitionHash = aHash });

        private Reply SetRight(TestClient aClient, User aUser, RightLevel aLevel) => aClient.Call("UpdateUserInProject", new UpdateUserInProjectMessage { ProjectGuidRef = mP, UserGuidRef = aUser.Guid, RightLevel = aLevel });

        /// <summary>
        /// Only reserves the lock; other clients get LockObtained only after CommitPartitionLock.
        /// </summary>
        private Reply Begin(TestClient aClient, Guid aPartition, string aHash = null) => aClient.Call("BeginPartitionLock", new BeginPartitionLockMessage { ProjectId = mP, PartitionId = aPartition, PartitionHash = aHash ?? AB });

        private Reply Project(TestClient aClient, string aRpc) => aClient.Call(aRpc, new GuidReferenceMessage { GuidRef = mP });

        /// <summary>
        /// Two-step lock: the Lock Guid returned by the reservation is the key the commit must
        /// name. The returned Guid is needed later to unlock, terminate or roll back.
        /// </summary>
        private Guid Claim(TestClient aClient, Guid aPartition)
        {
            var lLock = new Guid(Ok(Begin(aClient, aPartition)).Fragment("Lock").Attributes["Guid"]);
            Ok(aClient.Call("CommitPartitionLock", new CommitPartitionLockMessage { ProjectGuid = mP, PartitionGuid = aPartition, LockGuid = lLock }));
            return lLock;
        }

        /// <summary>
        /// Alice creates a project (opened exclusively), gives it partition info (Notify) and leaves exclusive mode.
        /// </summary>
        private void CreateProject(bool aWithPartitions = true)
        {
            // Creating a project leaves alice with it open exclusively. That is why Notify is
            // accepted here and why the close must leave exclusive mode.
            Reply lCreated = Ok(mAlice.Call("UpdateProject", new UpdateProjectMessage { CreateNew = true, Project = new Project { DisplayName = "P" } }));
            mP = new Guid(lCreated.Fragment("Project").Attributes["Guid"]);
            if (aWithPartitions)
            {
                Ok(SetMode(mAlice, PartitioningMode.Notify, PartData(A, B)));
            }
            // Without partition info the project is left in a state where a normal open answers
            // NeedExclusiveModeToCleanup.
            Ok(Close(mAlice, aWithPartitions ? AB : string.Empty));
        }

        /// <summary>
        /// Afterwards all three clients have the project open; vera stays ReadOnly because of her
        /// viewer licence, and bob's level varies per test.
        /// </summary>
        private void OpenForAll(RightLevel aBobsLevel)
        {
            CreateProject();
            Ok(SetRight(mAlice, mBobUser, aBobsLevel));
            Ok(SetRight(mAlice, mVeraUser, RightLevel.ReadOnly));
            Ok(Open(mAlice));
            Ok(Open(mBob));
            Ok(Open(mVera));
        }

        [Fact]
        public void ProjectIsCreatedAndUpdatedInEachModeAndItsBlobsServed()
        {
            // Creation answers the new row with the creator as Admin and the project exclusively
            // locked, and broadcasts a Refresh to other sessions such as bob's.
            QmlElementNode lRow = Ok(mAlice.Call("UpdateProject", new UpdateProjectMessage { CreateNew = true, Project = new Project { DisplayName = "P1" } })).Fragment("Project");
            Assert.Equal(RightLevel.Admin, Enum.Parse<RightLevel>(lRow.Attributes["RightLevel"]));
            Assert.Equal("true", lRow.Attributes["ExclusivelyLocked"]);
            Assert.NotNull(Event(mBob, "ClientNotifyEventMessage", "Refresh"));
            mP = new Guid(lRow.Attributes["Guid"]);

            Ok(SetMode(mAlice, PartitioningMode.Notify, PartData(A, B)));
            var lScm = Guid.NewGuid();
            // In ExclusiveLockToRegularLock mode the SCM provider is stored but the display name
            // is not, so the row keeps P1.
            Ok(Update(mAlice, new Project { Guid = mP, DisplayName = "ignored", ScmProviderGuid = lScm }, ProjectUpdateMode.ExclusiveLockToRegularLock));
            Assert.Equal(lScm, Row().ScmProviderGuid);
            Assert.Equal("P1", Row().DisplayName);
            Ok(Close(mAlice, AB));

            Ok(SetRight(mAlice, mBobUser, RightLevel.User));
            Ok(Open(mAlice));
            Ok(Open(mBob));
            var lProject = new Project { Guid = mP, DisplayName = "P2", DetailName = "D2", ProjectIcon = new byte[] { 1, 2, 3 }, IconType = (IconType)1, PartitionHash = AB, SaveFileVersion = 3 };
            // PublishingTimestampOnly stores the other fields too (detail name, save file version,
            // icon) and pushes a ProjectUpdatedEventMessage to bob, matched here with a null event
            // type.
            Ok(Update(mAlice, lProject, ProjectUpdateMode.PublishingTimestampOnly));
            Assert.Equal("P2", Event(mBob, "ProjectUpdatedEventMessage", null).Element("Project").Attributes["DisplayName"]);
            Project lStored = Row();
            Assert.Equal("D2", lStored.DetailName);
            Assert.Equal(3, lStored.SaveFileVersion);
            // bob holds only the User right, so the same update is refused.
            Is(RpcStatusCodes.AccessDenied, Update(mBob, lProject, ProjectUpdateMode.PublishingTimestampOnly));

            lProject.DisplayName = "P3";
            // Switching to exclusive is refused while two clients have the project open; the reply
            // carries a Reason tag and the user count 2.
            Reply lRefused = Is(RpcStatusCodes.LocksPresent, Update(mAlice, lProject, ProjectUpdateMode.RegularLockToExclusiveLock));
            Assert.Equal("rc_lou", lRefused.Tag("Reason"));
            Assert.Equal("2", lRefused.Tag("#Users"));
            Ok(Close(mAlice));
            Ok(Close(mBob));
            lProject.ProjectIcon = new byte[] { 4, 5 };
            // With both sessions closed the switch succeeds. The icon bytes change but
            // IdProjectIcon stays the same, so the icon blob is rewritten under its old id.
            Ok(Update(mAlice, lProject, ProjectUpdateMode.RegularLockToExclusiveLock));
            Assert.Equal("P3", Row().DisplayName);
            Assert.Equal(lStored.IdProjectIcon, Row().IdProjectIcon);

            // RequestBlob answers a state and, when delivered, the data in Base64; a fingerprint
            // is the uppercase hex SHA-1 of the content.
            Func<TestClient, Guid, string, QmlElementNode> lBlob = (c, g, f) => c.Call("RequestBlob", new RequestBlobMessage { Guid = g, FingerPrint = f }).Fragment("BlobDataMessage");
            QmlElementNode lIcon = lBlob(mBob, lStored.IdProjectIcon, null);
            Assert.Equal(nameof(BlobState.Delivered), lIcon.Attributes["State"]);
            Assert.Equal(new byte[] { 4, 5 }, Convert.FromBase64String(lIcon.Attributes["BlobData"]));
            // A matching fingerprint answers FingerPrintMatch instead of resending the data, even
            // for ReadOnly vera.
            Assert.Equal(nameof(BlobState.FingerPrintMatch), lBlob(mVera, lStored.IdProjectIcon, Convert.ToHexString(SHA1.HashData(new byte[] { 4, 5 }))).Attributes["State"]);
            // The project Guid is also the id of its partition-info blob, which returns exactly
            // the PartData bytes. ReadOnly vera is denied this blob, although she may fetch the
            // icon.
            Assert.Equal(Convert.ToBase64String(PartData(A, B)), lBlob(mBob, mP, null).Attributes["BlobData"]);
            Assert.Equal(nameof(BlobState.AccessDenied), lBlob(mVera, mP, null).Attributes["State"]);
            // Lowering vera to NoAccess keeps the denial and also blocks opening; an unknown id
            // answers NotFound rather than AccessDenied.
            Ok(SetRight(mAlice, mVeraUser, RightLevel.NoAccess));
            Assert.Equal(nameof(BlobState.AccessDenied), lBlob(mVera, mP, null).Attributes["State"]);
            Is(RpcStatusCodes.AccessDenied, Open(mVera));
            Assert.Equal(nameof(BlobState.NotFound), lBlob(mVera, Guid.NewGuid(), null).Attributes["State"]);

            // Opening does not depend on the icon blob row: bob still opens after it is deleted
            // directly from the database.
            mServer.Aws.Database.DeleteRow(new Blob { Guid = lStored.IdProjectIcon });
            Ok(Open(mBob));
        }

        [Fact]
        public void AdminsActivateDeactivateAndDeleteProjects()
        {
            CreateProject();
            Ok(SetRight(mAlice, mBobUser, RightLevel.User));
            Ok(SetRight(mAlice, mVeraUser, RightLevel.ReadOnly));
            Ok(Open(mBob));
            // GetProjectInfo needs the caller to have the project open, so alice, who closed it
            // after creating it, gets InvalidState.
            Func<TestClient, Reply> lInfo = c => c.Call("GetProjectInfo", new GetProjectInfoMessage { GuidRef = mP });
            Assert.Equal(mP.ToString(), Ok(lInfo(mBob)).Fragment("Project").Attributes["Guid"]);
            Is(RpcStatusCodes.InvalidState, lInfo(mAlice));
            TestClient lAdmin = mServer.Login();
            // The server admin session reads the info without opening the project, but may not
            // update it.
            Is(RpcStatusCodes.AccessDenied, Update(lAdmin, new Project { Guid = mP }, ProjectUpdateMode.PublishingTimestampOnly));
            Assert.Equal("P", Ok(lInfo(lAdmin)).Fragment("Project").Attributes["DisplayName"]);

            // A BuildStructureAvailable notification relayed by alice arrives at other sessions as
            // a Refresh event.
            Ok(mAlice.Call("RelayClientNotification", new ClientNotifyEventMessage { EventType = ClientNotificationEventType.BuildStructureAvailable }));
            Assert.NotNull(Event(lAdmin, "ClientNotifyEventMessage", "Refresh"));

            // ReadOnly vera may not deactivate, and even the project Admin cannot delete a project
            // that is still active.
            Is(RpcStatusCodes.AccessDenied, Project(mVera, "DeactivateProject"));
            Is(RpcStatusCodes.InvalidState, Project(mAlice, "DeleteProject"));
            Ok(Project(mAlice, "DeactivateProject"));
            // Deactivation is pushed to bob but does not close his session; only after he closes
            // is reopening refused with ProjectDeactivated, until the project is activated again.
            Assert.NotNull(Event(mBob, "ClientNotifyEventMessage", "ProjectDeactivated"));
            Assert.False(Row().Active);
            Ok(Close(mBob));
            Is(RpcStatusCodes.ProjectDeactivated, Open(mBob));
            Ok(Project(mAlice, "ActivateProject"));
            Ok(Open(mBob));

            // The server admin may deactivate and delete. Deleting removes the row, after which
            // info requests answer ProjectNotFound.
            Ok(Project(lAdmin, "DeactivateProject"));
            Ok(Project(lAdmin, "DeleteProject"));
            Assert.Null(Row());
            Is(RpcStatusCodes.ProjectNotFound, lInfo(lAdmin));
        }

        [Fact]
        public void ProjectListShowsAvailabilityAndAdminsManageMembers()
        {
            CreateProject();
            Ok(Open(mAlice));
            // A second alice session from another machine sees the project unavailable, with the
            // machine of the session holding it open. Its own open attempt is refused.
            TestClient lAliceElsewhere = mServer.Login("alice", "alice", "Laptop");
            QmlElementNode lListed = Listed(lAliceElsewhere);
            Assert.Equal("false", lListed.Attributes["IsAvailable"]);
            Assert.Equal("ProjectAlreadyInUse", lListed.Attributes["ReasonCode"]);
            Assert.Equal("Machine-alice", lListed.Element("CustomInfo").Attributes["Machine"]);
            Is(RpcStatusCodes.ProjectAlreadyOpen, Open(lAliceElsewhere));
            // bob has no right on the project yet, so it is not listed for him at all.
            Assert.Null(Listed(mBob));

            Ok(SetRight(mAlice, mBobUser, RightLevel.User));
            // vera's viewer licence rules out the User right (NoCAL); ReadOnly is accepted.
            Is(RpcStatusCodes.NoCAL, SetRight(mAlice, mVeraUser, RightLevel.User));
            Ok(SetRight(mAlice, mVeraUser, RightLevel.ReadOnly));
            lListed = Listed(mBob);
            Assert.Equal("true", lListed.Attributes["IsAvailable"]);
            // UsersCurrentlyWorking counts the sessions that have the project open, here only
            // alice's.
            Assert.Equal("1", lListed.Attributes["UsersCurrentlyWorking"]);
            Assert.Equal(RightLevel.User, Enum.Parse<RightLevel>(lListed.Attributes["RightLevel"]));

            Ok(Open(mBob));
            Func<TestClient, Reply> lMembers = c => c.Call("GetUserInProject", new GetUserInProjectMessage { GuidRef = mP });
            // With only the User right, bob may neither change rights nor list members. After
            // promotion to Admin he gets an UpdateUserInProjectMessage push and sees all three
            // primary rights.
            Is(RpcStatusCodes.AccessDenied, SetRight(mBob, mVeraUser, RightLevel.Invisible));
            Is(RpcStatusCodes.AccessDenied, lMembers(mBob));
            Ok(SetRight(mAlice, mBobUser, RightLevel.Admin));
            Assert.Equal(RightLevel.Admin, Enum.Parse<RightLevel>(mBob.WaitForPush("UpdateUserInProjectMessage").Attributes["RightLevel"]));
            Assert.Equal(3, Ok(lMembers(mBob)).Fragment("PrimaryRights").Elements.Count());

            // bob holds a reservation on A when he is removed. The removal pushes RightLevel None,
            // refuses his next Begin with InvalidState and frees A, so alice's Begin succeeds.
            Ok(Begin(mBob, A));
            Ok(mAlice.Call("RemoveUserFromProject", new RemoveUserFromProjectMessage { ProjectGuidRef = mP, UserGuidRef = mBobUser.Guid }));
            Assert.Equal(RightLevel.None, Enum.Parse<RightLevel>(mBob.WaitForPush("UpdateUserInProjectMessage").Attributes["RightLevel"]));
            Is(RpcStatusCodes.InvalidState, Begin(mBob, A));
            Ok(Begin(mAlice, A));
            Assert.Equal(2, lMembers(mAlice).Fragment("PrimaryRights").Elements.Count());
        }

        [Fact]
        public void ProjectIsOpenedNormallyOrExclusivelyAndClosed()
        {
            CreateProject(false);
            Ok(SetRight(mAlice, mBobUser, RightLevel.User));
            // A project without partition info cannot be opened normally; setting the bpo property
            // to true lets the same open through.
            Is(RpcStatusCodes.NeedExclusiveModeToCleanup, Open(mBob));
            var lWithoutInfo = new OpenProjectMessage { ProjectGuid = mP };
            lWithoutInfo.Properties["bpo"] = "true";
            Ok(mBob.Call("OpenProject", lWithoutInfo));
            Ok(Close(mBob));

            Ok(Open(mAlice, true));
            Ok(SetMode(mAlice, PartitioningMode.Notify, PartData(A, B)));
            // While alice holds the project exclusively, bob's open is refused with Reason and
            // User tags naming her. As a plain User, bob may not open exclusively himself.
            Reply lRefused = Is(RpcStatusCodes.ProjectAlreadyOpenedExclusive, Open(mBob));
            Assert.Equal("rc_aoe", lRefused.Tag("Reason"));
            Assert.Equal("alice", lRefused.Tag("User"));
            Is(RpcStatusCodes.AccessDenied, Open(mBob, true));
            // Leaving exclusive mode stores the hash sent with the close as the project's
            // PartitionHash.
            Ok(Close(mAlice, AB));
            Assert.False(Row().ExclusivelyLocked);
            Assert.Equal(AB, Row().PartitionHash);

            // A normal open answers the MaxId property, the stored partition info as PartInfo and
            // the current lock list, still empty here.
            Reply lOpened = Ok(Open(mBob));
            Assert.Equal(new[] { "alice", "bob" }, Ok(mBob.Call("GetUserList")).Fragment("Users").Elements.Select(u => u.Attributes["LoginName"]).OrderBy(n => n));
            Assert.NotNull(lOpened.Property("MaxId"));
            Assert.Equal(Convert.ToBase64String(PartData(A, B)), lOpened.Property("PartInfo").Attributes["ValueBlob"]);
            Assert.Empty(lOpened.Fragment("Locks").Elements);
            Guid lLock = Claim(mBob, A);
            // Corrupting the stored partition blob and clearing the server's partitioning info
            // puts the project back into the cleanup state, yet bob's committed lock on A
            // survives.
            mServer.Aws.Database.UpdateBlob(new byte[] { 1 }, BlobType.PartitionInfo, mP, null);
            mServer.Aws.SetPartitioningInfo(mP, null);
            Is(RpcStatusCodes.NeedExclusiveModeToCleanup, Open(mAlice));
            Assert.NotNull(LockOf(A));
            // With the blob restored, an exclusive open is still refused while one lock and one
            // other user remain, reported as #Locks and #Users.
            mServer.Aws.Database.UpdateBlob(PartData(A, B), BlobType.PartitionInfo, mP, null);
            lRefused = Is(RpcStatusCodes.CantOpenExclusive, Open(mAlice, true));
            Assert.Equal("rc_lou", lRefused.Tag("Reason"));
            Assert.Equal("1", lRefused.Tag("#Locks"));
            Assert.Equal("1", lRefused.Tag("#Users"));
            Ok(mBob.Call("UnlockPartition", new UnlockPartitionMessage { ProjectGuid = mP, PartitionGuid = A, LockGuid = lLock }));
            mBob.WaitForPush("", 0);
            // Once bob has unlocked, alice gets the exclusive open, and bob receives a Refresh
            // with no GuidRef value.
            Ok(Open(mAlice, true));
            Assert.Null(Event(mBob, "ClientNotifyEventMessage", "Refresh").Attributes["GuidRef"]);
            Assert.True(Row().ExclusivelyLocked);
        }

        [Fact]
        public void PartitionLockIsReservedCommittedPublishedAndUnlocked()
        {
            OpenForAll(RightLevel.User);
            // A reservation alone already blocks others: bob's Begin on A answers LocksPresent,
            // and the conflicting lock's Guid is in the second payload element.
            var lLock = new Guid(Ok(Begin(mAlice, A)).Fragment("Lock").Attributes["Guid"]);
            Reply lConflict = Is(RpcStatusCodes.LocksPresent, Begin(mBob, A));
            Assert.Equal(lLock.ToString(), lConflict.Node.Element("Payload").Elements.ElementAt(1).Attributes["Guid"]);
            // Commit broadcasts LockObtained, and the lock manager returns the same Lock object
            // whether looked up by partition or by lock Guid.
            Ok(mAlice.Call("CommitPartitionLock", new CommitPartitionLockMessage { ProjectGuid = mP, PartitionGuid = A, LockGuid = lLock }));
            Assert.Equal(lLock.ToString(), Event(mBob, "PartitionStateNotificationMessage", "LockObtained").Element("Lock").Attributes["Guid"]);
            Assert.Same(LockOf(A), mServer.Aws.LockManager.GetLock(lLock));
            Is(RpcStatusCodes.LocksPresent, Begin(mBob, A));
            // HasChanges given at publish is passed on in the Commit event that other clients see.
            Ok(mAlice.Call("PublishPartition", new PublishPartitionMessage { ProjectGuid = mP, PartitionGuid = A, HasChanges = true }));
            Assert.Equal("true", Event(mBob, "PartitionStateNotificationMessage", "Commit").Attributes["HasChanges"]);
            Ok(mAlice.Call("UnlockPartition", new UnlockPartitionMessage { ProjectGuid = mP, PartitionGuid = A, LockGuid = lLock }));
            Assert.NotNull(Event(mBob, "PartitionStateNotificationMessage", "Unlocked"));
            Assert.Null(LockOf(A));

            lLock = new Guid(Ok(Begin(mAlice, B)).Fragment("Lock").Attributes["Guid"]);
            // Rolling back an uncommitted reservation frees B at once for bob.
            Ok(mAlice.Call("RollbackPartitionLock", new RollbackPartitionLockMessage { ProjectGuid = mP, PartitionGuid = B, LockGuid = lLock }));
            var lBobs = new Guid(Ok(Begin(mBob, B)).Fragment("Lock").Attributes["Guid"]);
            // Disposing bob's client drops his reservation without a reply to wait for, so alice's
            // Begin is retried for up to 5 seconds until it succeeds.
            mBob.Dispose();
            Assert.True(System.Threading.SpinWait.SpinUntil(() => Begin(mAlice, B).Status == RpcStatusCodes.NoError, 5000));
            Assert.Null(mServer.Aws.LockManager.GetLock(lBobs));

            // A client hash that differs from the stored one, here the hash of A alone, answers
            // NeedsFullUpdate; ReadOnly vera may not lock at all.
            Is(RpcStatusCodes.NeedsFullUpdate, Begin(mAlice, A, Hash(A)));
            Is(RpcStatusCodes.AccessDenied, Begin(mVera, A));

            // C is not in the stored set, yet the claim is committed. After vera reopens, her
            // reply lists no locks and the lock on C is gone.
            Claim(mAlice, C);
            Ok(Close(mVera));
            Assert.Empty(Ok(Open(mVera)).Fragment("Locks").Elements);
            Assert.Null(LockOf(C));
            // With vera's primary right row deleted outright, Begin is still refused with
            // AccessDenied.
            mServer.Aws.Database.DeleteRow(mServer.Aws.Database.FindPrimaryRight(mVeraUser, Row()));
            Is(RpcStatusCodes.AccessDenied, Begin(mVera, A));
        }

        [Fact]
        public void ProjectIsRepartitioned()
        {
            // bob is Admin here so he can enter partitioning mode, and alice holds committed locks
            // on both A and B.
            OpenForAll(RightLevel.Admin);
            Claim(mAlice, A);
            Claim(mAlice, B);

            // ReadOnly vera may not start repartitioning, but may Restore when her data matches
            // the stored hash; data for another set answers NeedsFullUpdate.
            Is(RpcStatusCodes.AccessDenied, SetMode(mVera, PartitioningMode.Start));
            Ok(SetMode(mVera, PartitioningMode.Restore, PartData(A, B)));
            Is(RpcStatusCodes.NeedsFullUpdate, SetMode(mVera, PartitioningMode.Restore, PartData(A)));
            // Notify, accepted while the project was exclusive at creation, is refused now that it
            // is open normally.
            Is(RpcStatusCodes.AccessDenied, SetMode(mAlice, PartitioningMode.Notify, PartData(A)));

            // Only one client at a time may be in partitioning mode: alice's Start is refused and
            // names bob in the User tag until bob aborts.
            Ok(SetMode(mBob, PartitioningMode.Start));
            Assert.Equal("bob", Is(RpcStatusCodes.CantEnterPartitioningMode, SetMode(mAlice, PartitioningMode.Start)).Tag("User"));
            Ok(SetMode(mBob, PartitioningMode.Abort));

            // Start, Prepare, Publish and Commit replace the set A,B with A,C. B's lock is deleted
            // in memory and in the database, a lock held by alice now sits on C, and the stored
            // hash becomes Hash(A, C).
            Ok(SetMode(mAlice, PartitioningMode.Start));
            Ok(SetMode(mAlice, PartitioningMode.Prepare));
            Ok(SetMode(mAlice, PartitioningMode.Publish, PartData(A, C)));
            Ok(SetMode(mAlice, PartitioningMode.Commit));
            Assert.Equal(B.ToString(), Event(mBob, "PartitionStateNotificationMessage", "DeletedPartition").Element("Lock").Attributes["Partition"]);
            Assert.Equal(C.ToString(), Event(mBob, "PartitionStateNotificationMessage", "ReplacedLock").Element("Lock").Attributes["Partition"]);
            Assert.Null(LockOf(B));
            Assert.DoesNotContain(mServer.Aws.Database.GetLocks(Row()), l => l.Partition == B);
            Assert.Equal("alice", LockOf(C).LockerName);
            Assert.Equal(Hash(A, C), Row().PartitionHash);
            // bob's Begin still sends AB, which no longer matches, hence NeedsFullUpdate.
            Is(RpcStatusCodes.NeedsFullUpdate, Begin(mBob, B));

            // A second round works without Prepare. CommitAndUnlockMyPartitions also releases
            // alice's locks, announced to bob as LockRevoked, leaving none on the project.
            Ok(SetMode(mAlice, PartitioningMode.Start));
            Ok(SetMode(mAlice, PartitioningMode.Publish, PartData(A, C)));
            Ok(SetMode(mAlice, PartitioningMode.CommitAndUnlockMyPartitions));
            Assert.NotNull(Event(mBob, "PartitionStateNotificationMessage", "LockRevoked"));
            Assert.Empty(mServer.Aws.LockManager.GetLocks(mP));
        }

        [Fact]
        public void AdminTerminatesAClaimAndCutsOffAHolderThatDoesNotAnswer()
        {
            OpenForAll(RightLevel.User);
            Guid lLockA = Claim(mBob, A);
            Guid lLockB = Claim(mBob, B);
            // Only a project Admin may terminate a claim; bob, a User, is refused even for his own
            // lock.
            Func<TestClient, Guid, Guid, Reply> lTerminate = (c, p, l) => c.Call("TerminateClaim", new TerminateClaimMessage { ProjectGuid = mP, PartitionGuid = p, LockGuid = l });
            Is(RpcStatusCodes.AccessDenied, lTerminate(mBob, A, lLockA));

            // The server sends the holder exactly one ClientTerminateClaim request, then
            // broadcasts Terminated with the terminating user's name and removes the lock.
            Ok(lTerminate(mAlice, A, lLockA));
            Assert.Equal("ClientTerminateClaim", mBob.ServerRequests.Single().Attributes["Rpc"]);
            Assert.Equal("alice", Event(mBob, "PartitionStateNotificationMessage", "Terminated").Attributes["UserName"]);
            Assert.Null(LockOf(A));

            // bob's handler now never answers. The termination still succeeds with Reason 0 and
            // the lock goes, and bob's session is dropped; the count of working users, alice and
            // vera, is polled for up to 5 seconds.
            mBob.RequestHandler = r => null;
            Assert.Equal("0", Ok(lTerminate(mAlice, B, lLockB)).Tag("Reason"));
            Assert.Null(LockOf(B));
            Assert.True(System.Threading.SpinWait.SpinUntil(() => mServer.Aws.GetUsersWorkingOnProject(mP).Count == 2, 5000));
        }

        [Fact]
        public void AllClaimsAreTerminatedUnderAToken()
        {
            CreateProject();
            Ok(SetRight(mAlice, mBobUser, RightLevel.User));
            Ok(Open(mBob));
            Claim(mBob, A);
            Claim(mBob, B);
            Func<TestClient, bool, Reply> lInitiate = (c, k) => c.Call("InitiateTerminateAllClaims", new InitiateTerminateAllClaimsMessage { ProjectGuid = mP, AllowKick = k });
            Func<string, bool, string, Reply> lConclude = (t, c, l) => mAlice.Call("ConcludeTerminateAllClaims",
                new ConcludeTerminateAllClaimsMessage { ProjectGuid = mP, TransactionToken = t, CommitTransaction = c, PartitionList = l });

            // Starting the terminate-all transaction needs Admin, and while bob has the project
            // open it also needs AllowKick, otherwise UsersWorking.
            Is(RpcStatusCodes.AccessDenied, lInitiate(mBob, true));
            Is(RpcStatusCodes.UsersWorking, lInitiate(mAlice, false));
            // With kicking allowed, the reply carries a token. bob is told ProjectLocked, his open
            // is refused with a Reason tag, and the list shows ProjectDisabled.
            string lToken = lInitiate(mAlice, true).Fragment("Token").Attributes["Value"];
            Assert.NotNull(Event(mBob, "ClientNotifyEventMessage", "ProjectLocked"));
            Assert.Equal("rc_tcp", Open(mBob).Tag("Reason"));
            Assert.Equal("ProjectDisabled", Listed(mBob).Attributes["ReasonCode"]);

            // A wrong token is answered NoError but changes nothing: the project stays unavailable
            // and both locks remain.
            Ok(lConclude(lToken + "x", true, null));
            Is(RpcStatusCodes.ProjectUnavailable, Open(mBob));
            Assert.Equal(2, mServer.Aws.LockManager.GetLocks(mP).Count);
            // Rolling back with a partition list removes only the listed partition's lock, so B's
            // stays, and the project becomes available again.
            Ok(lConclude(lToken, false, A.ToString()));
            Assert.Equal(B, mServer.Aws.LockManager.GetLocks(mP).Single().Partition);
            Ok(Open(mBob));
            Ok(Close(mBob));

            // The trigger makes every update of the Projects table fail, so committing answers
            // DatabaseException. After it is dropped, a fresh token (no kick needed, bob has
            // closed) commits and clears every lock in memory and in the database.
            mServer.Aws.Database.ExecuteBatch("CREATE TRIGGER Failing BEFORE UPDATE ON Projects BEGIN SELECT RAISE(ABORT, 'disk full'); END;");
            Is(RpcStatusCodes.DatabaseException, lConclude(lInitiate(mAlice, false).Fragment("Token").Attributes["Value"], true, null));
            mServer.Aws.Database.ExecuteBatch("DROP TRIGGER Failing;");
            Ok(lConclude(lInitiate(mAlice, false).Fragment("Token").Attributes["Value"], true, null));
            Assert.Empty(mServer.Aws.LockManager.GetLocks(mP));
            Assert.Empty(mServer.Aws.Database.GetLocks(Row()));
        }
    }
}
