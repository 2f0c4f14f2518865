/*
 * Handles a request to lock one partition of the project open in the session. DoWork runs a fixed
 * chain of checks, and each failed check throws AbortProcessingException with its own status code.
 * It then asks the lock manager for the lock and reports the result through payload fragments and
 * the envelope status instead of a reply message.
 */
namespace Elravo.Server.Server.RpcImplementations
{
    using Elravo.Comm.Rpc;
    using System;
    using System.IO;
    using Elravo.Server.Shared;
    using Elravo.Server.Shared.Messages;
    using Elravo.Server.Shared.Rows;
    using Elravo.Comm.Message;
    using Elravo.Tools.Licensing;
    using Elravo.Server.Shared.Qml;
    using Elravo.Utils.Qml;

    public class BeginPartitionLockImpl : ServerRpcImplementation
    {
        public BeginPartitionLockImpl(RpcImplementation aOther) : base(aOther) { }

        public BeginPartitionLockImpl(RequestContext aContext) : base(aContext) { }

        protected override MessageBase DoWork()
        {
            var request = Context.CommandMessage as BeginPartitionLockMessage;
            if (request == null) 
                throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing, "wrong message");

            QuickValidateLicense(false);

            if (Session.CurrentProject == null)
                throw new AbortProcessingException(RpcStatusCodes.InvalidState, "no project");
            
            // The request may only target the project that this session has open.
            if (Session.CurrentProject.Guid != request.ProjectId)
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "invalid project");

            Project project = Aws.Database.FindRowByPrimaryKey<Project>(request.ProjectId);
            if (project == null)
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent, "project missing");

            // The request is refused when the project row is exclusively locked, or when a file
            // exists whose name is the licensing assembly's location plus ".config".
            if (project.ExclusivelyLocked || File.Exists(typeof(LicenseManifest).Assembly.Location + ".config"))
                throw new AbortProcessingException(RpcStatusCodes.InvalidState, "not allowed in excl mode");

            PrimaryRight primaryRight = Aws.Database.FindPrimaryRight(Session.User, project);
            if (primaryRight == null || primaryRight.RightLevel < RightLevel.User)
                throw new AbortProcessingException(RpcStatusCodes.AccessDenied, "not worker or admin");

            var partInfo = Aws.GetPartitioningInfo(request.ProjectId);
            // A client whose partition hash differs from the server's gets NeedsFullUpdate, and no
            // lock is tried.
            if (request.PartitionHash != partInfo.GetPartitionHash())
                throw new AbortProcessingException(RpcStatusCodes.NeedsFullUpdate, "partinfo not available");

            Lock partitionLock = Aws.LockManager.CreateLock(Session, request.PartitionId);
            Lock existingLock = Aws.LockManager.TryLockPartition(Session.CurrentProject, partitionLock);

            // The requested lock is always returned. When a conflicting lock comes back, it is
            // added after the requested one and the status becomes LocksPresent instead of
            // NoError.
            mPayload.ContentFrags.Add(partitionLock);
            if (existingLock != null)
                mPayload.ContentFrags.Add(existingLock);

            mEnvelope.StatusCode = existingLock == null ? RpcStatusCodes.NoError : RpcStatusCodes.LocksPresent;
            return null;
        }
    }
}
