/*
 * Wraps one SocketServer, created from the given name, and passes processor registration, the
 * domain, listeners, start and stop straight through to it, so callers never touch the socket
 * layer themselves.
 */
using Elravo.Comm.Processors;
using Elravo.Comm.Sockets;
using Elravo.Utils;

namespace Elravo.Server.Shared
{
    /// <summary>
    /// Hosts the server's processors behind its TCP listeners.
    /// </summary>
    public class AwsManager
    {
        private ILogger mLogger;

        public SocketServer Server { get; private set; }

        public ILogger Logger
        {
            get { return mLogger; }
            // Stores the logger and hands the same instance to the server, so both log through one
            // object.
            set
            {
                mLogger = value;
                Server.Logger = value;
            }
        }

        public AwsManager(string aName)
        {
            Server = new SocketServer(aName);
        }

        public void AddProcessor(ProcessorBase aProcessor)
        {
            Server.AddProcessor(aProcessor);
        }

        /// <summary>
        /// Sets only the server's Domain; the SocketServer itself already exists from the
        /// constructor.
        /// </summary>
        public void CreateServer(string aDomain)
        {
            Server.Domain = aDomain;
        }

        public void AddListener(string aUri)
        {
            Server.AddListener(aUri);
        }

        public void Start()
        {
            Server.Start();
        }

        public void Stop()
        {
            Server.Stop();
        }
    }
}
