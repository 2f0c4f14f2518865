/*
 * Base for RPCs that change the state of one project. DoWork holds Aws.ExclusiveLock for the whole
 * call and requires a GuidReferenceMessage and a session with no open project. It loads the
 * referenced project and lets through only server admins or users whose right on that project is
 * exactly Admin. It then runs the subclass's CustomActions and signals a project change.
 */
namespace Elravo.Server.Server.RpcImplementations
{
    using Elravo.Comm.Message;
    using Elravo.Comm.Rpc;
    using Elravo.Server.Server;
    using Elravo.Server.Shared;
    using Elravo.Server.Shared.Messages;
    using Elravo.Server.Shared.Rows;
    using Elravo.Tools.Licensing;

    public abstract class ProjectChangeBaseImpl : ServerRpcImplementation
    {
        protected abstract MessageBase CustomActions(Elravo.Server.Shared.Rows.Project aProject);

        public ProjectChangeBaseImpl(RequestContext aContext) : base(aContext) { }

        public ProjectChangeBaseImpl(RpcImplementation aOther) : base(aOther) { }

        protected override MessageBase DoWork()
        {
            lock (Aws.ExclusiveLock)
            {
                GuidReferenceMessage request = Context.CommandMessage as GuidReferenceMessage;
                if (request == null) throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);
                // A session that has a project open is refused with InvalidState.
                if (Session.CurrentProject != null) throw new AbortProcessingException(RpcStatusCodes.InvalidState);

                Project project = Aws.Database.FindRowByPrimaryKey<Project>(request.GuidRef);
                if (project == null) throw new AbortProcessingException(RpcStatusCodes.ProjectNotFound);
                PrimaryRight primaryRight = Aws.Database.FindPrimaryRight(Session.User, project);

                if (!Session.User.IsServerAdmin())
                    if (primaryRight == null || primaryRight.RightLevel != RightLevel.Admin)
                        throw new AbortProcessingException(RpcStatusCodes.AccessDenied);

                // The result of CustomActions is discarded, and DoWork always returns null.
                CustomActions(project);
                Aws.ProjectsChanged(Context);

                return null;
            }
        }
    }
}
