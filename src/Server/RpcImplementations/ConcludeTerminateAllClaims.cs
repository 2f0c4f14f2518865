/*
 * Ends a temporary project lock for a project owner. DoWork checks the message and its transaction
 * token, then TerminateAllClaims verifies the project and ownership and releases the temporary
 * lock. It then either commits, clearing every lock and leaving exclusive mode, or drops only the
 * locks of the listed partitions. Both paths end with change notifications, and the reply carries
 * no payload.
 */
using System;

using Elravo.Comm;
using Elravo.Comm.Rpc;
using Elravo.Comm.Message;
using Elravo.Comm.Processors;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Rows;
using Elravo.Server.Shared.Messages;

namespace Elravo.Server.Server.RpcImplementations
{
    public class ConcludeTerminateAllClaimsImpl : ServerRpcImplementation
    {
        #region Constructors ==========================================================================================

        public ConcludeTerminateAllClaimsImpl(RpcImplementation aOther)
            : base (aOther)
        {
        }

        public ConcludeTerminateAllClaimsImpl(RequestContext aContext)
            : base (aContext)
        {
        }

        #endregion
        #region Other Methods =========================================================================================

        /// <summary>
        /// Only an owner may proceed; any other right level is rejected with AccessDenied before
        /// any lock is touched.
        /// </summary>
        void TerminateAllClaims(ConcludeTerminateAllClaimsMessage aMessage)
        {
            // Precondition
            Project lProject = Aws.Database.FindRowByPrimaryKey<Project>(aMessage.ProjectGuid);
            if (lProject == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.ProjectNotFound);
            }
            PrimaryRight lRight = Aws.Database.FindPrimaryRight(Session.User, lProject);
            if (lRight.RightLevel != RightLevel.Owner)
            {
                throw new AbortProcessingException(RpcStatusCodes.AccessDenied);
            }

            // Everything below runs only when RemoveTemporaryProjectLock returns true for this
            // user and token; when it returns false the method does nothing and no error reaches
            // the client.
            if (Aws.RemoveTemporaryProjectLock(lProject.Guid, Session.User.Guid, aMessage.TransactionToken))
            {
                // if requested, end the transaction
                if (aMessage.CommitTransaction)
                {
                    // Locks are deleted before leaving exclusive mode, so if the block below fails
                    // the locks stay deleted while the client receives DatabaseException with the
                    // exception text.
                    Aws.LockManager.DeleteAllLocks(lProject.Guid);
                    try
                    {
                        Aws.LeaveExclusiveMode(Context, lProject.Guid, lProject.PartitionHash, lProject.SaveFileVersion);
                        Aws.UpdateLastChange(lProject.Guid);
                    }
                    catch (Exception e)
                    {
                        throw new AbortProcessingException(RpcStatusCodes.DatabaseException, e.ToString());
                    }

                    Aws.Database.LogEvent(ServerEventType.AdminProjectPartitionsTerminated, Session.User, lProject, string.Format("ServerAdmin just terminated all partitions locks in project '{0}'", lProject), null);
                }
                else
                {
                    // Without a commit only the partitions named in PartitionList lose their
                    // locks; the others stay held.
                    Aws.LockManager.RemoveLocks(lProject.Guid, aMessage.PartitionList);
                }
                Aws.ProjectsChanged(Context, lProject.Guid, new System.Collections.Generic.List<int>());
            }
        }

        protected override MessageBase DoWork()
        {
            ConcludeTerminateAllClaimsMessage lMessage = Context.CommandMessage as ConcludeTerminateAllClaimsMessage;
            if (lMessage == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent);
            }

            if (string.IsNullOrEmpty(lMessage.TransactionToken))
            {
                throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);
            }

            TerminateAllClaims(lMessage);

            // This second notification runs whether or not the lock removal above succeeded.
            Aws.ProjectsChanged(Context, lMessage.ProjectGuid);

            return null;
        }

        #endregion
    }
}
