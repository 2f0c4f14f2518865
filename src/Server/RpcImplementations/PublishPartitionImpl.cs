/*
 * Relays a client's commit on a partition to the other members of its open project. The message
 * must name the session's current project. If no lock is found for the partition, nothing happens.
 * Otherwise the project's last change is updated, and a Commit notification carrying the lock and
 * the client's HasChanges flag goes to every member except the sender.
 */
using System;
using Elravo.Comm.Message;
using Elravo.Comm.Rpc;
using Elravo.Server.Server;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Messages;
using Elravo.Utils.StaticUtils;
using Elravo.Server.Shared.Rows;

namespace Elravo.Server.Server.RpcImplementations
{
    public class PublishPartitionImpl : ServerRpcImplementation
    {
        public PublishPartitionImpl(RpcImplementation aOther) : base(aOther) { }
        public PublishPartitionImpl(RequestContext aContext) : base(aContext) { }

        protected override MessageBase DoWork()
        {
            PublishPartitionMessage lMessage = Context.CommandMessage as PublishPartitionMessage;
            if (lMessage == null) throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing, "Wrong message");
            // An open project whose guid matches the message is required, so a commit can never be
            // published into another project.
            if (Session.CurrentProject == null) throw new AbortProcessingException(RpcStatusCodes.InvalidState, "No open project");
            if (Session.CurrentProject.Guid != lMessage.ProjectGuid) throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "Invalid PID");

            // find lock for partition
            Lock lLock = Aws.LockManager.FindLockForPartition(lMessage.ProjectGuid, lMessage.PartitionGuid);
            if(lLock == null)
            {
                return null; // apparently the lock got unlocked just before this call. nothing to do for us.
            }
            Aws.UpdateLastChange(lMessage.ProjectGuid);
            PartitionStateNotificationMessage lMessageBack =  new PartitionStateNotificationMessage(Aws) {
                                                           Lock = lLock, 
                                                           EventType = PartitionStateType.Commit,
                                                           HasChanges = lMessage.HasChanges
                                                        };

            // The sender is left out because it made the commit itself.
            Aws.BroadcastToAllProjectMembersButMe(mContext, lMessage.ProjectGuid, lMessageBack);

            return null;
        }
    }
}
