/*
 * Tells a kicked user's live sessions that they were kicked and refreshes their project data, then
 * logs the kick. It runs as the per-user step of UserChangeBaseImpl, which has already checked for
 * a server admin and collected the target user's sessions.
 */
namespace Elravo.Server.Server.RpcImplementations.AWSAM
{
    using Elravo.Comm.Message;
    using Elravo.Comm.Rpc;
    using Elravo.Server.Server;
    using Elravo.Server.Shared;
    using Elravo.Server.Shared.Messages;
    using Elravo.Server.Shared.Rows;
    using System.Collections.Generic;
    using System.Linq;

    public class KickUserImpl : UserChangeBaseImpl
    {
        public KickUserImpl(RequestContext aContext) : base(aContext) { }
        public KickUserImpl(RpcImplementation aOther) : base(aOther) { }

        protected override MessageBase DoSubWork(User aUser, List<AwsServerSession> aUserSessions)
        {
            // The notification and the refresh happen only when the user has sessions; the log
            // entry is written either way, and the user's account flags are not changed.
            if (aUserSessions != null && aUserSessions.Count > 0)
            {
                var msg = new ClientNotifyEventMessage(Processor)
                {
                    EventType = ClientNotificationEventType.UserLogoutKicked,
                    UserName = aUser.ToString(),
                };

                var conIds = aUserSessions.Select((s) => s.ConnectionId).ToList();
                Processor.MessageSender.BroadcastMessage(msg, conIds);
                Aws.ProjectsChanged(Context, System.Guid.Empty, conIds);
            }

            Aws.Database.LogEvent(ServerEventType.UserKicked, aUser, null,
                string.Format("{0} kicked user {1}", Session.User, aUser), null);

            return null;
        }
    }
}
