/*
 * Releases a partition lock in the session's current project and tells the other members. The
 * message must name the current project. A Lock built from the session and the message's partition
 * and lock guids is passed to UnlockPartition, and the project's last change is updated. An
 * Unlocked notification carrying the client's HasChanges flag then goes to all members except the
 * sender, followed by ProjectsChanged.
 */
using System;
using Elravo.Server.Server;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Messages;
using Elravo.Comm.Rpc;
using Elravo.Comm.Message;
using Elravo.Server.Shared.Rows;

namespace Elravo.Server.Server.RpcImplementations
{
    public class UnlockPartitionImpl : ServerRpcImplementation
    {
        public UnlockPartitionImpl(RpcImplementation aOther) : base(aOther) { }
        public UnlockPartitionImpl(RequestContext aContext) : base(aContext) { }

        protected override MessageBase DoWork()
        {
            UnlockPartitionMessage lMessage = Context.CommandMessage as UnlockPartitionMessage;
            if (lMessage == null) throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);

            if (Session.CurrentProject.Guid != lMessage.ProjectGuid)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent);
            }
            Lock lLock = Aws.LockManager.CreateLock(Session, lMessage.PartitionGuid, lMessage.LockGuid);
            Aws.LockManager.UnlockPartition(Session.CurrentProject, lLock);
            Aws.UpdateLastChange(Session.CurrentProject.Guid);

            PartitionStateNotificationMessage lMessageBack = new PartitionStateNotificationMessage(Aws)
            {
                Lock = lLock,
                EventType = PartitionStateType.Unlocked,
                HasChanges = lMessage.HasChanges
            };
            // The sender is excluded because it performed the unlock itself.
            Aws.BroadcastToAllProjectMembersButMe(mContext, lLock.IdProject, lMessageBack);
            Aws.ProjectsChanged(Context, lLock.IdProject);

            return null;
        }
    }
}
