using Elravo.Services.Licensing;

namespace Elravo.Tools.ServiceDiscovery
{
    /// <summary>
    /// Locates the vendor's online services that the server talks to (the licence service).
    /// </summary>
    public class ServiceDiscoverer
    {
        public static ServiceDiscoverer Instance { get; private set; }

        /// <summary>
        /// The licence service once located; null before.
        /// </summary>
        public LicenseService LicenseService { get; private set; }

        public ServiceDiscoverer()
        {
            Instance = this;
        }

        /// <summary>
        /// Locates the licence service, anew when aForce is set.
        /// </summary>
        public void StartDiscovery(bool aForce)
        {
            if (aForce || LicenseService == null)
            {
                LicenseService = new LicenseService();
            }
        }
    }
}
