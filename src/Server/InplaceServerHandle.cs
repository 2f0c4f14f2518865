/*
 * Package hook that starts a worker manager running an AwsWorker, but only when the command line
 * has the server switch, and stops it on deinitialization. If a worker fails to start, a Stopped
 * handler is attached, so the application exits fatally once the manager has stopped.
 */
using System;
using Elravo.ServiceApi;
using Elravo.Utils;
using Elravo.Utils.Bootstrapping;
using Elravo.Utils.Logger;
using Elravo.Utils.Manifests;


namespace Elravo.Server.Server
{
    public class InplaceServerHandle : IPackageHandle
    {
        private static WorkerManager sManager;

        public int InitializePackage()
        {
            if (CommandLineParams.HasSwitch("server"))
            {
                sManager = new WorkerManager();
                sManager.Logger = NitroLogger.GetLogger("Inplace Workflow Server");

                sManager.AddWorker(typeof(AwsWorker), -1);

                sManager.StartFailed += WorkerStartFailed;

                sManager.StartAll(sManager.Logger);
            }

            return 0;
        }

        public int DeinitializePackage()
        {
            // sManager stays null when the server switch was absent, so there is nothing to stop.
            if (sManager != null)
            {
                sManager.StopAll();
            }

            return 0;
        }

        private void WorkerStartFailed(BaseWorkerThread aWorker)
        {
            // The fatal exit is deferred until the manager raises Stopped instead of happening
            // inside the start-failure callback.
            sManager.Stopped += WorkerStopped;
        }

        private void WorkerStopped(BaseWorkerThread aWorker)
        {
            ApplicationManifest.Instance.FatalExit(String.Empty, "Failed to start local AWS services.");
        }
    }
}
