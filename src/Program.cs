/*
 * Entry point that stores the arguments and refuses to run without -server. It registers an
 * InplaceServerHandle as the AwsServerCore package and initializes it. It then blocks until Ctrl+C
 * or SIGTERM and deinitializes the package.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Elravo.Utils;
using Elravo.Utils.Manifests;

namespace Elravo.Server.Server
{
    /// <summary>
    /// The host: hands the arguments on, runs the AwsServerCore package until Ctrl+C or SIGTERM.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] aArgs)
        {
            CommandLineParams.Init(aArgs);
            if (!CommandLineParams.HasSwitch("server"))
            {
                Console.Error.WriteLine("Nothing to run: start with -server (see README.md).");
                return 2;
            }

            var lPackage = new InplaceServerHandle();
            ApplicationManifest.Instance.Packages["AwsServerCore"] = lPackage;

            var lStop = new ManualResetEventSlim();
            Console.CancelKeyPress += (aSender, aEvent) =>
            {
                // Cancelling keeps the process alive, so the package is deinitialized before Main
                // returns.
                aEvent.Cancel = true;
                lStop.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, aContext =>
            {
                // SIGTERM is handled the same way, and the registration is disposed only after
                // deinitialization.
                aContext.Cancel = true;
                lStop.Set();
            }))
            {
                lPackage.InitializePackage();
                lStop.Wait();
                lPackage.DeinitializePackage();
            }
            return 0;
        }
    }
}
