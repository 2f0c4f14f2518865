using Elravo.Comm.Message;
using Elravo.Comm.Processors;

namespace Elravo.Comm.Rpc
{
    /// <summary>
    /// One request: the processor handling it, the session of the requesting connection and the message.
    /// </summary>
    public class RequestContext
    {
        public IProcessor Processor { get; private set; }

        public object Session { get; private set; }

        public MessageBase Message { get; private set; }

        public MessageBase CommandMessage
        {
            get { return Message; }
        }

        /// <summary>
        /// Connection id of the requester.
        /// </summary>
        public int SenderId { get; private set; }

        public RequestContext(IProcessor aProcessor, object aSession, MessageBase aMessage, int aSenderId)
        {
            Processor = aProcessor;
            Session = aSession;
            Message = aMessage;
            SenderId = aSenderId;
        }
    }
}
