using System.Collections.Generic;
using Elravo.Comm.Rpc;

namespace Elravo.Comm.Message.Headers
{
    /// <summary>
    /// The reply to a request: its status, the error tags and the payload fragments.
    /// </summary>
    public class RpcMessage : MessageBase
    {
        public RpcStatusCodes StatusCode { get; set; }

        public Dictionary<string, string> ErrorTags { get; private set; }

        /// <summary>
        /// Rows, row lists, property lists, Qml nodes and version infos, sent in this order.
        /// </summary>
        public List<object> ContentFrags { get; private set; }

        public RpcMessage()
        {
            ErrorTags = new Dictionary<string, string>();
            ContentFrags = new List<object>();
        }
    }
}
