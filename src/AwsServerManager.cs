/*
 * Sets up an AwsManager named AwsServer with the manifest's logger and one ServerAwsProcessor
 * bound to its Server.
 */
using Elravo.Comm.Processors;
using Elravo.Server.Shared;
using Elravo.Utils.Manifests;

namespace Elravo.Server.Server
{
    public class AwsServerManager : AwsManager
    {
        public AwsServerManager()
            : base("AwsServer")
        {
            Logger = ApplicationManifest.GetLogger();

            AddProcessor(new ServerAwsProcessor(Server));
        }
    }
}
