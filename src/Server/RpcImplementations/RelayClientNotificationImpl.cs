/*
 * Handles a relayed client notification. Only a BuildStructureAvailable event has an effect, a
 * call to ProjectsChanged with the request context; any other event, or a message of another type,
 * is accepted and ignored.
 */
using Elravo.Comm.Message;
using Elravo.Comm.Rpc;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Messages;
using Elravo.Server.Server;

namespace Elravo.Server.Server.RpcImplementations
{
    public class RelayClientNotificationImpl : ServerRpcImplementation
    {
        public RelayClientNotificationImpl(RpcImplementation aOther) : base(aOther) { }
        public RelayClientNotificationImpl(RequestContext aContext) : base(aContext) { }

        protected override MessageBase DoWork()
        {
            ClientNotifyEventMessage lNotify = Context.CommandMessage as ClientNotifyEventMessage;
            
            if (lNotify != null && lNotify.EventType == ClientNotificationEventType.BuildStructureAvailable)
            {
                Aws.ProjectsChanged(Context); 
            }
    
            return null;
        }
    }
}
