/*
 * Reactivates a user account as the per-user step of UserChangeBaseImpl by setting the active flag
 * in the database and logging the acting admin. It does not use the session list, so connected
 * clients get no notice, and it returns null.
 */
namespace Elravo.Server.Server.RpcImplementations
{
    using Elravo.Comm.Message;
    using Elravo.Comm.Rpc;
    using Elravo.Server.Server;
    using Elravo.Server.Shared;
    using Elravo.Server.Shared.Messages;
    using Elravo.Server.Shared.Rows;
    using System.Collections.Generic;

    public class ActivateUserImpl : UserChangeBaseImpl
    {
        public ActivateUserImpl(RequestContext aContext) : base(aContext) { }
        public ActivateUserImpl(RpcImplementation aOther) : base(aOther) { }

        protected override MessageBase DoSubWork(User aUser, List<AwsServerSession> aUserSessions)
        {
            Aws.Database.SetUserActive(aUser.Guid, true);

            Aws.Database.LogEvent(ServerEventType.ReactivateUser, Session.User, null,
                string.Format("{0} reactivated user {1}", Session.User, aUser), null);

            return null;
        }
    }
}
