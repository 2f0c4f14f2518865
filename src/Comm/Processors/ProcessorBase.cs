using System;
using Elravo.Comm.Message;
using Elravo.Comm.Message.Headers;
using Elravo.Comm.Rpc;
using Elravo.Comm.Sockets;
using Elravo.Server.Shared.Qml;
using Elravo.Utils.Qml;

namespace Elravo.Comm.Processors
{
    public abstract class ProcessorBase : IProcessor
    {
        public SocketServer Server { get; private set; }

        public MessageSender MessageSender { get; private set; }

        protected ProcessorBase(SocketServer aServer)
        {
            Server = aServer;
            MessageSender = new MessageSender(aServer);
        }

        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
        }

        /// <summary>
        /// A client connected; the processor may add attributes to the greeting sent to it.
        /// </summary>
        public abstract void ConnectionOpened(int aConnectionId, QmlElementNode aGreeting);

        public abstract void ConnectionClosed(int aConnectionId);

        /// <summary>
        /// Runs an RPC by name for a connection; null when this processor does not serve it.
        /// </summary>
        protected abstract MessageBase Dispatch(int aConnectionId, string aRpcName, MessageBase aMessage);

        /// <summary>
        /// Turns a Request frame into its Reply frame.
        /// </summary>
        public QmlElementNode HandleRequest(int aConnectionId, QmlElementNode aRequest)
        {
            MessageBase lReply;
            try
            {
                QmlElementNode lMessageNode = null;
                foreach (var lNode in aRequest.Elements)
                {
                    lMessageNode = lNode;
                    break;
                }
                MessageBase lMessage = lMessageNode == null ? null : QmlConverter.ToMessage(lMessageNode);
                lReply = Dispatch(aConnectionId, aRequest.Attributes["Rpc"], lMessage);
            }
            catch (Exception)
            {
                lReply = new RpcMessage { StatusCode = RpcStatusCodes.DataInconsistent };
            }
            return lReply == null ? null : QmlConverter.ToReply(aRequest.Attributes["Id"], lReply);
        }
    }
}
