// Stand-in for the vendor's licence service (the online service that activates, updates and deactivates
// licence keys), which can't be had: it refuses every request and never issues a licence manifest.

namespace Elravo.Services.Licensing
{
    /// <summary>
    /// The server's connection to the licence service. Each request answers why it was refused.
    /// </summary>
    public class LicenseService
    {
        public const string Refusal = "the vendor's licence service is not available (stand-in: every request is refused)";

        public string Activate(string aLicenseKey)
        {
            return Refusal;
        }

        public string Update(string aLicenseKey)
        {
            return Refusal;
        }

        public string Deactivate(string aLicenseKey)
        {
            return Refusal;
        }
    }
}
