/*
 * Reactivates a project as the CustomActions step of ProjectChangeBaseImpl, which has already
 * checked the request and the caller's rights under the exclusive lock. It sets the project's
 * active flag, signals a change for this project and logs the calling user.
 */
namespace Elravo.Server.Server.RpcImplementations
{
    using Elravo.Comm.Message;
    using Elravo.Comm.Processors;
    using Elravo.Comm.Rpc;
    using Elravo.Server.Server;
    using Elravo.Server.Shared;
    using Elravo.Server.Shared.Messages;
    using Elravo.Server.Shared.Rows;
    using System;

    public class ActivateProjectImpl : ProjectChangeBaseImpl
    {
        public ActivateProjectImpl(Elravo.Comm.Rpc.RpcImplementation aOther) : base(aOther) { }

        public ActivateProjectImpl(RequestContext aContext) : base(aContext) { }

        protected override MessageBase CustomActions(Elravo.Server.Shared.Rows.Project aProject)
        {
            Aws.Database.SetProjectActive(aProject.Guid, true);
            // After this returns, the base DoWork signals a general project change a second time.
            Aws.ProjectsChanged(Context, aProject.Guid);

            Aws.Database.LogEvent(ServerEventType.ReactivateProject, Session.User, null, string.Format("User '{0}' just re-activated project '{1}'.", Session.User.ToString(), aProject.ToString()), null);

            return null;
        }
    }
}
