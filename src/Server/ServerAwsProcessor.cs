/*
 * Keeps one session per connection in a dictionary that is filled when a connection opens and
 * emptied when it closes, and runs each incoming RPC by looking its name up in a static table
 * built once by scanning this assembly. Dispatch checks that the session exists and is logged in,
 * unless the RPC is one of the anonymous ones, then builds a fresh implementation around a
 * RequestContext and returns its reply. Start opens the SQLite database, runs the start-up upkeep
 * only if it opened, creates the LockManager and calls StartJobs; Stop calls StopJobs before it
 * closes the database. The broadcast helpers choose recipients from snapshot lists of sessions and
 * post through MessageSender.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Elravo.Comm;
using Elravo.Comm.Message;
using Elravo.Comm.Message.Headers;
using Elravo.Comm.Processors;
using Elravo.Comm.Rpc;
using Elravo.Comm.Sockets;
using Elravo.Server.Server.Database;
using Elravo.Server.Shared.Messages;
using Elravo.Server.Shared.Rows;
using Elravo.Utils;
using Elravo.Utils.Manifests;
using Elravo.Utils.Qml;

namespace Elravo.Server.Server
{
    /// <summary>
    /// The AWS server: one session per connection, the RPCs by name, the database and the background jobs.
    /// </summary>
    public partial class ServerAwsProcessor : ProcessorBase
    {
        #region consts and statics

        /// <summary>
        /// RPC name (the implementation class name without "Impl") to implementation class.
        /// </summary>
        private static readonly Dictionary<string, Type> sRpcTypes = new Dictionary<string, Type>();

        /// <summary>
        /// RPCs a client may call before it logged in.
        /// </summary>
        private static readonly string[] sAnonymousRpcs = { "GetServerInfo", "Login", "Logout" };

        /// <summary>
        /// Runs once, before the first use of the class, so the RPC table is complete before any
        /// Dispatch call.
        /// </summary>
        static ServerAwsProcessor()
        {
            // Windows code pages: the CSV user import reads code page 1252 unless -useutf8
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Every type in this assembly is scanned, so an RPC is served only if its
            // implementation lives here.
            foreach (Type lType in typeof(ServerAwsProcessor).Assembly.GetTypes())
            {
                // A type is taken only if it is a concrete RpcImplementation whose name ends in
                // "Impl".
                if (!lType.IsAbstract && typeof(RpcImplementation).IsAssignableFrom(lType) && lType.Name.EndsWith("Impl"))
                {
                    // Cutting the last four characters turns "LoginImpl" into "Login". If two
                    // types reduce to the same name, the type scanned last replaces the earlier
                    // one.
                    sRpcTypes[lType.Name.Substring(0, lType.Name.Length - 4)] = lType;
                }
            }
        }

        #endregion

        #region members and properties

        /// <summary>
        /// Maps connection id to session. Every read and write takes a lock on this dictionary
        /// itself, so the socket threads that open, close and dispatch can share it.
        /// </summary>
        private readonly Dictionary<int, AwsServerSession> mSessions = new Dictionary<int, AwsServerSession>();

        /// <summary>
        /// Stays null until Start runs, and it can be set even when opening the database failed, so
        /// callers check IsOpen.
        /// </summary>
        public DatabaseBase Database { get; private set; }

        /// <summary>
        /// Created in Start even when the database is closed, so it is not null once Start has run.
        /// </summary>
        public LockManager LockManager { get; private set; }

        public ILogger Logger { get; private set; }

        public MaintenanceMonitor MaintenanceMonitor { get; private set; }

        public LdapConnector LdapConnector { get; private set; }

        /// <summary>
        /// Serializes project opening, creation and state changes.
        /// </summary>
        public object ExclusiveLock { get; private set; }

        public ServerAwsProcessor Processor
        {
            get { return this; }
        }

        #endregion

        public ServerAwsProcessor(SocketServer aServer)
            : base(aServer)
        {
            Logger = ApplicationManifest.GetLogger();
            // Both lock objects are created here rather than in Start, so they exist before any
            // connection or job can use them.
            ExclusiveLock = new object();
            LicenseLock = new object();
        }

        #region start and stop

        /// <summary>
        /// Opens (or creates) the database, runs the start-up upkeep and starts the background jobs.
        /// </summary>
        public override void Start()
        {
            var lDatabase = new SqliteDatabase { Logger = Logger };
            Database = lDatabase;
            // A failure to open is only logged. Start then goes on with a closed database, and the
            // background jobs still start.
            try
            {
                lDatabase.Open(true);
            }
            catch (Exception e)
            {
                Logger.DumpException(e, "Failed to open the database");
            }

            // The upkeep and the reading of definitions run only on an open database, one after
            // the other, before any job starts.
            if (Database.IsOpen)
            {
                Logger.Info("Database '{0}' opened", Database.DataBasePath);
                Database.CheckPasswordReset();
                Database.CheckStartupBatch();
                Database.SetupUsers();
                Database.ReadPropertyDefinitions();
                Database.ReadLicenseTypes();
            }

            LockManager = new LockManager { Database = Database, Logger = Logger };
            if (Database.IsOpen)
            {
                // Current locks are loaded from the database only when it is open. Otherwise the
                // manager starts with none.
                LockManager.ReadCurrentLocks();
            }

            StartJobs();
        }

        public override void Stop()
        {
            StopJobs();
            // Database is still null if Stop is called before Start.
            if (Database != null && Database.IsOpen)
            {
                // not while a command runs on the connection
                lock (Database.GetLockObject())
                {
                    Database.Close();
                }
            }
        }

        #endregion

        #region connections and dispatch

        /// <summary>
        /// Each new connection gets a new session, which replaces any entry left under the same id.
        /// The session's SessionId and Salt go into the greeting attributes so the client can salt
        /// its login hash.
        /// </summary>
        public override void ConnectionOpened(int aConnectionId, QmlElementNode aGreeting)
        {
            var lSession = new AwsServerSession { ConnectionId = aConnectionId };
            lock (mSessions)
            {
                mSessions[aConnectionId] = lSession;
            }
            aGreeting.Attributes["SessionId"] = lSession.SessionId.ToString();
            aGreeting.Attributes["Salt"] = lSession.Salt;
        }

        /// <summary>
        /// A client went away: its lock reservations are released, its partitioning ends, the others are told.
        /// </summary>
        public override void ConnectionClosed(int aConnectionId)
        {
            // The session is removed inside the lock and cleaned up outside it. A second close for
            // the same id finds nothing and returns, so the cleanup runs at most once.
            AwsServerSession lSession;
            lock (mSessions)
            {
                if (!mSessions.TryGetValue(aConnectionId, out lSession))
                {
                    return;
                }
                mSessions.Remove(aConnectionId);
            }

            // Cleanup applies only to a session that has a user. Any exception is logged so that
            // Invalidate below still runs.
            try
            {
                if (lSession.User != null)
                {
                    Project lProject = lSession.CurrentProject;
                    if (lProject != null)
                    {
                        LockManager.ReleaseLockReservations(lSession);
                        EndPartitioning(lProject.Guid, aConnectionId);
                        // The null context means no connection is excluded. This session was
                        // already removed from the dictionary, so it is not among the recipients.
                        ProjectsChanged(null, lProject.Guid);
                    }
                    // Other clients hear that the user left only if the session was Active.
                    if (lSession.State == SessionState.Active)
                    {
                        var lNotification = new ClientNotifyEventMessage(this)
                        {
                            EventType = ClientNotificationEventType.UserLeft,
                            UserName = lSession.User.DisplayName,
                            GuidRef = lSession.User.Guid
                        };
                        // With a null context the excluded id is -1, which matches no connection,
                        // so every logged-in session gets the message.
                        BroadcastToAllButMe(null, lNotification);
                    }
                    BroadcastFloatingLicenseInfo();
                }
            }
            catch (Exception e)
            {
                Logger.DumpException(e, "Failed to clean up the session of connection {0}", aConnectionId);
            }
            lSession.Invalidate();
        }

        /// <summary>
        /// The checks run in a fixed order. An unknown name gives DataInconsistent, a missing or
        /// not-logged-in session gives InvalidState, and an exception in the RPC gives ServerFail.
        /// </summary>
        protected override MessageBase Dispatch(int aConnectionId, string aRpcName, MessageBase aMessage)
        {
            Type lType;
            // A null name never reaches the lookup. The reply carries the tag Reason = "unknown
            // rpc".
            if (aRpcName == null || !sRpcTypes.TryGetValue(aRpcName, out lType))
            {
                var lUnknown = new RpcMessage { StatusCode = RpcStatusCodes.DataInconsistent };
                lUnknown.ErrorTags["Reason"] = "unknown rpc";
                return lUnknown;
            }

            AwsServerSession lSession = GetSession(aConnectionId);
            // Names are compared exactly. A session that has not logged in may call "Login" or
            // "Logout", but any other known name gets InvalidState. An unknown connection id
            // always gets InvalidState.
            if (lSession == null || (!lSession.IsAuthenticated && Array.IndexOf(sAnonymousRpcs, aRpcName) < 0))
            {
                return new RpcMessage { StatusCode = RpcStatusCodes.InvalidState };
            }

            try
            {
                var lContext = new RequestContext(this, lSession, aMessage, aConnectionId);
                // The implementation type needs a constructor that takes the RequestContext, and
                // each request gets its own instance.
                var lImplementation = (RpcImplementation)Activator.CreateInstance(lType, lContext);
                MessageBase lReply = lImplementation.Run();
                // The reply is built before the session is reset, so a logout still answers under
                // the old session data.
                if (lSession.State == SessionState.Leaving)
                {
                    // logged out: the connection stays, as a session that has not logged in
                    lSession.Invalidate();
                }
                return lReply;
            }
            catch (Exception e)
            {
                // An exception thrown inside the reflected constructor arrives wrapped in
                // TargetInvocationException. Logging the inner exception shows the real cause.
                Logger.DumpException(e is TargetInvocationException ? e.InnerException : e, "RPC '{0}' failed", aRpcName);
                return new RpcMessage { StatusCode = RpcStatusCodes.ServerFail };
            }
        }

        /// <summary>
        /// Closes through the socket server. The session itself goes away when ConnectionClosed is
        /// called for that id.
        /// </summary>
        public void CloseConnection(int aConnectionId)
        {
            Server.Close(aConnectionId);
        }

        #endregion

        #region sessions

        /// <summary>
        /// Returns null for an unknown connection id.
        /// </summary>
        public AwsServerSession GetSession(int aConnectionId)
        {
            lock (mSessions)
            {
                AwsServerSession lSession;
                mSessions.TryGetValue(aConnectionId, out lSession);
                return lSession;
            }
        }

        /// <param name="aLoggedInOnly">only sessions whose user logged in and is not logging out</param>
        public List<AwsServerSession> GetSessions(bool aLoggedInOnly)
        {
            // Returns a new list built under the lock, so callers can iterate and filter it
            // without holding the lock. With aLoggedInOnly, sessions in state Leaving are left out
            // even while still authenticated.
            lock (mSessions)
            {
                var lResult = new List<AwsServerSession>();
                foreach (var lSession in mSessions.Values)
                {
                    if (!aLoggedInOnly || (lSession.IsAuthenticated && lSession.State != SessionState.Leaving))
                    {
                        lResult.Add(lSession);
                    }
                }
                return lResult;
            }
        }

        /// <summary>
        /// The sessions (but aExcept) for which aFilter(session, aFilterArgument) holds.
        /// </summary>
        public List<AwsServerSession> GetFilteredSessionList(Func<AwsServerSession, object, bool> aFilter, object aFilterArgument, AwsServerSession aExcept, bool aLoggedInOnly)
        {
            // Sessions are never null here, so a null aExcept excludes nothing.
            return GetSessions(aLoggedInOnly).FindAll(s => s != aExcept && aFilter(s, aFilterArgument));
        }

        /// <summary>
        /// The session of that user that has the project open.
        /// </summary>
        public AwsServerSession FindUser(Project aProject, Guid aUserGuid)
        {
            // Only logged-in sessions are searched, and the first match is returned, or null if
            // none matches.
            return GetSessions(true).Find(s => s.User != null && s.User.Guid == aUserGuid
                                               && s.CurrentProject != null && s.CurrentProject.Guid == aProject.Guid);
        }

        /// <summary>
        /// Another session of the same user that has the project open.
        /// </summary>
        public AwsServerSession IsProjectAlreadyOpen(User aUser, Project aProject, AwsServerSession aExcept)
        {
            // This is the same search as FindUser, but it skips aExcept, so the caller's own
            // session is not reported as the other one.
            return GetSessions(true).Find(s => s != aExcept && s.User != null && s.User.Guid == aUser.Guid
                                               && s.CurrentProject != null && s.CurrentProject.Guid == aProject.Guid);
        }

        public List<AwsServerSession> GetUsersWorkingOnProject(Guid aProjectGuid)
        {
            return GetSessions(true).FindAll(s => s.CurrentProject != null && s.CurrentProject.Guid == aProjectGuid);
        }

        /// <summary>
        /// Lists every session, logged in or not. Null values are written as empty strings so each
        /// Session element has all seven attributes.
        /// </summary>
        public QmlElementNode GetSessionDump()
        {
            var lDump = new QmlElementNode("Sessions");
            foreach (var lSession in GetSessions(false))
            {
                lDump.AddNode(new QmlElementNode("Session",
                    "ConnectionId", lSession.ConnectionId.ToString(),
                    "SessionId", lSession.SessionId.ToString(),
                    "State", lSession.State.ToString(),
                    "User", lSession.User != null ? lSession.User.LoginName : string.Empty,
                    "Machine", lSession.MachineName ?? string.Empty,
                    "Project", lSession.CurrentProject != null ? lSession.CurrentProject.Guid.ToString() : string.Empty,
                    "ClientVersion", lSession.ClientVersion ?? string.Empty));
            }
            return lDump;
        }

        #endregion

        #region notifications

        /// <summary>
        /// Each message is posted first and then aAction runs for that session, one session after
        /// another.
        /// </summary>
        private void PostToSessions(MessageBase aMessage, IEnumerable<AwsServerSession> aSessions, Action<AwsServerSession> aAction = null)
        {
            foreach (var lSession in aSessions)
            {
                MessageSender.PostMessage(aMessage, lSession.ConnectionId);
                if (aAction != null)
                {
                    aAction(lSession);
                }
            }
        }

        /// <summary>
        /// Every connection, logged in or not. Messages are written before the call returns.
        /// </summary>
        public void BroadcastToAll(RequestContext aContext, MessageBase aMessage, bool aWaitUntilSent)
        {
            // Goes to every session in the dictionary, including those that have not logged in.
            PostToSessions(aMessage, GetSessions(false));
        }

        /// <summary>
        /// Every logged-in client but the requester.
        /// </summary>
        public void BroadcastToAllButMe(RequestContext aContext, MessageBase aMessage)
        {
            // Without a context, lMe is -1 and no session is left out.
            int lMe = aContext != null ? aContext.SenderId : -1;
            PostToSessions(aMessage, GetSessions(true).FindAll(s => s.ConnectionId != lMe));
        }

        /// <summary>
        /// Every client that has the project open; aAction runs for each of them.
        /// </summary>
        public void BroadcastToAllProjectMembers(RequestContext aContext, Guid aProjectGuid, MessageBase aMessage, bool aWaitUntilSent, Action<AwsServerSession> aAction = null)
        {
            // Only logged-in sessions whose current project has that Guid get the message.
            PostToSessions(aMessage, GetUsersWorkingOnProject(aProjectGuid), aAction);
        }

        public void BroadcastToAllProjectMembersButMe(RequestContext aContext, Guid aProjectGuid, MessageBase aMessage)
        {
            int lMe = aContext != null ? aContext.SenderId : -1;
            PostToSessions(aMessage, GetUsersWorkingOnProject(aProjectGuid).FindAll(s => s.ConnectionId != lMe));
        }

        public void BroadcastToSessionList(RequestContext aContext, MessageBase aMessage, List<AwsServerSession> aSessions)
        {
            PostToSessions(aMessage, aSessions);
        }

        public void ProjectsChanged(RequestContext aContext)
        {
            ProjectsChanged(aContext, Guid.Empty);
        }

        public void ProjectsChanged(RequestContext aContext, Guid aProjectGuid)
        {
            // A request from connection 7 excludes only connection 7. Without a context the
            // exclusion list is empty.
            ProjectsChanged(aContext, aProjectGuid, aContext != null ? new List<int> { aContext.SenderId } : new List<int>());
        }

        /// <summary>
        /// Tells the logged-in clients, but the given connections, that the project list (or that project) changed.
        /// </summary>
        public void ProjectsChanged(RequestContext aContext, Guid aProjectGuid, List<int> aExcludedConnections)
        {
            // GuidRef is Guid.Empty when the call comes through the overload that takes no
            // project.
            var lMessage = new ClientNotifyEventMessage(this) { EventType = ClientNotificationEventType.Refresh, GuidRef = aProjectGuid };
            PostToSessions(lMessage, GetSessions(true).FindAll(s => !aExcludedConnections.Contains(s.ConnectionId)));
        }

        /// <summary>
        /// Tells the user's clients its new right on the project; a client that has the project open works on
        /// with that right, or leaves the project when no right is left.
        /// </summary>
        public void PostUpdateUserInProject(Guid aUserGuid, Guid aProjectGuid, RightLevel aRightLevel)
        {
            // One message object is built and posted to every logged-in session of that user,
            // whether or not it has this project open.
            var lMessage = new UpdateUserInProjectMessage(this) { ProjectGuidRef = aProjectGuid, UserGuidRef = aUserGuid, RightLevel = aRightLevel };
            foreach (var lSession in GetSessions(true).FindAll(s => s.User != null && s.User.Guid == aUserGuid))
            {
                if (lSession.CurrentProject != null && lSession.CurrentProject.Guid == aProjectGuid)
                {
                    // With NoAccess, the session's lock reservations are released before its
                    // current project is cleared. Any other level is written onto the session's
                    // project object.
                    if (aRightLevel == RightLevel.NoAccess)
                    {
                        LockManager.ReleaseLockReservations(lSession);
                        lSession.CurrentProject = null;
                    }
                    else
                    {
                        lSession.CurrentProject.RightLevel = aRightLevel;
                    }
                }
                MessageSender.PostMessage(lMessage, lSession.ConnectionId);
            }
        }

        #endregion
    }
}
