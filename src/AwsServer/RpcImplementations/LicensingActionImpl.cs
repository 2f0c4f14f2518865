/*
 * Carries out a license activate, update or deactivate request for a server admin. DoWork checks
 * the message and the caller, starts service discovery and then dispatches on the action. Each
 * action queues the actual license work on the thread pool, so the RPC returns before that work
 * finishes. Update and deactivate first check, under Aws.LicenseLock, that an installed license
 * with a non-empty key exists and that it matches the requested key.
 */
namespace Elravo.Server.Server.RpcImplementations
{
    using Elravo.Comm.Message;
    using Elravo.Comm.Rpc;
    using Elravo.Server.Server;
    using Elravo.Tools.ServiceDiscovery;
    using Elravo.Server.Shared.Messages;
    using System.Threading;
    using Elravo.Tools.Licensing;

    public class LicensingActionImpl : ServerRpcImplementation
    {
        public LicensingActionImpl(RpcImplementation aOther) : base(aOther) { }

        public LicensingActionImpl(RequestContext aContext) : base(aContext) { }

        private void ActivateLicense(string aLicenseKey)
        {
            // Activation skips the key checks and the lock, and it queues the key exactly as the
            // client sent it.
            ThreadPool.QueueUserWorkItem((x) => Aws.ActivateLicense(aLicenseKey));
        }

        private void UpdateLicense(string aLicenseKey)
        {
            lock (Aws.LicenseLock)
            {
                var license = Aws.LicenseManifest;
                if (license == null || string.IsNullOrEmpty(license.Key))
                    throw new AbortProcessingException(RpcStatusCodes.NoLicense);
                if (license.Key != aLicenseKey)
                    throw new AbortProcessingException(RpcStatusCodes.LicenseKeyMismatch);

                // The work is queued while the lock is held; after the check above, license.Key
                // equals the requested key.
                ThreadPool.QueueUserWorkItem((x) => Aws.UpdateLicense(license.Key));
            }
        }

        private void DeactivateLicense(string aLicenseKey)
        {
            lock (Aws.LicenseLock)
            {
                var license = Aws.LicenseManifest;
                if (license == null || string.IsNullOrEmpty(license.Key)) 
                    throw new AbortProcessingException(RpcStatusCodes.NoLicense);
                if (license.Key != aLicenseKey) 
                    throw new AbortProcessingException(RpcStatusCodes.LicenseKeyMismatch);
            }

            // The lock covers only the checks; the work is queued after the lock is released.
            ThreadPool.QueueUserWorkItem((x) => Aws.DeactivateLicense(aLicenseKey));
        }

        protected override MessageBase DoWork()
        {
            LicensingActionMessage request = Context.CommandMessage as LicensingActionMessage;
            if (request == null)
                throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);

            if (!Session.User.IsServerAdmin())
                throw new AbortProcessingException(RpcStatusCodes.AccessDenied);

            ServiceDiscoverer.Instance.StartDiscovery(true);

            // An action other than these three matches no case, so nothing is queued and null is
            // still returned.
            switch (request.Action)
            {
                case LicenseAction.Activate:
                    ActivateLicense(request.LicenseKey);
                    break;
                case LicenseAction.Update:
                    UpdateLicense(request.LicenseKey);
                    break;
                case LicenseAction.Deactivate:
                    DeactivateLicense(request.LicenseKey);
                    break;
            }

            return null;
        }
    }
}
