using System.Collections.Generic;
using System.Security.Cryptography;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Rows;
using Elravo.Utils.StaticUtils;

namespace Elravo.Server.Server
{
    /// <summary>
    /// Represents the session from a client that is currently connected to the AwsServer.
    /// </summary>
    public class AwsServerSession : AwsSession
    {
        /// <summary>
        /// user associated with that session; object may be non-null and either authenticated or not
        /// </summary>
        public User User { get; set; }

        /// <summary>
        /// currently selected project (if one was selected after log)
        /// </summary>
        public Project CurrentProject { get; set; }

        /// <summary>
        /// Client identifier for that session.
        /// </summary>
        public int ClientId { get; set; }

        /// <summary>
        /// Access right of that session:
        /// the default level while no project is selected,
        /// otherwise the right level of the current project
        /// </summary>
        public RightLevel RightLevel {
            get
            {
                // While no project is selected the session has default(RightLevel), so clearing
                // CurrentProject also drops the project's rights.
                return CurrentProject == null ? default(RightLevel) : CurrentProject.RightLevel;
            }
        }

        /// <summary>
        /// currently the ids of the partitions locked by that client
        /// </summary>
        public List<System.Guid> PartitionLocks { get; private set; }


        /// <summary>
        /// Cryptography: The full RSA key pair for the client's current session
        /// </summary>
        public RSACryptoServiceProvider SessionKeySet { get; set; }

        /// <summary>
        /// Cryptography: The public key parameters for the client's current session
        /// </summary>
        public RSAParameters SessionPublicKey { get { return CryptoUtils.GetPublicKeyParams(SessionKeySet);  } }

        /// <summary>
        /// Cryptography: The private key parameters for the client's current session
        /// </summary>
        public RSAParameters SessionPrivateKey { get { return CryptoUtils.GetPrivateKeyParams(SessionKeySet); } }

        /// <summary>
        /// Version string of that client
        /// </summary>
        public string ClientVersion { get; set; }

        /// <summary>
        /// Builds an instance of that class.
        /// </summary>
        public AwsServerSession()
        {
            // The list is created once here and the setter is private, so Invalidate empties it
            // but never replaces it.
            PartitionLocks = new List<System.Guid>();
            // Every session gets its own RSA key pair. SessionPublicKey and SessionPrivateKey are
            // derived from it on each read, and Invalidate here leaves it in place.
            SessionKeySet = CryptoUtils.CreateVerifiedKeySet();
        }

        /// <summary>
        /// Invalides the state of that session.
        /// </summary>
        public override void Invalidate()
        {
            // Nulling the project resets RightLevel to its default value.
            CurrentProject = null;
            User = null;
            PartitionLocks.Clear();

            base.Invalidate();
        }
    }
}
