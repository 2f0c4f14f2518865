/*
 * Holds the processor's per-project runtime state and the checks built on it.
 * SetCalculatedProjectProperties derives, for one session, how many others work on a project,
 * whether it may be opened and the user's right, reading the temporary disablement that
 * TemporaryDisableProject sets and RemoveTemporaryProjectLock lifts. Partition infos and
 * partitioning contexts are cached per project Guid; each dictionary is locked on itself, and each
 * context is also locked on its own while StartPartitioning and EndPartitioning decide who owns
 * it. AllowBlobAccess decides blob reads from the session's authentication and project access.
 */
using System;
using System.Collections.Generic;
using Elravo.Comm.Rpc;
using Elravo.Server.Shared.Rows;

namespace Elravo.Server.Server
{
    public partial class ServerAwsProcessor
    {
        /// <summary>
        /// Records who disabled a project and with which token; both must match for
        /// RemoveTemporaryProjectLock to lift it.
        /// </summary>
        private class TemporaryProjectLock
        {
            public Guid User;
            public string Token;
        }

        /// <summary>
        /// Each of these dictionaries serves as its own lock object.
        /// </summary>
        private readonly Dictionary<Guid, AwsPartitionInfo> mPartitionInfos = new Dictionary<Guid, AwsPartitionInfo>();
        private readonly Dictionary<Guid, PartitioningContext> mPartitioningContexts = new Dictionary<Guid, PartitioningContext>();
        /// <summary>
        /// At most one entry per project; disabling again replaces the earlier holder and token.
        /// </summary>
        private readonly Dictionary<Guid, TemporaryProjectLock> mDisabledProjects = new Dictionary<Guid, TemporaryProjectLock>();

        /// <summary>
        /// Fills what the server computes: the users working on the project (but this session), whether this
        /// session may open it, and the right of the session's user.
        /// </summary>
        public void SetCalculatedProjectProperties(AwsServerSession aSession, Project aProject)
        {
            // The requesting session is left out by reference. Example: three sessions on the
            // project, this one among them, gives 2.
            aProject.UsersCurrentlyWorking = GetUsersWorkingOnProject(aProject.Guid).FindAll(s => s != aSession).Count;

            aProject.IsAvailable = true;
            aProject.ReasonCode = Project.ReasonCodes.None;
            // Checked in order and only the first reason is kept: deactivated outranks disabled,
            // which outranks an exclusive lock.
            if (!aProject.Active)
            {
                aProject.IsAvailable = false;
                aProject.ReasonCode = Project.ReasonCodes.ProjectDeactivated;
            }
            else if (IsProjectDisabled(aProject.Guid))
            {
                aProject.IsAvailable = false;
                aProject.ReasonCode = Project.ReasonCodes.ProjectDisabled;
            }
            else if (aProject.ExclusivelyLocked && aSession.User != null
                     && (aProject.IdLocker != aSession.User.Guid || !string.Equals(aProject.ExclusiveLockedAt, aSession.MachineName, StringComparison.InvariantCultureIgnoreCase)))
            {
                // The exclusive lock blocks unless both the locker's user Guid and the machine
                // name (compared case-insensitively) are the session's; a session without a user
                // is never blocked by it. Example: same user on another machine gives
                // ProjectLockedExclusively.
                aProject.IsAvailable = false;
                aProject.ReasonCode = Project.ReasonCodes.ProjectLockedExclusively;
            }

            // Without a user, RightLevel keeps whatever value it had; with a user but no primary
            // right it becomes NoAccess.
            if (aSession.User != null)
            {
                PrimaryRight lRight = Database.FindPrimaryRight(aSession.User, aProject);
                aProject.RightLevel = lRight != null ? lRight.RightLevel : RightLevel.NoAccess;
            }
        }

        public void UpdateLastChange(Guid aProjectGuid)
        {
            Database.UpdateProjectLastChange(aProjectGuid);
        }

        /// <summary>
        /// The cached partition info of the project, null when none is cached.
        /// </summary>
        public AwsPartitionInfo GetPartitioningInfo(Guid aProjectGuid)
        {
            lock (mPartitionInfos)
            {
                AwsPartitionInfo lInfo;
                // On a miss TryGetValue leaves lInfo null, which is returned.
                mPartitionInfos.TryGetValue(aProjectGuid, out lInfo);
                return lInfo;
            }
        }

        public void SetPartitioningInfo(Guid aProjectGuid, AwsPartitionInfo aInfo)
        {
            lock (mPartitionInfos)
            {
                mPartitionInfos[aProjectGuid] = aInfo;
            }
        }

        public PartitioningContext GetPartitioningContext(Guid aProjectGuid)
        {
            lock (mPartitioningContexts)
            {
                PartitioningContext lContext;
                // Contexts are created on first request and never removed here, so every caller
                // locks the same object for a project.
                if (!mPartitioningContexts.TryGetValue(aProjectGuid, out lContext))
                {
                    lContext = new PartitioningContext(this);
                    mPartitioningContexts[aProjectGuid] = lContext;
                }
                return lContext;
            }
        }

        /// <summary>
        /// Starts the repartitioning of the project for the session; returns the session that already does it, if any.
        /// </summary>
        public AwsServerSession StartPartitioning(AwsServerSession aSession, Guid aProjectGuid)
        {
            PartitioningContext lContext = GetPartitioningContext(aProjectGuid);
            lock (lContext)
            {
                // If another connection owns the active context but its session is gone, that
                // owner is dropped and this session takes over; a restart by the same connection
                // also just calls Start again.
                if (lContext.Active && lContext.ConnectionId != aSession.ConnectionId)
                {
                    AwsServerSession lOther = GetSession(lContext.ConnectionId);
                    if (lOther != null)
                    {
                        return lOther;
                    }
                }
                lContext.Start(aSession.ConnectionId);
                return null;
            }
        }

        public void EndPartitioning(AwsServerSession aSession, Guid aProjectGuid)
        {
            EndPartitioning(aProjectGuid, aSession.ConnectionId);
        }

        /// <summary>
        /// Ends the repartitioning of the project when that connection started it.
        /// </summary>
        public void EndPartitioning(Guid aProjectGuid, int aConnectionId)
        {
            PartitioningContext lContext = GetPartitioningContext(aProjectGuid);
            lock (lContext)
            {
                // Only the connection that started the run can clear it; calls from any other
                // connection change nothing.
                if (lContext.ConnectionId == aConnectionId)
                {
                    lContext.Clear();
                }
            }
        }

        public void EnterExclusiveMode(RequestContext aContext, Project aProject)
        {
            Database.EnterExclusiveMode(aProject);
        }

        public void LeaveExclusiveMode(RequestContext aContext, Guid aProjectGuid, string aPartitionHash, int aSaveFileVersion)
        {
            Database.LeaveExclusiveMode(aProjectGuid, aPartitionHash, aSaveFileVersion);
        }

        /// <summary>
        /// Nobody may open the project until the token's holder concludes (InitiateTerminateAllClaims).
        /// </summary>
        public void TemporaryDisableProject(Guid aProjectGuid, Guid aUserGuid, string aToken)
        {
            lock (mDisabledProjects)
            {
                // Replaces any existing lock on the project.
                mDisabledProjects[aProjectGuid] = new TemporaryProjectLock { User = aUserGuid, Token = aToken };
            }
        }

        /// <summary>
        /// Lifts the temporary lock when user and token match it.
        /// </summary>
        public bool RemoveTemporaryProjectLock(Guid aProjectGuid, Guid aUserGuid, string aToken)
        {
            lock (mDisabledProjects)
            {
                TemporaryProjectLock lLock;
                // The token is compared ordinally and case-sensitively; a wrong user or token
                // returns false and keeps the project disabled.
                if (mDisabledProjects.TryGetValue(aProjectGuid, out lLock) && lLock.User == aUserGuid && lLock.Token == aToken)
                {
                    mDisabledProjects.Remove(aProjectGuid);
                    return true;
                }
                return false;
            }
        }

        public bool IsProjectDisabled(Guid aProjectGuid)
        {
            lock (mDisabledProjects)
            {
                return mDisabledProjects.ContainsKey(aProjectGuid);
            }
        }

        /// <summary>
        /// Images for any logged-in client; a project's partition info for the users with access to that project.
        /// </summary>
        public bool AllowBlobAccess(RequestContext aContext, Blob aBlob)
        {
            var lSession = aContext.Session as AwsServerSession;
            // Contexts without an authenticated AwsServerSession are refused before the blob type
            // is looked at.
            if (lSession == null || !lSession.IsAuthenticated)
            {
                return false;
            }
            if (aBlob.BlobType == BlobType.Image)
            {
                return true;
            }
            // A blob other than an image is treated as belonging to the project whose Guid equals
            // the blob's Guid; with no such project access is refused.
            var lProject = Database.FindRowByPrimaryKey<Project>(aBlob.Guid);
            return lProject != null && Database.HasProjectAccess(lSession.User, lProject);
        }
    }
}
