using System.Collections.Generic;
using Elravo.Comm.Message;
using Elravo.Comm.Sockets;
using Elravo.Server.Shared.Qml;

namespace Elravo.Comm.Processors
{
    /// <summary>
    /// Sends the server's own messages to connections.
    /// </summary>
    public class MessageSender
    {
        private readonly SocketServer mServer;

        public MessageSender(SocketServer aServer)
        {
            mServer = aServer;
        }

        public void PostMessage(MessageBase aMessage, int aConnectionId)
        {
            mServer.Send(aConnectionId, QmlConverter.ToPush(aMessage));
        }

        public void BroadcastMessage(MessageBase aMessage, List<int> aConnectionIds)
        {
            var lFrame = QmlConverter.ToPush(aMessage);
            foreach (int lConnectionId in aConnectionIds)
            {
                mServer.Send(lConnectionId, lFrame);
            }
        }

        /// <summary>
        /// Sends the message as a request (its RPC name is the class name without "Message") and waits for the
        /// client's reply, an RpcMessage; null on time-out.
        /// </summary>
        public MessageBase Request(MessageBase aMessage, int aConnectionId, int aTimeoutMs)
        {
            string lName = aMessage.GetType().Name;
            var lReply = mServer.Request(aConnectionId, lName.Substring(0, lName.Length - "Message".Length), QmlConverter.ToQml(aMessage), aTimeoutMs);
            return lReply == null ? null : QmlConverter.ToRpcMessage(lReply);
        }
    }
}
