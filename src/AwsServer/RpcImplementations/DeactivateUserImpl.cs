/*
 * Deactivates a user account as the per-user step of UserChangeBaseImpl. It clears the active
 * flag, notifies the user's live connections, triggers a project change for them and logs the
 * action.
 */
namespace Elravo.Server.Server.RpcImplementations
{
    using Elravo.Comm.Message;
    using Elravo.Comm.Rpc;
    using Elravo.Server.Server;
    using Elravo.Server.Shared;
    using Elravo.Server.Shared.Messages;
    using Elravo.Server.Shared.Rows;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class DeactivateUserImpl : UserChangeBaseImpl
    {
        public DeactivateUserImpl(RequestContext aContext) : base(aContext) { }
        public DeactivateUserImpl(RpcImplementation aOther) : base(aOther) { }

        protected override MessageBase DoSubWork(User aUser, List<AwsServerSession> aUserSessions)
        {
            // The flag is cleared before any notice goes out, and it is cleared even when the user
            // has no sessions.
            Aws.Database.SetUserActive(aUser.Guid, false);

            if (aUserSessions != null && aUserSessions.Count > 0)
            {
                // UserName is filled from Session.User, which is the admin making the call.
                var msg = new ClientNotifyEventMessage(Processor)
                {
                    EventType = ClientNotificationEventType.UserDeactivated,
                    UserName = Session.User.ToString(),
                };

                // The same connection list is used for the broadcast and for the project change.
                var conIds = aUserSessions.Select((s) => s.ConnectionId).ToList();
                Processor.MessageSender.BroadcastMessage(msg, conIds);
                Aws.ProjectsChanged(Context, Guid.Empty, conIds);
            }

            Aws.Database.LogEvent(ServerEventType.DeactivateUser, Session.User, null,
                string.Format("{0} deactivated user {1}", Session.User, aUser), null);

            return null;
        }
    }
}
