namespace Elravo.Tools.ServiceDiscovery
{
    /// <summary>
    /// Locates the vendor's online services that the server talks to (the licence service).
    /// </summary>
    public class ServiceDiscoverer
    {
        public static ServiceDiscoverer Instance { get; private set; }

        public ServiceDiscoverer()
        {
            Instance = this;
        }

        public void StartDiscovery(bool aForce)
        {
        }
    }
}
