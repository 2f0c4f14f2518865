/*
 * Runs an AwsServerManager on a worker thread. Setup creates the server for an optional domain,
 * adds one listener per configured URI and sets the thread pool limits. OnStart makes sure a
 * service discoverer exists, then starts the server and then the scheduler; OnTerminate stops them
 * in reverse order. DoWork only idles until termination is requested.
 */
using System;
using Elravo.Comm.Utils;
using Elravo.ServiceApi;
using Elravo.Utils;
using Elravo.Utils.Logger;
using Elravo.Utils.Manifests;
using Elravo.Utils.StaticUtils;

namespace Elravo.Server.Server
{
    /// <summary>
    /// Represents an AWS worker thread.
    /// </summary>
    public class AwsWorker : BaseWorkerThread
    {
        /// <summary>
        /// Owned by this worker; its server and listeners exist only after Setup has called
        /// CreateServer and AddListener.
        /// </summary>
        private readonly AwsServerManager mServer;

        /// <summary>
        /// Builds a new instance of this class.
        /// </summary>
        public AwsWorker()
        {
            mServer = new AwsServerManager();
        }

        /// <summary>
        /// Installs the worker. Called once before starting it.
        /// </summary>
        /// <param name="aLogger">Logger to use.</param>
        public override void Setup(Logger aLogger)
        {
            base.Setup(aLogger);

            var awsPackage = ApplicationManifest.Instance.Packages["AwsServerCore"];
            // Replaces the manifest logger assigned in the AwsServerManager constructor with the
            // worker's logger.
            mServer.Logger = aLogger;
            try
            {
                // determine desired listeners
                var domain = CommandLineParams.GetSwitchValue("domain", null);
                // A missing domain switch yields null, which is passed to CreateServer unchanged.
                mServer.CreateServer(domain);

                string listeners = CommandLineParams.GetSwitchValue("listeners");
                string[] listeners_uris;
                if (listeners != null)
                {
                    listeners_uris = listeners.SplitAndTrim(";", TrimmingType.Both, CleanupType.RemoveEmptyEntries);
                }
                else
                {
                    // Without the switch, a single TCP listener is built from the command-line
                    // adapter and port.
                    listeners_uris = new string[] { string.Format("tcp://{0}:{1}", TcpEndpointHelper.GetAdapterFromCommandLine(), TcpEndpointHelper.GetPortFromCommandLine()) };
                }

                foreach (var listener_uri in listeners_uris)
                {
                    mServer.AddListener(listener_uri);
                }

                // configure thread pool to cope with larger loads
                try
                {
                    // Defaults are 1000 maximum and 100 minimum worker threads; a minimum above
                    // the maximum lifts the maximum to match, so minthreads 1500 gives 1500/1500.
                    var maxThreads = CommandLineParams.GetSwitchValueInt("maxthreads", 1000);
                    var minThreads = CommandLineParams.GetSwitchValueInt("minthreads", 100);
                    if (minThreads > maxThreads)
                    {
                        maxThreads = minThreads;
                    }

                    int workerThreads;
                    int portThreads;
                    // The I/O thread counts are read only so they can be passed back unchanged;
                    // only the worker counts change.
                    System.Threading.ThreadPool.GetMaxThreads(out workerThreads, out portThreads);
                    System.Threading.ThreadPool.SetMaxThreads(maxThreads, portThreads);

                    System.Threading.ThreadPool.GetMinThreads(out workerThreads, out portThreads);
                    System.Threading.ThreadPool.SetMinThreads(minThreads, portThreads);


                    aLogger.Trace("Configured Threadpool to use {0}/{1} threads", minThreads, maxThreads);
                }
                catch (Exception e)
                {
                    // Failure here is only a warning, and setup continues.
                    aLogger.Warning("Failed to configure Threadpool. Exception:\r\n{0}", e.ToString());
                }

                // Logs the limits actually in effect, whether or not the configuration above
                // succeeded.
                int worker, ports;
                System.Threading.ThreadPool.GetMinThreads(out worker, out ports);
                aLogger.Trace("Threadpool minimum: {0} workers, {1} I/O threads", worker, ports);

                System.Threading.ThreadPool.GetMaxThreads(out worker, out ports);
                aLogger.Trace("Threadpool maximum: {0} workers, {1} I/O threads", worker, ports);
            }
            catch (Exception e)
            {
                // Any other setup failure is logged and rethrown to the caller.
                Logger.Error("{0}: Failed to configure.\r\n{1}", Name, e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Called when that thread starts.
        /// </summary>
        public override void OnStart()
        {
            // Creates and starts a discoverer only when no instance exists yet.
            if( Elravo.Tools.ServiceDiscovery.ServiceDiscoverer.Instance == null )
            {
                var discoverer = new Elravo.Tools.ServiceDiscovery.ServiceDiscoverer();
                discoverer.StartDiscovery(true);
            }

            mServer.Start();

            Scheduler.Logger = Logger;
            Scheduler.Start();
        }

        /// <summary>
        /// Called when the thread is terminated.
        /// </summary>
        public override void OnTerminate()
        {
            // Stops the scheduler first, then the server, reversing the order used in OnStart.
            Scheduler.Stop();
            mServer.Stop();
        }

        /// <summary>
        /// Thread method.
        /// </summary>
        public override void DoWork()
        {
            // The server and scheduler do the real work; this loop only rechecks the termination
            // flag about every 250 ms.
            while (!TerminateRequested)
            {
                FitFullySleep(250);
            }
        }
    }
}
