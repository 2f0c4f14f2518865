/*
 * Deletes a user as the per-user step of UserChangeBaseImpl. It frees every lock the user holds,
 * removes the user row, logs the deletion and returns refreshed license information in the
 * payload.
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

    public class DeleteUserImpl : UserChangeBaseImpl
    {
        public DeleteUserImpl(RequestContext aContext) : base(aContext) { }
        public DeleteUserImpl(RpcImplementation aOther) : base(aOther) { }

        protected override MessageBase DoSubWork(User aUser, List<AwsServerSession> aUserSessions)
        {
            // The locks are released while the user row still exists.
            Aws.LockManager.DeleteAllUserLocks(aUser.Guid);
            Aws.Database.DeleteUser(aUser.Guid);
            Aws.Database.LogEvent(ServerEventType.DeleteUser, Session.User, null,
                string.Format("{0} deleted user {1}", Session.User, aUser), null);

            // The overview is built only after the delete, and both of its fragments are returned
            // to the caller.
            var licOvw = new LicenseOverview(this.Context);
            mPayload.ContentFrags.Add(licOvw.CreateCalInfo());
            mPayload.ContentFrags.Add(licOvw.CreateCompInfo());

            return null;
        }
    }
}
