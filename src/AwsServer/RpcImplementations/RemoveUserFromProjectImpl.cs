/*
 * Removes a user from a project by deleting that user's primary right row. The caller must be a
 * server admin or hold exactly Admin on the project. After the delete, if a session of the removed
 * user is found in that project, it loses its lock reservations and its current project and is
 * sent an UpdateUserInProjectMessage with RightLevel None. The removal is then logged.
 */
namespace Elravo.Server.Server.RpcImplementations
{
    using System;
    using Elravo.Comm.Message;
    using Elravo.Comm.Rpc;
    using Elravo.Server.Server;
    using Elravo.Server.Shared;
    using Elravo.Server.Shared.Messages;
    using Elravo.Server.Shared.Rows;

    public class RemoveUserFromProjectImpl : ServerRpcImplementation
    {
        public RemoveUserFromProjectImpl(RequestContext aContext) : base(aContext) { }

        public RemoveUserFromProjectImpl(RpcImplementation aOther) : base(aOther) { }

        protected override MessageBase DoWork()
        {
            RemoveUserFromProjectMessage request = Context.Message as RemoveUserFromProjectMessage;
            if (request == null)
                throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);

            Project project = Aws.Database.FindRowByPrimaryKey<Project>(request.ProjectGuidRef);
            if (project == null) throw new AbortProcessingException(RpcStatusCodes.ProjectNotFound);
            PrimaryRight sessionPr = Aws.Database.FindPrimaryRight(Session.User, project);

            if (!Session.User.IsServerAdmin())
                if (sessionPr == null || sessionPr.RightLevel != RightLevel.Admin)
                    throw new AbortProcessingException(RpcStatusCodes.AccessDenied);

            User user = Aws.Database.FindRowByPrimaryKey<User>(request.UserGuidRef);
            if (user == null) throw new AbortProcessingException(RpcStatusCodes.UserNotFound);
            PrimaryRight primaryRight = Aws.Database.FindPrimaryRight(user, project);

            // A user who has no right on the project is also reported as UserNotFound.
            if (primaryRight == null) throw new AbortProcessingException(RpcStatusCodes.UserNotFound);

            // Any row count other than one aborts with DatabaseException, before the session is
            // changed or anything is logged.
            if (Aws.Database.DeleteRow(primaryRight) != 1)
                throw new AbortProcessingException(RpcStatusCodes.DatabaseException);

            // The message is built even when no session is found, but it is only posted when one
            // is.
            var updateMsg = new UpdateUserInProjectMessage(Aws)
            {
                ProjectGuidRef = project.Guid,
                UserGuidRef = user.Guid,
                RightLevel = RightLevel.None
            };

            // notify user that he was removed from project
            var removedUserSession = Aws.FindUser(project, user.Guid);
            if (removedUserSession != null)
            {
                // Reservations are released while the session still has its project; clearing
                // CurrentProject then detaches the session from it.
                Aws.LockManager.ReleaseLockReservations(removedUserSession);
                removedUserSession.CurrentProject = null;
                Aws.Processor.MessageSender.PostMessage(updateMsg, removedUserSession.ConnectionId);
            }

            Aws.Database.LogEvent(ServerEventType.RemoveUserFromProject, Session.User, project,
                string.Format("User '{0}' removed user '{1}' from project '{2}'.", Session.User.ToString(), user.ToString(), project.ToString()), null);
            return null;
        }
    }
}
