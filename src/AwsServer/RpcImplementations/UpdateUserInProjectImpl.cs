/*
 * Adds a user to a project or changes the user's right level there. It first checks the message
 * and the project, and that the caller is a server admin or holds exactly Admin. It then loads the
 * target user and, if the user has no right on the project yet, requires valid licenses. Under the
 * database lock object it reads the right again, caps the requested level by the user's licenses,
 * inserts or updates the row and logs the change.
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

    public class UpdateUserInProjectImpl : ServerRpcImplementation
    {
        public UpdateUserInProjectImpl(RequestContext aContext) : base(aContext) { }

        public UpdateUserInProjectImpl(RpcImplementation aOther) : base(aOther) { }

        protected override MessageBase DoWork()
        {
            UpdateUserInProjectMessage request = Context.Message as UpdateUserInProjectMessage;
            if (request == null)
                throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);

            Project project = Aws.Database.FindRowByPrimaryKey<Project>(request.ProjectGuidRef);
            if (project == null) throw new AbortProcessingException(RpcStatusCodes.ProjectNotFound);
            PrimaryRight sessionPr = Aws.Database.FindPrimaryRight(Session.User, project);

            if (!Session.User.IsServerAdmin())
                if (sessionPr == null || sessionPr.RightLevel != RightLevel.Admin)
                    throw new AbortProcessingException(RpcStatusCodes.AccessDenied);

            User user = Aws.Database.FindUser(request.UserGuidRef, true);
            if (user == null) throw new AbortProcessingException(RpcStatusCodes.UserNotFound);

            // check for existing PR
            PrimaryRight primaryRight = Aws.Database.FindPrimaryRight(user, project);
            // Only a new assignment needs valid licenses; an existing one is changed without this
            // check.
            if (primaryRight == null)
            {
                // check user for licence
                if (!user.HasValidLicenses())
                    throw new AbortProcessingException(RpcStatusCodes.NoCAL);
            }

            lock (Aws.Database.GetLockObject())
            {
                // The right is read again inside the lock because the first read was outside it,
                // so the row may have changed in between.
                primaryRight = Aws.Database.FindPrimaryRight(user, project);

                // If the user's licenses allow at most level L and the request asks for a level
                // above L, NoCAL is thrown and nothing is written.
                RightLevel maxRight = AwsUtils.GetMaximumRightLevelForLicenses((user as User).Licenses);
                if (maxRight < request.RightLevel)
                    throw new AbortProcessingException(RpcStatusCodes.NoCAL);

                if (primaryRight == null)
                {
                    primaryRight = new PrimaryRight
                    {
                        IdProject = request.ProjectGuidRef,
                        IdUser = request.UserGuidRef,
                        RightLevel = request.RightLevel
                    };
                    Aws.Database.InsertRow(primaryRight);
                    Aws.Database.LogEvent(ServerEventType.AddUserToProject, Session.User, project,
                        string.Format("User '{0}' added user '{1}' as '{3}' in project '{2}'.", Session.User.ToString(), user.ToString(), 
                        project.ToString(), request.RightLevel.ToString()), null);
                }
                else
                {
                    primaryRight.RightLevel = request.RightLevel;
                    Aws.Database.UpdatePrimaryRight(primaryRight);

                    Aws.Database.LogEvent(ServerEventType.UpdateUserInProject, Session.User, project,
                        string.Format("User '{0}' changed user '{1}' to '{3}' in project '{2}'.", Session.User.ToString(), user.ToString(), 
                        project.ToString(), request.RightLevel.ToString()), null);

                    // Only a changed right is pushed to the user; a new assignment sends no
                    // notice.
                    Aws.PostUpdateUserInProject(user.Guid, project.Guid, request.RightLevel);
                }

                // This is scheduled on both paths while the lock is still held.
                Aws.ScheduleSvnAuthUpdate(345);
            }

            return null;
        }
    }
}
