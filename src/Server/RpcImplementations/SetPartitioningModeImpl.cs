/*
 * Implements the server side of several remote calls: project repartitioning, claim termination,
 * password changes, closing, deactivating and deleting projects, lock commits and a debug dump.
 * Each class overrides DoWork or CustomActions, reads its command message from the request
 * context, checks session, project and rights, and signals every failure by throwing
 * AbortProcessingException with a status code. Results go back through mPayload or error tags;
 * DoWork itself returns null. Repartitioning runs as a sequence of calls that share a partitioning
 * context per project: Start, Prepare, Publish, then Commit, CommitAndUnlockMyPartitions or Abort.
 * UpdatePartitionInfo writes the new partition info to the database and then to the in-memory
 * copy.
 */
using System;
using System.Collections.Generic;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Messages;
using Elravo.Server.Shared.Rows;
using Elravo.Comm.Message;
using Elravo.Comm.Processors;
using Elravo.Comm.Rpc;
using Elravo.Utils;
using Elravo.Utils.Qml;
using System.Diagnostics.Contracts;
using Elravo.Server.Shared.Qml;
using Elravo.Utils.StaticUtils;

namespace Elravo.Server.Server.RpcImplementations
{
    public class SetPartitioningModeImpl : ServerRpcImplementation
    {
        #region Constructors
        public SetPartitioningModeImpl(RpcImplementation aOther)
            : base(aOther)
        {
        } // ctor

        public SetPartitioningModeImpl(RequestContext aContext)
            : base(aContext)
        {
        } //ctor
        #endregion Constructors

        #region Protected Functions
        /// <summary>
        /// Checks run before dispatch: the message type, a live session, and that the session's
        /// open project is the one the message names. Only project admins may use any mode except
        /// Restore. For example, a non-admin sending Publish gets AccessDenied, while the same user
        /// sending Restore goes on to CheckRefreshAllowed. Start, Prepare, Publish and Commit or
        /// Abort are separate calls that share state through the project's partitioning context. An
        /// unhandled mode value falls to the default branch and aborts with DataInconsistent.
        /// </summary>
        protected override MessageBase DoWork()
        {
            SetPartitioningModeMessage message = Context.CommandMessage as SetPartitioningModeMessage;
            if (message == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "Expected message not given");
            }

            if (Session == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "Session has vanished");
            }

            if ((Session.CurrentProject == null) || (Session.CurrentProject.Guid != message.ProjectId))
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "Wrong project");
            }

            // only allow others as project admins
            if ((Session.RightLevel != RightLevel.ProjectAdmin) && (message.Mode != PartitioningMode.Restore))
            {
                throw new AbortProcessingException(RpcStatusCodes.AccessDenied, "Only allowed to project admins");
            }

            switch (message.Mode)
            {
                case PartitioningMode.Start:
                    StartPartitioningMode(message);
                    break;

                case PartitioningMode.Prepare:
                    PreparePartitioningMode(message);
                    break;

                case PartitioningMode.Publish:
                    EnterPublishingMode(message);
                    break;
                
                case PartitioningMode.Commit:
                    CommitPartitioning(message, true);
                    break;

                case PartitioningMode.CommitAndUnlockMyPartitions:
                    CommitPartitioning(message, false);
                    break;

                case PartitioningMode.Abort:
                    AbortPartitioning(message);
                    break;

                case PartitioningMode.Notify:
                    NotifyPartitioning(message);
                    break;

                case PartitioningMode.Restore:
                    CheckRefreshAllowed(message);
                    break;

                default:
                    throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "Unknown Mode: '{0}'", message.Mode);
            }

            return null;
        } // DoWork

        /// <summary>
        /// Handles Restore by comparing the client's partition data with the server's current info
        /// and succeeding only when they match. It is refused while the project is exclusively
        /// locked. Any partition that was added or removed aborts with NeedsFullUpdate, so the
        /// client must reload in full instead of reusing its local state. For example, if the
        /// client lists three partitions and the server lists the same three, both lists are empty
        /// and the call succeeds.
        /// </summary>
        private void CheckRefreshAllowed(SetPartitioningModeMessage aMessage)
        {
            if (Session.CurrentProject.ExclusivelyLocked)
            {
                throw new AbortProcessingException(RpcStatusCodes.AccessDenied);
            }

            var partitioningData = aMessage.PartData;
            var projectId = aMessage.ProjectId;

            if ((Session.CurrentProject == null) || (Session.CurrentProject.Guid != projectId))
            {
                throw new AbortProcessingException(RpcStatusCodes.InvalidState, "No or wrong project found");
            }

            if (partitioningData == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing, "Partitioning data required");
            }

            // The server's current info comes first, and the client's bytes are parsed into an
            // AwsPartitionInfo so the two can be compared as objects.
            AwsPartitionInfo currentPartitioningInfo = Aws.GetPartitioningInfo(aMessage.ProjectId);
            List<Guid> addedPartitions, removedPartitions;
            currentPartitioningInfo.CalculateDifference(new AwsPartitionInfo(partitioningData), out addedPartitions, out removedPartitions);

            if (addedPartitions.Count > 0 || removedPartitions.Count > 0)
            {
                throw new AbortProcessingException(RpcStatusCodes.NeedsFullUpdate);
            }
        }

        /// <summary>
        /// Notify is the reverse of Restore. It needs the project to be exclusively locked, and it
        /// stores the client-supplied bytes as the new partition info through UpdatePartitionInfo.
        /// UpdatePartitionInfo parses and validates those bytes and aborts if PartData is null.
        /// </summary>
        private void NotifyPartitioning(SetPartitioningModeMessage aMessage)
        {
            if (!Session.CurrentProject.ExclusivelyLocked)
            {
                throw new AbortProcessingException(RpcStatusCodes.AccessDenied);
            }

            var partitioningData = aMessage.PartData;
            var projectId = aMessage.ProjectId;

            if ((Session.CurrentProject == null) || (Session.CurrentProject.Guid != projectId))
            {
                throw new AbortProcessingException(RpcStatusCodes.InvalidState, "No or wrong project found");
            }

            UpdatePartitionInfo(projectId, partitioningData);
        }

        /// <summary>
        /// Abort ends the session's partitioning for the project without writing any pending
        /// partition info.
        /// </summary>
        private void AbortPartitioning(SetPartitioningModeMessage aMessage)
        {
            Aws.EndPartitioning(Session, aMessage.ProjectId);
        }

        /// <summary>
        /// Finishes a repartitioning that Start began and Publish filled with PendingPartitionInfo.
        /// Partitions in the first difference list are deleted: each is locked and then unlocked,
        /// and the other members are told. When aKeepClaims is true (mode Commit), the caller
        /// claims every partition in the second list. When it is false
        /// (CommitAndUnlockMyPartitions), every lock the user holds from this machine is revoked.
        /// After that, the pending info is stored, project properties are recomputed, partitioning
        /// ends, and the project is marked as changed.
        /// </summary>
        private void CommitPartitioning(SetPartitioningModeMessage aMessage, Boolean aKeepClaims)
        {
            var partitioningContext = Aws.GetPartitioningContext(aMessage.ProjectId);
            if (!partitioningContext.Active)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "Expecting a valid, active partitioning context");
            }

            // calculate partitions kicked out by a commit (deleted)
            AwsPartitionInfo oldPartitionInfo = Aws.GetPartitioningInfo(aMessage.ProjectId);
            List<Guid> removedPartitions, addedPartitions;
            // The pending info from Publish is compared with the stored info; the two out lists
            // feed the delete loop and the claim loop below.
            oldPartitionInfo.CalculateDifference(partitioningContext.PendingPartitionInfo, out removedPartitions, out addedPartitions);

            foreach (Guid removed in removedPartitions)
            {
                // in order to remove make sure we first lock then 'release' the lock
                var lockToRemove = Aws.LockManager.CreateLock(Session, removed, Guid.Empty);
                Aws.LockManager.UnlockPartition(Session.CurrentProject, lockToRemove);
                var notification = new PartitionStateNotificationMessage(Aws)
                {
                    Lock = lockToRemove, 
                    EventType = PartitionStateType.DeletedPartition, 
                    HasChanges = true
                };
                // Each deleted partition gets its own broadcast with HasChanges set, sent to every
                // project member except the caller.
                Aws.BroadcastToAllProjectMembersButMe(mContext, lockToRemove.IdProject, notification);
            }

            if (aKeepClaims)
            {
                foreach (Guid added in addedPartitions)
                {
                    // Each partition in the second difference list is claimed for the current
                    // session. TryLockPartition returns a lock that already exists; in that case a
                    // warning is logged and the partition is skipped without commit or broadcast.
                    var lockToReplace = Aws.LockManager.CreateLock(Session, added);
                    var existingLock = Aws.LockManager.TryLockPartition(aMessage.ProjectId, lockToReplace);
                    if (existingLock != null)
                    {
                        Aws.Logger.Warning("Existing lock found for newly created partition");
                        continue;
                    }

                    // Committing the lock and then sending ReplacedLock followed by LockObtained
                    // tells the other clients that the caller now holds the new partition.
                    Aws.LockManager.CommitPartitionLock(aMessage.ProjectId, lockToReplace);
                    var notificationReplace = new PartitionStateNotificationMessage(Aws)
                    {
                        Lock = lockToReplace, 
                        EventType = PartitionStateType.ReplacedLock
                    };

                    Aws.BroadcastToAllProjectMembersButMe(mContext, lockToReplace.IdProject, notificationReplace);
                    notificationReplace = new PartitionStateNotificationMessage(Aws)
                    {
                        Lock = lockToReplace,
                        EventType = PartitionStateType.LockObtained
                    };
                    Aws.BroadcastToAllProjectMembersButMe(mContext, lockToReplace.IdProject, notificationReplace);
                }
            }
            else
            {
                // Every project lock is checked, and a lock is released only when both the user
                // Guid and the machine name match. The machine name comparison ignores case, so
                // "PC1" and "pc1" count as the same machine. Locks the same user holds from other
                // machines are kept.
                foreach (Lock lockToRemove in Aws.LockManager.GetLocks(aMessage.ProjectId))
                {
                    if (lockToRemove.IdLocker == Session.User.Guid && lockToRemove.MachineName.Equals(Session.MachineName, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        Aws.LockManager.UnlockPartition(aMessage.ProjectId, lockToRemove);
                        var notification = new PartitionStateNotificationMessage(Aws)
                        {
                            Lock = lockToRemove, 
                            EventType = PartitionStateType.LockRevoked, 
                            HasChanges = true
                        };

                        Aws.BroadcastToAllProjectMembersButMe(mContext, lockToRemove.IdProject, notification);
                    }
                }
            }

            // The pending info is read from the context before EndPartitioning runs, and only the
            // object form is passed, so UpdatePartitionInfo builds the bytes with ToBytes.
            UpdatePartitionInfo(aMessage.ProjectId, null, partitioningContext.PendingPartitionInfo);
            Aws.SetCalculatedProjectProperties(Session, Session.CurrentProject);
            Aws.EndPartitioning(Session, aMessage.ProjectId);
            Aws.UpdateLastChange(Session.CurrentProject.Guid);
            Aws.ProjectsChanged(Context, aMessage.ProjectId);
        } //  CommitPartitioning

        /// <summary>
        /// Publish stores the client's new layout as PendingPartitionInfo in the active context and
        /// writes nothing to the database; Commit reads it later.
        /// </summary>
        private void EnterPublishingMode(SetPartitioningModeMessage aMessage)
        {
            if (aMessage.PartData == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "the new partition info is expected when entering publishing mode");
            }

            var partitioningContext = Aws.GetPartitioningContext(aMessage.ProjectId);
            if (!partitioningContext.Active)
            {
                throw new AbortProcessingException(RpcStatusCodes.InvalidState, "expect valid, active repartitioning context");
            }

            partitioningContext.PendingPartitionInfo = new AwsPartitionInfo(aMessage.PartData);
        } // EnterPublishingMode

        /// <summary>
        /// Start fails with NeedExclusiveModeToCleanup when the project has no partitioning info.
        /// StartPartitioning returns another session that is already partitioning this project; it
        /// returns null when the caller got the context.
        /// </summary>
        private void StartPartitioningMode(SetPartitioningModeMessage aMessage)
        {
            var partInfo = Aws.GetPartitioningInfo(aMessage.ProjectId);
            if (partInfo == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.NeedExclusiveModeToCleanup);
            }

            AwsServerSession otherSession = Aws.StartPartitioning(Session, aMessage.ProjectId);

            if (otherSession != null)
            {
                // The error tags tell the client who blocks it: a fixed reason plus the other
                // session's user display name and machine name, which are sent along with
                // CantEnterPartitioningMode.
                mEnvelope.ErrorTags["Reason"] = "rc_part";
                mEnvelope.ErrorTags["User"] = otherSession.User.DisplayName;
                mEnvelope.ErrorTags["Machine"] = otherSession.MachineName;
                throw new AbortProcessingException(RpcStatusCodes.CantEnterPartitioningMode);
            }
        } // StartPartitioningMode

        /// <summary>
        /// Prepare only moves the active context's CurrentMode to Prepare.
        /// InitiateTerminateAllClaimsImpl reads that mode and refuses to run while it is set.
        /// </summary>
        private void PreparePartitioningMode(SetPartitioningModeMessage aMessage)
        {
            var partitioningContext = Aws.GetPartitioningContext(aMessage.ProjectId);
            if (!partitioningContext.Active)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "Expecting valid, active partitioning context");
            }

            partitioningContext.CurrentMode = PartitioningMode.Prepare;
        } // PreparePartitioningMode
        #endregion Protected Functions

        #region Private Functions
        /// <summary>
        /// Accepts the partition info as raw bytes, as an object, or both, and fills in the form
        /// that is missing. For example, Notify passes bytes only, so they are parsed; Commit
        /// passes an object only, so its bytes come from ToBytes. The object must report Valid
        /// before anything is stored. The database blob and the project's partition hash are
        /// updated first, and the in-memory copy last.
        /// </summary>
        private void UpdatePartitionInfo(Guid aProjectGuid, byte[] aPartitionInfoBytes = null, AwsPartitionInfo aPartitionInfo = null)
        {
            // At least one form is required; when both are null there is nothing to store.
            if (aPartitionInfo == null && aPartitionInfoBytes == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "Expecting at least one form of partitioning info");
            }

            if (aPartitionInfoBytes == null)
            {
                Contract.Assert(aPartitionInfo != null);
                aPartitionInfoBytes = aPartitionInfo.ToBytes();
            }

            if (aPartitionInfo == null)
            {
                aPartitionInfo = new AwsPartitionInfo(aPartitionInfoBytes);
            }

            // Valid is checked on the object even when it came from raw bytes, so corrupt or
            // wrong-version data is rejected before the database is touched.
            if (!aPartitionInfo.Valid)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "PartitionInfo has wrong version or is corrupt");
            }

            // store new partitioning info in database
            Blob partitionInfo = Aws.Database.FindRowByPrimaryKey<Blob>(aProjectGuid);
            // The event log text holds the readable form of the previous info, when a blob exists,
            // followed by the new info, so a change can be traced afterwards.
            string oldContent = partitionInfo != null ? "Old Partition Info:\r\n" + new AwsPartitionInfo(partitionInfo.BlobData) + "\r\n\r\n" : string.Empty;
            string newContent = oldContent + "New Partition Info:\r\n" + aPartitionInfo;
            Aws.Database.LogEvent(ServerEventType.UpdateInternalData, Session.User, Session.CurrentProject,
                string.Format("User '{0}' updates PartitionInfo for project '{1}'", Session.User.DisplayName, Session.CurrentProject.DisplayName), newContent);

            // The blob is keyed by the project Guid and stores the size and a SHA-1 fingerprint of
            // exactly the bytes it holds.
            Blob newPartitionInfo = new Blob
            {
                Guid = aProjectGuid,
                BlobType = BlobType.PartitionInfo,
                Size = aPartitionInfoBytes.Length,
                FingerPrint = CryptoUtils.GetHashAsString(HashType.Sha1Hash, aPartitionInfoBytes),
                BlobData = aPartitionInfoBytes
            };

            // A project with no partition-info blob yet gets an insert; otherwise the existing row
            // is overwritten.
            if (partitionInfo == null)
            {
                Aws.Database.InsertRow(newPartitionInfo);
            }
            else
            {
                Aws.Database.UpdateRow(newPartitionInfo);
            }

            // The project row's partition hash is kept in step with the stored blob.
            Aws.Database.UpdateRow("Projects", aProjectGuid, new Dictionary<PropertyInfoEx, object> { { Project.PartitionHashProperty, aPartitionInfo.GetPartitionHash() } });

            Aws.SetPartitioningInfo(aProjectGuid, aPartitionInfo);
        } // UpdatePartitionInfo
        #endregion Private Functions
    } // SetPartitioningModeImpl

    /// <summary>
    /// Prepares a project for terminating all claims: it issues a token, closes the project in
    /// every member session, and disables the project temporarily.
    /// </summary>
    public class InitiateTerminateAllClaimsImpl : ServerRpcImplementation
    {
        #region Constructors
        public InitiateTerminateAllClaimsImpl(RpcImplementation aOther)
            : base(aOther)
        {
        } // ctor

        public InitiateTerminateAllClaimsImpl(RequestContext aContext) : base(aContext) { } //ctor
        #endregion Constructors


        #region Protected Functions
        /// <summary>
        /// The caller must be a project admin and must not have a project open. The project's
        /// partitioning must not be in Publish, Commit, CommitAndUnlockMyPartitions or Prepare.
        /// Users still working on the project block the call unless the message sets AllowKick. The
        /// generated token goes into the payload and is also passed to TemporaryDisableProject.
        /// </summary>
        protected override MessageBase DoWork()
        {
            var message = Context.CommandMessage as InitiateTerminateAllClaimsMessage;

            if (message == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent);
            }

            var project = Aws.Database.FindRowByPrimaryKey<Project>(message.ProjectGuid);
            if (project == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.ProjectNotFound);
            }

            // Rights are read from the database for the user and project, because the session has
            // no project open.
            var right = Aws.Database.FindPrimaryRight(Session.User, project);
            if (right.RightLevel != RightLevel.ProjectAdmin)
            {
                throw new AbortProcessingException(RpcStatusCodes.AccessDenied);
            }

            if (Session.CurrentProject != null)
            {
                throw new AbortProcessingException(RpcStatusCodes.InvalidState);
            }

            var partitioningContext = Aws.GetPartitioningContext(message.ProjectGuid);
            // Partitioning modes that have moved past Start block the call, so claims are not
            // removed while a repartitioning is still being prepared, published or committed.
            if (partitioningContext.CurrentMode.IsAnyOf(PartitioningMode.Publish, PartitioningMode.Commit, PartitioningMode.CommitAndUnlockMyPartitions, PartitioningMode.Prepare))
            {
                throw new AbortProcessingException(RpcStatusCodes.InvalidState);
            }

            if (Aws.GetUsersWorkingOnProject(message.ProjectGuid).Count > 0 && !message.AllowKick)
            {
                throw new AbortProcessingException(RpcStatusCodes.UsersWorking);
            }

            // The token has three parts joined by underscores: project Guid, user Guid, and a
            // random 16-character crypto string.
            var token = string.Format("{0}_{1}_{2}", project.Guid, Session.User.Guid, CryptoUtils.CreateCryptoString(16));

            
            mPayload.ContentFrags.Add(new QmlElementNode("Token", "Value", token));

            var notification = new ClientNotifyEventMessage(Aws)
            {
                EventType = ClientNotificationEventType.ProjectLocked
            };

            // Each member session is sent ProjectLocked, and the callback clears that session's
            // CurrentProject. Members are therefore closed before the project is disabled.
            Aws.BroadcastToAllProjectMembers(Context, project.Guid, notification, true, aSession => aSession.CurrentProject = null);
            Aws.TemporaryDisableProject(project.Guid, Session.User.Guid, token);
            Aws.ProjectsChanged(Context, project.Guid, new List<int>());

            return null;
        } // DoWork
        #endregion Protected Functions
    } // InitiateTerminateAllClaimsImpl

    /// <summary>
    /// Changes a user's password hash. The server admin can change any user's password; every other
    /// user can change only their own.
    /// </summary>
    public class ChangePasswordImpl : ServerRpcImplementation
    {
        #region Constructors
        public ChangePasswordImpl(RpcImplementation aOther) : base(aOther) { } // ctor
        public ChangePasswordImpl(RequestContext aContext) : base(aContext) {  } //ctor
        #endregion Constructors

        #region Protected Functions
        /// <summary>
        /// Only a non-admin must prove the old password. ValidateUser is given the old hash and the
        /// session salt, and a null result ends in InvalidPassword. When the server admin sets a
        /// password, MustChangePassword is also set, so the user has to pick a new one. The update
        /// must hit exactly one row; after it succeeds, an SVN auth update is scheduled.
        /// </summary>
        protected override MessageBase DoWork()
        {
            var message = mContext.CommandMessage as ChangePasswordMessage;
            if (message == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);
            }

            // determine, whether it is the admin changing a password or somebody for his own password
	        // Server-Admins are allowed to change any other user password, regular users only their own.
            var otherUserId = new Guid(message.UserGuid);
            bool isServerAdmin;
            // The caller counts as server admin only when its Guid equals User.ServerAdminGuid.
            // For example, a regular user who passes another user's Guid is refused with
            // AccessDenied before any database lookup.
            if (Session.User.Guid == User.ServerAdminGuid)
            {
                isServerAdmin = true;
            }
            else
            {
                if (Session.User.Guid != otherUserId)
                {
                    throw new AbortProcessingException(RpcStatusCodes.AccessDenied);
                }

                isServerAdmin = false;
            }

            var user = Aws.Database.FindUser(otherUserId);
            if (user == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.UserNotFound);
            }

            // verify password of current user if needed
            if (!isServerAdmin)
            {
                // On a wrong old password this replaces user with null, and the null check below
                // turns that into InvalidPassword.
                user = Aws.Database.ValidateUser(user, message.OldPasswordHash, Session.Salt);
            }

            if (user != null)
            {
                // change the user's password as well as the must-change flag
                var dict = new Dictionary<PropertyInfoEx, object> { { User.PasswordProperty, message.NewPasswordHash } };
                if (isServerAdmin)
                {
                    dict[User.MustChangePasswordProperty] = true;
                }
                var rows = Aws.Database.UpdateRow("Users", user.Guid, dict);

                // Any row count other than one is reported as UserNotFound, and no auth update is
                // scheduled.
                if (rows == 1)
                {
                    Aws.ScheduleSvnAuthUpdate(3);
                }
                else
                {
                    throw new AbortProcessingException(RpcStatusCodes.UserNotFound);
                }
            }
            else
            {
                throw new AbortProcessingException(RpcStatusCodes.InvalidPassword);
            }

            return null;
        } // DoWork
        #endregion Protected Functions
    } // ChangePasswordImpl

    /// <summary>
    /// Closes the session's current project, either on an explicit close request or as part of
    /// logout or opening another project.
    /// </summary>
    public class CloseProjectImpl : ServerRpcImplementation
    {
        #region Constructors
        public CloseProjectImpl(RpcImplementation aOther) : base(aOther) { } // ctor
        public CloseProjectImpl(RequestContext aContext) : base(aContext) { } //ctor
        #endregion Constructors

        #region Protected Functions
        /// <summary>
        /// Does nothing when no project is open. An explicit CloseProjectMessage must name the open
        /// project. It releases lock reservations, and it can leave exclusive mode and delete all
        /// locks. It returns the project in the payload and records the client's max id. Logout and
        /// OpenProject do a shorter cleanup without these steps. In both paths CurrentProject is
        /// cleared last, so the calls before it still see the open project.
        /// </summary>
        protected override MessageBase DoWork()
        {
            var project = Session.CurrentProject;

            if (project != null)
            {
                CloseProjectMessage closeProjectMessage = Context.CommandMessage as CloseProjectMessage;
                if (closeProjectMessage != null)
                {
                    if (project.Guid != closeProjectMessage.ProjectGuid)
                    {
                        throw new AbortProcessingException(RpcStatusCodes.InvalidState);
                    }

                    Aws.LockManager.ReleaseLockReservations(Session);
                    // When the client leaves exclusive mode, it passes its partition hash and save
                    // file version, and afterwards every lock on the project is removed.
                    if (closeProjectMessage.LeaveExclusiveMode)
                    {
                        Aws.LeaveExclusiveMode(Context, closeProjectMessage.ProjectGuid, closeProjectMessage.PartitionHash, closeProjectMessage.SaveFileVersion);
                        Aws.LockManager.DeleteAllLocks(closeProjectMessage.ProjectGuid);
                    }

                    mPayload.ContentFrags.Add(project);
                    Aws.ProjectsChanged(Context, project.Guid);
                    Aws.Database.UpdateMaxIdForClient(Session.ClientId, closeProjectMessage.MaxId);
                    Aws.EndPartitioning(project.Guid, Session.ConnectionId);
                    Session.CurrentProject = null;
                }
                else // its probably a Logout or OpenProject Message
                {
                    // Any other message type reaching this path while a project is open is refused
                    // with InvalidState.
                    if ((Context.CommandMessage is LogoutMessage) || (Context.CommandMessage is OpenProjectMessage))
                    {
                        Aws.LockManager.ReleaseLockReservations(Session);
                        Aws.ProjectsChanged(Context, project.Guid);
                        Aws.EndPartitioning(project.Guid, Session.ConnectionId);
                        Session.CurrentProject = null;   
                    }
                    else
                    {
                        throw new AbortProcessingException(RpcStatusCodes.InvalidState);       
                    }
                           
                }
            }

            return null;
        } // DoWork
        #endregion Protected Functions
    } // CloseProjectImpl

    /// <summary>
    /// Turns a lock the client names by partition and lock Guid into a committed lock in the
    /// current project. Other members receive LockObtained, and the project list is marked as
    /// changed.
    /// </summary>
    public class CommitPartitionLockImpl : ServerRpcImplementation
    {
        #region Constructors
        public CommitPartitionLockImpl(RpcImplementation aOther) : base(aOther) { } // ctor
        public CommitPartitionLockImpl(RequestContext aContext) : base(aContext) { } //ctor
        #endregion Constructors

        #region Protected Functions
        protected override MessageBase DoWork()
        {
            var message = Context.CommandMessage as CommitPartitionLockMessage;
            if (message == null || Session == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing, "wrong message or missing session");
            }

            if (Session.CurrentProject.Guid != message.ProjectGuid)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "wrong project");
            }

            var lockToCommit = Aws.LockManager.CreateLock(Session, message.PartitionGuid, message.LockGuid);
            Aws.LockManager.CommitPartitionLock(Session.CurrentProject, lockToCommit);

            var notification = new PartitionStateNotificationMessage(Aws)
            {
                Lock = lockToCommit, 
                EventType = PartitionStateType.LockObtained
            };

            Aws.BroadcastToAllProjectMembersButMe(mContext, lockToCommit.IdProject, notification);
            Aws.ProjectsChanged(Context, lockToCommit.IdProject);

            return null;
        } // DoWork
        #endregion Protected Functions
    } // CommitPartitionLockImpl

    public class DeactivateProjectImpl : ProjectChangeBaseImpl
    {
        #region Constructors
        public DeactivateProjectImpl(RpcImplementation aOther) : base(aOther) { } // ctor
        public DeactivateProjectImpl(RequestContext aContext) : base(aContext) { } //ctor
        #endregion Constructors

        #region Protected Functions
        /// <summary>
        /// Marks the project inactive in the database, tells the other members who deactivated it,
        /// and logs the event. DeleteProjectImpl accepts only inactive projects, so deactivation
        /// must happen before deletion.
        /// </summary>
        protected override MessageBase CustomActions(Project aProject)
        {
            Aws.Database.SetProjectActive(aProject.Guid, false);
            var notification = new ClientNotifyEventMessage((ProcessorBase)Context.Processor) 
            {
                EventType = ClientNotificationEventType.ProjectDeactivated,
                UserName = Session.User.ToString()
            };

            Aws.BroadcastToAllProjectMembersButMe(Context, aProject.Guid, notification);
            Aws.ProjectsChanged(Context, aProject.Guid);
            Aws.Database.LogEvent(ServerEventType.DeactivateProject, Session.User, null,
                string.Format("User '{0}' just de-activated project '{1}'.", Session.User.ToString(), aProject.ToString()), null);
            return null;
        } // CustomActions
        #endregion Protected Functions
    } // DeactivateProjectImpl

    /// <summary>
    /// Returns debug information only when the server runs with the "awsd" command-line switch.
    /// </summary>
    public class DebugInfoImpl : ServerRpcImplementation
    {
        #region Constructors
        public DebugInfoImpl(RpcImplementation aOther) : base(aOther) { } // ctor
        public DebugInfoImpl(RequestContext aContext) : base(aContext) { } //ctor
        #endregion Constructors

        #region Protected Functions
        protected override MessageBase DoWork()
        {
            DebugMessage debugMessage = mContext.CommandMessage as DebugMessage;
            if (debugMessage == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);
            }

            if (!CommandLineParams.HasSwitch("awsd"))
            {
                throw new AbortProcessingException(RpcStatusCodes.AccessDenied);
            }

            // InfoCode 0 adds a session dump to the payload. Any other code adds nothing and still
            // returns success.
            switch (debugMessage.InfoCode)
            {
                case 0:
                    mPayload.ContentFrags.Add(Aws.GetSessionDump());
                    break;
            }

            return null;
        } // DoWork
        #endregion Protected Functions
    } // DebugInfoImpl

    public class DeleteProjectImpl : ProjectChangeBaseImpl
    {
        #region Constructors
        public DeleteProjectImpl(RpcImplementation aOther) : base(aOther) { } // ctor
        public DeleteProjectImpl(RequestContext aContext) : base(aContext) { } //ctor
        #endregion Constructors

        #region Protected Functions
        /// <summary>
        /// Refuses active projects with InvalidState. After deletion, ProjectsChanged is called
        /// without a project Guid and the deletion is logged without a project reference.
        /// </summary>
        protected override MessageBase CustomActions(Project aProject)
        {
            if (aProject.Active)
            {
                throw new AbortProcessingException(RpcStatusCodes.InvalidState);
            }

            Aws.Database.DeleteProject(aProject.Guid);
            Aws.ProjectsChanged(Context);
            Aws.Database.LogEvent(ServerEventType.DeleteProject, Session.User, null, 
                string.Format("User '{0}' just deleted project '{1}'.", Session.User.ToString(), aProject.ToString()), null);
            return null;
        } // CustomActions
        #endregion Protected Functions
    } // DeleteProjectImpl
}
