/*
 * Rolls back a partition lock in the session's current project. The message must name that
 * project, otherwise DataInconsistent is raised. A Lock is built from the session and the
 * partition and lock guids in the message, then passed to the lock manager's rollback. This
 * handler sends no notification and returns null.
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
    public class RollbackPartitionLockImpl : ServerRpcImplementation
    {
        public RollbackPartitionLockImpl(RpcImplementation aOther) : base(aOther) { }
        public RollbackPartitionLockImpl(RequestContext aContext) : base(aContext) { }

        protected override MessageBase DoWork()
        {
            RollbackPartitionLockMessage lMessage = Context.CommandMessage as RollbackPartitionLockMessage;
            if (lMessage == null) throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);

            if (Session.CurrentProject.Guid != lMessage.ProjectGuid)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent);
            }
          
            Lock lLock = Aws.LockManager.CreateLock(Session, lMessage.PartitionGuid, lMessage.LockGuid);
            Aws.LockManager.RollbackPartitionLock(Session.CurrentProject, lLock);

            return null;
        }
    }
}
