using Elravo.Comm;
using Elravo.Comm.Rpc;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Messages;
using Elravo.Server.Shared.Rows;

namespace Elravo.Server.Server.RpcImplementations
{
    public class LogoutImpl : ServerRpcImplementation
    {
        #region Constructors ==========================================================================================

        public LogoutImpl(RequestContext aContext)
            : base (aContext)
        {
        }

        #endregion
        #region Implementation of abstract methods ====================================================================

        protected override Elravo.Comm.Message.MessageBase DoWork()
        {
            // close any project/session regardless of what project the client has open

            // Include requests from a client, which hasn't opened any project
            new CloseProjectImpl(this).IncludePayload();

            // Sessions without a user skip logging and the UserLeft notice, but still trigger the
            // license broadcast.
            if (Session.User != null)
            {
                // A Leaving session no longer matches CheckSession in LoginImpl, so it stops
                // blocking a new admin login from the same machine.
                Session.State = SessionState.Leaving;

                // log the logoff event
                Aws.Database.LogEvent(ServerEventType.UserLogOff, Session.User, null,
                    string.Format("User '{0}' logged out", Session.User), null);
                
                // notify other users
                ClientNotifyEventMessage lNotification = new ClientNotifyEventMessage(Aws);
                {
                    lNotification.EventType = ClientNotificationEventType.UserLeft;
                    lNotification.UserName = Session.User.DisplayName;
                    lNotification.GuidRef = Session.User.Guid;
                }
                Aws.BroadcastToAllButMe(Context, lNotification);
            }
            // finally update the other clients on license usage
            Aws.BroadcastFloatingLicenseInfo();

            return null;
        }

        #endregion
    }
}
