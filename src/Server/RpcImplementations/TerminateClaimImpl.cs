/*
 * Lets a project administrator forcibly release a lock on a partition. DoWork checks the message,
 * session and user and rejects empty partition or lock guids. TerminateSingleClaim then verifies
 * the project, the admin right and that the stored lock is the one named, and refuses while
 * partitioning is running certain modes. After unlocking, it asks the holder's session, if one is
 * found, to drop its claim, closing that connection if the request fails. Finally it broadcasts a
 * Terminated notice to all members, calls ProjectsChanged and logs the event.
 */
using System;
using System.Linq;
using Elravo.Comm.Message;
using Elravo.Comm.Rpc;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Rows;
using Elravo.Server.Shared.Messages;
using Elravo.Utils;
using Elravo.Server.Server;
using Elravo.Utils.StaticUtils;
using Elravo.Comm.Message.Headers;

namespace Elravo.Server.Server.RpcImplementations
{
    public class TerminateClaimImpl : ServerRpcImplementation
    {
        public TerminateClaimImpl(RpcImplementation aOther) : base(aOther) { }
        public TerminateClaimImpl(RequestContext aContext) : base(aContext) { }

        private void TerminateSingleClaim(TerminateClaimMessage aMessage)
        {
            Project lProject = Session.CurrentProject;
            if (lProject.Guid != aMessage.ProjectGuid) throw new AbortProcessingException(RpcStatusCodes.DataInconsistent);
            // The admin check uses the RightLevel stored on the current project when it was
            // opened.
            if (lProject.RightLevel != RightLevel.Administrator) throw new AbortProcessingException(RpcStatusCodes.AccessDenied);

            // find lock
            Lock lLock = Aws.LockManager.FindLockForPartition(lProject.Guid, aMessage.PartitionGuid);
            if (lLock == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.NoLockPresent);
            }
            // The lock found for the partition must carry the lock guid the client named and
            // belong to this project.
            if (lLock.Guid != aMessage.LockGuid || lLock.IdProject != lProject.Guid)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent);
            }
 
            AwsServerSession lOtherSession = Aws.FindUser(lProject, lLock.IdLocker);
            if (lOtherSession != null)
            {
                // Terminating a lock held by this same session on this same machine is rejected;
                // the same user on another machine passes this check.
                if (lOtherSession == Session
                    && lLock.MachineName.Equals(Session.MachineName, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    throw new AbortProcessingException(RpcStatusCodes.DataInconsistent);
                }
            }

            PartitioningContext lPartitioningContext = Aws.GetPartitioningContext(lProject.Guid);
            // Termination is refused while partitioning is active in a cleanup run, content check,
            // partitioning file build or update check.
            if (lPartitioningContext.Active == true &&
                lPartitioningContext.CurrentMode.IsAnyOf(PartitioningMode.CleanupRun, PartitioningMode.ContentCheck, PartitioningMode.PartitioningFileBuilding, PartitioningMode.UpdateCheck))
            {
                throw new AbortProcessingException(RpcStatusCodes.InvalidState);
            }

            // The lock is released before the holder is contacted, so the unlock stands even if
            // the holder cannot be reached.
            Aws.LockManager.UnlockPartition(Session.CurrentProject, lLock);

            if (lOtherSession != null)
            {
                if (lOtherSession.SessionId != Session.SessionId)
                {
                    ClientTerminateClaimMessage lMessageOut = new ClientTerminateClaimMessage(aMessage);
                    // Waits for the holder's reply with a timeout value of 5000; no reply or an
                    // error status closes the holder's connection and sets the Reason tag to "0".
                    RpcMessage lAnswer = Aws.MessageSender.Request(lMessageOut, lOtherSession.ConnectionId, 5000) as RpcMessage;
                    if (lAnswer == null || lAnswer.StatusCode != RpcStatusCodes.NoError)
                    {
                        // request failed, just remove user from project, so that it gets a comm-Error!
                        Aws.CloseConnection(lOtherSession.ConnectionId);
                        mEnvelope.ErrorTags["Reason"] = "" + 0;
                    }
                }
            }

            PartitionStateNotificationMessage lMessageBack = new PartitionStateNotificationMessage(Aws)
            {
                Lock = lLock,
                EventType = PartitionStateType.Terminated,
                UserName = Session.User.DisplayName
            };

            // Unlike publish and unlock, every member, the caller included, receives the
            // Terminated notice, which carries the caller's display name.
            Aws.BroadcastToAllProjectMembers(mContext, lLock.IdProject, lMessageBack, false);
            Aws.ProjectsChanged(Context, lLock.IdProject);
            // log
            Aws.Database.LogEvent(ServerEventType.PartitionTerminated,
                                  Session.User, lProject,
                                  string.Format("User '{0}' just terminated a partition of user '{1}' @ machine '{2}' in project '{3}'", 
                                                Session.User, lLock.LockerName, lLock.MachineName, lProject), null);

        }

        protected override MessageBase DoWork()
        {
            TerminateClaimMessage lMessage = Context.CommandMessage as TerminateClaimMessage;
            if (lMessage == null) throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);
            if (Session == null) throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);
            if (Session.User == null) throw new AbortProcessingException(RpcStatusCodes.InvalidState);

            if (lMessage.PartitionGuid == Guid.Empty || lMessage.LockGuid == Guid.Empty)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent);
            }
    
            TerminateSingleClaim(lMessage);

            return null;
        }
    }
}
