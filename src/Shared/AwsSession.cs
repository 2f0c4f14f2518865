using System;
using Elravo.Comm;
using Elravo.Utils.StaticUtils;

namespace Elravo.Server.Shared
{
    /// <summary>
    /// The session of one client connection.
    /// </summary>
    public class AwsSession
    {
        public int ConnectionId { get; internal set; }

        public Guid SessionId { get; private set; }

        public bool IsAuthenticated { get; set; }

        public SessionState State { get; set; }

        public string MachineName { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// Random text sent to the client in the greeting; the login password hash is salted with it.
        /// </summary>
        public string Salt { get; private set; }

        public AwsSession()
        {
            SessionId = Guid.NewGuid();
            Salt = CryptoUtils.CreateCryptoString(32);
            State = SessionState.Connected;
        }

        public virtual void Invalidate()
        {
            IsAuthenticated = false;
            Username = null;
            State = SessionState.Connected;
        }
    }
}
